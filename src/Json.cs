/*
 * Minimal JSON for the API bodies and the files in the data folder. Write turns dictionaries,
 * lists, strings, numbers and booleans into text; Obj parses text into Dictionary<string, object>
 * with long or double numbers, List<object> arrays and null. S, L, O, A and B read one field with a
 * default and accept a null object, so callers can chain them without checks. D builds an object
 * from alternating keys and values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Eltanix {
    public static class Json {
        /// <summary>
        /// Pairs are read as key, value from index 0; with an odd count the last key is dropped, a
        /// repeated key keeps its last value, and a key that is not a string throws
        /// InvalidCastException at the cast.
        /// </summary>
        public static Dictionary<string, object> D(params object[] kv) {
            var d = new Dictionary<string, object>();
            for (int i = 0; i + 1 < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
            return d;
        }

        public static string S(Dictionary<string, object> o, string k, string def = "") {
            object v;
            if (o == null || !o.TryGetValue(k, out v) || v == null) return def;
            // Non-string values are turned into text with the invariant culture, so a parsed long
            // 5 gives "5" and a boolean true gives "True".
            return v as string ?? Convert.ToString(v, CultureInfo.InvariantCulture);
        }
        public static long L(Dictionary<string, object> o, string k, long def = 0) {
            object v;
            if (o == null || !o.TryGetValue(k, out v) || v == null) return def;
            if (v is long l) return l;
            // The cast truncates toward zero, so a parsed 2.9 gives 2 and -2.9 gives -2.
            if (v is double d) return (long)d;
            // A numeric string such as "12" parses to 12; one that does not parse, like "1.5" or
            // "abc", falls back to the default.
            if (v is string s) return long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out l) ? l : def;
            // Booleans give the default rather than 0 or 1; any other type goes through
            // Convert.ToInt64, which throws when it cannot convert, as for a nested object or
            // list.
            if (v is bool) return def;
            return Convert.ToInt64(v, CultureInfo.InvariantCulture);
        }
        public static bool B(Dictionary<string, object> o, string k, bool def = false) {
            object v;
            if (o == null || !o.TryGetValue(k, out v) || v == null) return def;
            // Only a real boolean counts: the string "true" or the number 1 both yield the
            // default.
            return v is bool b ? b : def;
        }
        public static Dictionary<string, object> O(Dictionary<string, object> o, string k) {
            object v;
            // Yields null both when the key is missing and when its value is not an object, so
            // callers test the result before iterating.
            return o != null && o.TryGetValue(k, out v) ? v as Dictionary<string, object> : null;
        }
        public static List<object> A(Dictionary<string, object> o, string k) {
            object v;
            // When present, the stored list itself is returned, not a copy; when missing or not an
            // array, a new empty list, so callers can enumerate without a check.
            return o != null && o.TryGetValue(k, out v) && v is List<object> l ? l : new List<object>();
        }

        public static string Write(object v) { var sb = new StringBuilder(); W(sb, v); return sb.ToString(); }

        static void W(StringBuilder sb, object v) {
            // The case order matters: string must come before IEnumerable because a string
            // enumerates its chars, and IDictionary before IEnumerable because a dictionary is
            // enumerable too; long and int values fall to the default branch and print as plain
            // invariant digits.
            switch (v) {
                case null: sb.Append("null"); break;
                case string s: Str(sb, s); break;
                case bool b: sb.Append(b ? "true" : "false"); break;
                // The "R" format keeps enough digits for the double to parse back to the same
                // value.
                case double d: sb.Append(d.ToString("R", CultureInfo.InvariantCulture)); break;
                case float f: sb.Append(((double)f).ToString("R", CultureInfo.InvariantCulture)); break;
                case IDictionary dict:
                    sb.Append('{'); bool first = true;
                    foreach (DictionaryEntry e in dict) {
                        if (!first) sb.Append(','); first = false;
                        // Keys are converted to strings, so a dictionary whose keys are not
                        // strings still writes an object.
                        Str(sb, Convert.ToString(e.Key, CultureInfo.InvariantCulture)); sb.Append(':'); W(sb, e.Value);
                    }
                    sb.Append('}'); break;
                case IEnumerable list:
                    sb.Append('['); bool firstItem = true;
                    foreach (var x in list) { if (!firstItem) sb.Append(','); firstItem = false; W(sb, x); }
                    sb.Append(']'); break;
                default: sb.Append(Convert.ToString(v, CultureInfo.InvariantCulture)); break;
            }
        }

        static void Str(StringBuilder sb, string s) {
            sb.Append('"');
            foreach (char c in s) {
                switch (c) {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4")); else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        /// <summary>Parses text; null when it is valid JSON but no object, FormatException when
        /// it is not JSON at all.</summary>
        public static Dictionary<string, object> Obj(string text) {
            if (text == null) throw new FormatException("JSON: leer");
            int p = 0;
            // After the one value only whitespace may follow, so "{}x" fails while "{} " passes.
            object v = Val(text, ref p);
            Ws(text, ref p);
            if (p != text.Length) throw new FormatException("JSON: Zeichen nach dem Ende");
            // The as cast gives null for arrays, strings, numbers and literal null, which
            // Config.Load treats as having no settings.
            return v as Dictionary<string, object>;
        }

        static void Ws(string t, ref int p) { while (p < t.Length && char.IsWhiteSpace(t[p])) p++; }

        static object Val(string t, ref int p) {
            Ws(t, ref p);
            if (p >= t.Length) throw new FormatException("JSON: unerwartetes Ende");
            char c = t[p];
            if (c == '{') {
                var d = new Dictionary<string, object>(); p++; Ws(t, ref p);
                // An empty object returns early, since the loop below requires a key before any
                // closing brace.
                if (p < t.Length && t[p] == '}') { p++; return d; }
                while (true) {
                    Ws(t, ref p);
                    if (p >= t.Length || t[p] != '"') throw new FormatException("JSON: Schlüssel erwartet");
                    string k = Text(t, ref p); Ws(t, ref p);
                    if (p >= t.Length || t[p] != ':') throw new FormatException("JSON: ':' erwartet");
                    p++; d[k] = Val(t, ref p); Ws(t, ref p);
                    if (p < t.Length && t[p] == ',') { p++; continue; }
                    if (p < t.Length && t[p] == '}') { p++; return d; }
                    throw new FormatException("JSON: ',' oder '}' erwartet");
                }
            }
            if (c == '[') {
                var l = new List<object>(); p++; Ws(t, ref p);
                if (p < t.Length && t[p] == ']') { p++; return l; }
                while (true) {
                    l.Add(Val(t, ref p)); Ws(t, ref p);
                    if (p < t.Length && t[p] == ',') { p++; continue; }
                    if (p < t.Length && t[p] == ']') { p++; return l; }
                    throw new FormatException("JSON: ',' oder ']' erwartet");
                }
            }
            if (c == '"') return Text(t, ref p);
            // Literals match by exact ordinal prefix; trailing letters are not checked here, but
            // they make the caller fail at the next expected comma, bracket or end.
            if (Word(t, ref p, "true")) return true;
            if (Word(t, ref p, "false")) return false;
            if (Word(t, ref p, "null")) return null;
            int s = p;
            while (p < t.Length && "+-0123456789.eE".IndexOf(t[p]) >= 0) p++;
            string n = t.Substring(s, p - s);
            long lv; double dv;
            // Integers are tried first, so "42" becomes a long, while "1.5", "1e3" and integers
            // too large for a long fall through to double, giving 1.5, 1000 and an approximate
            // value.
            if (long.TryParse(n, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out lv)) return lv;
            // An empty run, as at an unknown word like "nul", ends here with the offset where the
            // value began.
            if (n.Length > 0 && double.TryParse(n, NumberStyles.Float, CultureInfo.InvariantCulture, out dv)) return dv;
            throw new FormatException("JSON: ungültiger Wert bei " + s);
        }

        static bool Word(string t, ref int p, string w) {
            if (string.CompareOrdinal(t, p, w, 0, w.Length) != 0) return false;
            p += w.Length; return true;
        }

        static string Text(string t, ref int p) {
            var sb = new StringBuilder(); p++;
            while (true) {
                if (p >= t.Length) throw new FormatException("JSON: offene Zeichenkette");
                char c = t[p++];
                // An unescaped quote closes the string; every other unescaped character, control
                // characters included, is copied as is.
                if (c == '"') return sb.ToString();
                if (c != '\\') { sb.Append(c); continue; }
                if (p >= t.Length) throw new FormatException("JSON: offene Zeichenkette");
                char e = t[p++];
                switch (e) {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        if (p + 4 > t.Length) throw new FormatException("JSON: \\u unvollständig");
                        // Exactly four hex digits make one UTF-16 unit, so a surrogate pair
                        // arrives as two escapes that join in order; digits that are not hex make
                        // int.Parse throw FormatException.
                        sb.Append((char)int.Parse(t.Substring(p, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture)); p += 4; break;
                    // Any other escaped character stands for itself, which covers \", \\ and \/.
                    default: sb.Append(e); break;
                }
            }
        }
    }
}
