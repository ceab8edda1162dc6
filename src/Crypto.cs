/*
 * Provides static helpers for hashing, encoding and public key structures. Hex and base64url feed
 * the fd-sig-v1 headers, while SHA-256 covers buffers and whole files. SpkiP256 builds a
 * SubjectPublicKeyInfo from raw P-256 coordinates. SpkiOfCertificate cuts the same structure out
 * of a certificate with a small DER walker built from Enter, Skip and Len. PinOfCertificate and
 * Fingerprint hash that structure into the TLS pin and the short display fingerprint.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Eltanix {

    public static class Crypto {
        /// <summary>
        /// The digest of zero bytes is computed once at type initialization. Signed uses it for
        /// requests without a body.
        /// </summary>
        public static readonly string EmptySha = Sha256Hex(new byte[0]);

        /// <summary>
        /// Produces lower case with two digits per byte, so a 32-byte hash gives 64 characters.
        /// </summary>
        public static string Hex(byte[] b) {
            var sb = new StringBuilder(b.Length * 2);
            foreach (var x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }
        public static string Sha256Hex(byte[] data) {
            using (var h = SHA256.Create()) return Hex(h.ComputeHash(data));
        }

        /// <summary>Streaming-SHA-256 einer Datei (1-MiB-Chunks), abbrechbar, mit
        /// Fortschrittsmeldung.</summary>
        public static string Sha256File(string path, CancellationToken ct, Action<long> progress = null) {
            using (var sha = SHA256.Create())
            using (var f = OpenShared(path)) {
                var buf = new byte[1024 * 1024];
                long done = 0; int n;
                // Cancellation is checked after each 1 MiB read, so a cancel takes effect within
                // one block. progress receives the running byte total, not the block size.
                while ((n = f.Read(buf, 0, buf.Length)) > 0) {
                    ct.ThrowIfCancellationRequested();
                    sha.TransformBlock(buf, 0, n, null, 0);
                    done += n;
                    progress?.Invoke(done);
                }
                // The final zero-length block completes the hash; sha.Hash is only valid after it.
                sha.TransformFinalBlock(new byte[0], 0, 0);
                return Hex(sha.Hash);
            }
        }

        /// <summary>Lesen mit FileShare.ReadWrite | Delete – unser Lesen soll
        /// laufende Bearbeitungen nicht blockieren.</summary>
        public static FileStream OpenShared(string path) {
            return new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, 65536, FileOptions.SequentialScan);
        }

        /// <summary>base64url ohne Padding (fd-sig-v1)</summary>
        public static string B64u(byte[] b) {
            // Converts standard base64 to the URL alphabet and drops padding; for example,
            // "ab+/cw==" becomes "ab-_cw".
            return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        public static byte[] RandomBytes(int n) {
            var b = new byte[n];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return b;
        }

        /// <summary>Fester P-256-SubjectPublicKeyInfo-Präfix (algorithmId 1.2.840.10045.2.1 +
        /// Kurve 1.2.840.10045.3.1.7), gefolgt vom unkomprimierten Punkt X||Y.</summary>
        private static readonly byte[] P256Prefix = {
            0x30, 0x59, 0x30, 0x13, 0x06, 0x07, 0x2a, 0x86, 0x48, 0xce, 0x3d, 0x02, 0x01,
            0x06, 0x08, 0x2a, 0x86, 0x48, 0xce, 0x3d, 0x03, 0x01, 0x07, 0x03, 0x42, 0x00, 0x04
        };

        /// <summary>
        /// Concatenates the fixed prefix, X and Y, so the result is the prefix length plus 64
        /// bytes. Shorter or longer coordinates are rejected.
        /// </summary>
        public static byte[] SpkiP256(byte[] x, byte[] y) {
            if (x.Length != 32 || y.Length != 32) throw new ArgumentException("P-256: 32-Byte-Koordinaten erwartet");
            var d = new byte[P256Prefix.Length + 64];
            Buffer.BlockCopy(P256Prefix, 0, d, 0, P256Prefix.Length);
            Buffer.BlockCopy(x, 0, d, P256Prefix.Length, 32);
            Buffer.BlockCopy(y, 0, d, P256Prefix.Length + 32, 32);
            return d;
        }

        /// <summary>SPKI-Pin aus dem Zertifikat-DER (sha256/base64), siehe
        /// <see cref="SpkiOfCertificate"/>.</summary>
        public static string PinOfCertificate(byte[] certDer) {
            // The pin is "sha256/" followed by padded standard base64 of the SHA-256 over the
            // SPKI. It depends only on the public key, so a renewed certificate with the same key
            // keeps the same pin.
            return "sha256/" + Convert.ToBase64String(SHA256.Create().ComputeHash(SpkiOfCertificate(certDer)));
        }

        /// <summary>DER-Rahmenparser: extrahiert SubjectPublicKeyInfo aus dem Zertifikat.<br/>
        /// TBSCertificate: [0] Version, serialNumber, signature, issuer, validity,
        /// subject, subjectPublicKeyInfo.</summary>
        public static byte[] SpkiOfCertificate(byte[] der) {
            // Descends into the outer SEQUENCE and then into TBSCertificate, skipping each field
            // before subjectPublicKeyInfo. It then copies that element whole, including its tag
            // and length bytes, which is the form the pin hashes.
            int p = 0;
            Enter(der, ref p, 0x30);     // Zertifikat
            Enter(der, ref p, 0x30);     // TBSCertificate
            // The version field is an optional explicit [0] element. It is skipped only when the
            // next byte carries that tag.
            if (der[p] == 0xA0) Skip(der, ref p); // version
            Skip(der, ref p);            // serialNumber
            Skip(der, ref p);            // signature
            Skip(der, ref p);            // issuer
            Skip(der, ref p);            // validity
            Skip(der, ref p);            // subject
            int start = p;
            Skip(der, ref p);            // SubjectPublicKeyInfo
            var spki = new byte[p - start];
            Buffer.BlockCopy(der, start, spki, 0, spki.Length);
            return spki;
        }

        /// <summary>
        /// In the short form, a byte below 0x80 is the length itself. Otherwise the low 7 bits give
        /// 1 to 4 big-endian length bytes. Example: 0x82 0x01 0x2C gives n = 2 and length 0x012C =
        /// 300. 0x80 gives n = 0 and throws.
        /// </summary>
        private static int Len(byte[] d, ref int p) {
            int b = d[p++];
            if (b < 0x80) return b;
            int n = b & 0x7F;
            if (n == 0 || n > 4) throw new FormatException("DER: Länge");
            int len = 0;
            for (int i = 0; i < n; i++) len = (len << 8) | d[p++];
            return len;
        }
        /// <summary>
        /// Moves p past the tag and length into the element's content, which is how the walker
        /// descends into a SEQUENCE.
        /// </summary>
        private static void Enter(byte[] d, ref int p, byte tag) {
            if (d[p] != tag) throw new FormatException("DER: unerwartetes Tag");
            p++;
            Len(d, ref p);
        }
        /// <summary>
        /// Moves p past a whole element of tag, length and content, treating the tag as one byte.
        /// It throws when the declared length runs past the buffer.
        /// </summary>
        private static void Skip(byte[] d, ref int p) {
            p++;
            int len = Len(d, ref p);
            p += len;
            if (p > d.Length) throw new FormatException("DER: zu kurz");
        }

        /// <summary>SHA-256(SPKI) → 4 Vierergruppen Hex (für Kopplungsvergleich).</summary>
        public static string Fingerprint(byte[] spki) {
            // Uses only the first 16 hex characters, or 8 bytes, of the digest, upper-cased in
            // groups of four. For example, "1a2b3c4d5e6f7081..." becomes "1A2B 3C4D 5E6F 7081".
            var s = Sha256Hex(spki).ToUpperInvariant();
            var sb = new StringBuilder();
            for (int i = 0; i < 16; i += 4) { if (sb.Length > 0) sb.Append(' '); sb.Append(s.Substring(i, 4)); }
            return sb.ToString();
        }
    }
}
