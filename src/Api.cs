/*
 * Wraps one HttpClient for all server traffic. Requests under /api/sync/v1 are signed with the
 * device key through Signed, while chunk state, chunk upload and abort calls carry only an
 * X-Upload-Token header. Every handshake passes Validate, which records the certificate's SPKI pin
 * in SeenPin and rejects a mismatch with the stored Pin. Net later reads that state to turn
 * transport failures into ApiException 495 or OfflineException. JSON answers go through Parse,
 * which returns the object or throws ApiException. The client has no global timeout, so each call
 * sets its own deadline, and uploads and downloads also restart an idle timer while bytes move.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Eltanix {

    /// <summary>
    /// Raised for HTTP answers treated as errors. Status is the HTTP status, or 495 when Net
    /// reports a pin mismatch. Code is the server's code or a synthesized "rate_limited" or
    /// "http_&lt;status&gt;". Body is the parsed JSON error object, or null when the answer had
    /// none.
    /// </summary>
    public class ApiException : Exception {
        public int Status { get; }
        public string Code { get; }
        public Dictionary<string, object> Body { get; }
        public ApiException(int status, string code, string message, Dictionary<string, object> body = null)
            : base(message) { Status = status; Code = code; Body = body; }
        /// <summary>Sperren und Serverfehler (423/429/5xx) sind vorübergehend –
        /// eine wartende Übertragung soll weiter versuchen, statt mit einer
        /// Fehlermeldung zu enden.</summary>
        public bool Retryable {
            // 501 and any other 5xx code outside this list count as permanent. Only 423, 429, 500,
            // 502, 503 and 504 are transient.
            get { return Status == 429 || Status == 423 || Status == 502
                      || Status == 503 || Status == 504 || Status == 500; }
        }
    }

    /// <summary>Keine Verbindung zum Server (DNS, TCP, TLS, Timeout) – getrennt
    /// von internen Programmfehlern, damit Uploads/Downloads den Abschnitt in
    /// „wartet auf Verbindung" versetzen statt mit einer Ausnahme im
    /// Upload-Thread zu sterben.</summary>
    public class OfflineException : Exception {
        public OfflineException(string message, Exception inner = null) : base(message, inner) { }
    }

    /// <summary>Ergebnis einer Range-Antwort. Status 206 = passt, 200 = der
    /// Server schickt trotz Range die ganze Datei (nur von Position 0
    /// verwendbar), 416 = Offset hinter dem Dateiende.</summary>
    public sealed class DownloadInfo {
        public int Status;
        public long Start;     // 206: erste geschickte Byte-Position
        /// <summary>
        /// For 206 this is the full file size from Content-Range, and for 200 the Content-Length.
        /// It is -1 when that header is missing and stays 0 on a 416 result.
        /// </summary>
        public long Total;
        /// <summary>
        /// Both strings default to empty rather than null, so a response without an ETag or
        /// X-FD-SHA256 header still yields comparable values.
        /// </summary>
        public string Etag = "";
        public string Sha256 = "";
    }

    /// <summary>HTTPS-Client. Jede /api/sync/v1-Anfrage ist mit dem
    /// Geräteschlüssel (ECDSA P-256) signiert. Der TLS-Handshake wird gegen den
    /// gespeicherten SPKI-Pin geprüft, bevor eine Anfrage rausgeht.</summary>
    public sealed class EltanixApi : IDisposable {
        private readonly IDeviceKey _key;
        private readonly HttpClient _http;
        public string BaseUrl { get; }          // scheme://host[:port]
        public string Host { get; }             // kanonisch für die Signatur (Kleinschreibung)
        public string KeyId { get; set; }
        public string Pin { get; set; }         // "" = noch unabgesichertes TOFU
        /// <summary>
        /// Validate sets this on a mismatch and nothing here clears it. Once set, Net reports every
        /// later transport failure of this instance as a pin error.
        /// </summary>
        public bool PinMismatch { get; private set; }
        /// <summary>
        /// Holds the pin of the last certificate that reached the pin check. With an empty Pin this
        /// is the value a caller can store to fix the pin after the first contact.
        /// </summary>
        public string SeenPin { get; private set; } = "";
        public string AppVersion { get; set; } = "1.0.0";
        /// <summary>
        /// Comes only from the constructor's test flag. It lets Validate accept certificates with
        /// chain or name errors, but the pin comparison still applies.
        /// </summary>
        private readonly bool _insecure;

        public EltanixApi(string baseUrl, IDeviceKey key, string keyId, string pin, bool insecureForTests = false) {
            var u = new Uri(baseUrl.TrimEnd('/'));
            if (u.Scheme != Uri.UriSchemeHttps) throw new ArgumentException("Nur HTTPS-Adressen werden unterstützt.");
            BaseUrl = u.GetLeftPart(UriPartial.Authority);
            Host = u.Host.ToLowerInvariant();   // DNS normalisiert Großschreibung; wir auch
            _key = key; KeyId = keyId; Pin = pin ?? ""; _insecure = insecureForTests;

            // Redirects are not followed, so a 3xx reaches Parse and becomes an ApiException.
            // Cookies and automatic decompression are off, so bodies arrive exactly as the server
            // encoded them.
            var handler = new HttpClientHandler {
                AllowAutoRedirect = false, UseCookies = false,
                AutomaticDecompression = DecompressionMethods.None,
                SslProtocols = TlsVersions(),
                ServerCertificateCustomValidationCallback = Validate
            };
            // Timeout is infinite at client level. Each method sets its own deadline through a
            // linked CancellationTokenSource instead, and long transfers rely on idle timers.
            _http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
            _http.DefaultRequestHeaders.UserAgent.ParseAdd("Eltanix-Windows/" + AppVersion);
        }

        /// <summary>
        /// On Windows, TLS 1.3 is offered only when the reported OS version is 10 or higher with
        /// build 20348 or later; otherwise only TLS 1.2 is offered. Net calls this again to decide
        /// whether a failed handshake deserves the TLS 1.3 hint.
        /// </summary>
        private static SslProtocols TlsVersions() {
            if (!Platform.IsWindows) return SslProtocols.Tls12 | SslProtocols.Tls13;
            var v = Environment.OSVersion.Version;
            // SChannel beherrscht TLS 1.3 erst ab Build 20348.
            return v.Major >= 10 && v.Build >= 20348
                ? SslProtocols.Tls12 | SslProtocols.Tls13
                : SslProtocols.Tls12;
        }

        /// <summary>
        /// Runs during each TLS handshake. Chain or name errors reject the certificate unless the
        /// test flag is set. Otherwise the SPKI pin is computed. An empty Pin accepts the
        /// certificate, while a stored Pin must match ordinally or the handshake fails.
        /// </summary>
        private bool Validate(HttpRequestMessage req, X509Certificate2 cert, X509Chain chain, SslPolicyErrors errors) {
            if (cert == null) return false;
            if (errors != SslPolicyErrors.None && !_insecure) return false;
            var p = Crypto.PinOfCertificate(cert.RawData);
            // This is recorded before the comparison, so SeenPin also holds the presented pin when
            // a mismatch rejects the handshake.
            SeenPin = p;
            if (!string.IsNullOrEmpty(Pin) && !string.Equals(p, Pin, StringComparison.Ordinal)) {
                PinMismatch = true;
                return false; // Handshake abbrechen, bevor ein Byte rausgeht
            }
            return true;
        }

        // ---------------- Signierte /sync/v1-Aufrufe ----------------

        private HttpRequestMessage Signed(HttpMethod m, string pathAndQuery, byte[] body, string keyIdOverride = null) {
            // An explicit keyIdOverride wins over KeyId. With neither set, the call fails with
            // InvalidOperationException before anything is built or sent.
            var keyId = keyIdOverride ?? KeyId ?? throw new InvalidOperationException("Gerät nicht gekoppelt");
            var ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
            // 18 random bytes encode to exactly 24 base64url characters, so there is no padding to
            // trim.
            var nonce = Crypto.B64u(Crypto.RandomBytes(18));
            // The canonical string is eight lines joined by \n: label, upper-case method, path and
            // query exactly as sent, lower-case Host, Unix seconds, nonce, body hash in hex and
            // key id. A verifier must rebuild the identical string, so changing any element or its
            // order breaks the signature. A null and an empty body both hash as EmptySha, the
            // digest of zero bytes.
            var canon = string.Join("\n", new[] {
                "fd-sig-v1", m.Method.ToUpperInvariant(), pathAndQuery, Host, ts, nonce,
                (body == null || body.Length == 0) ? Crypto.EmptySha : Crypto.Sha256Hex(body), keyId });
            var req = new HttpRequestMessage(m, BaseUrl + pathAndQuery);
            req.Headers.TryAddWithoutValidation("FD-Key-Id", keyId);
            req.Headers.TryAddWithoutValidation("FD-Timestamp", ts);
            req.Headers.TryAddWithoutValidation("FD-Nonce", nonce);
            req.Headers.TryAddWithoutValidation("FD-Signature", Crypto.B64u(_key.Sign(Encoding.UTF8.GetBytes(canon))));
            // The bytes hashed above are exactly the bytes sent, which keeps the signed digest
            // equal to the body on the wire. A null body sends no content at all.
            if (body != null) {
                req.Content = new ByteArrayContent(body);
                req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            }
            return req;
        }

        /// <summary>
        /// Sends one signed JSON call and returns the parsed answer object. The default deadline is
        /// 60 s.
        /// </summary>
        public async Task<Dictionary<string, object>> CallAsync(string method, string pathAndQuery, Dictionary<string, object> body,
                CancellationToken ct, string keyIdOverride = null, int timeoutSec = 60) {
            // A null body on a non-GET method is sent as "{}", so those calls carry a body whose
            // hash is signed. A GET with a null body sends none.
            var bytes = body != null ? Encoding.UTF8.GetBytes(Json.Write(body)) : (method == "GET" ? null : Encoding.UTF8.GetBytes("{}"));
            using (var req = Signed(new HttpMethod(method), pathAndQuery, bytes, keyIdOverride))
            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct)) {
                // The deadline lives in the linked source, not in ct. When it fires, the exception
                // filter still sees ct uncancelled, so a timeout surfaces through Net as
                // OfflineException while a caller cancellation propagates unchanged.
                cts.CancelAfter(TimeSpan.FromSeconds(timeoutSec));
                HttpResponseMessage resp;
                try { resp = await _http.SendAsync(req, cts.Token).ConfigureAwait(false); }
                catch (Exception e) when (!ct.IsCancellationRequested) { throw Net(e); }
                using (resp) {
                    string text;
                    try { text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false); }
                    catch (Exception e) when (!ct.IsCancellationRequested) { throw Net(e); }
                    // Parse sits outside both try blocks, so its ApiException is never rewrapped
                    // by Net.
                    return Parse((int)resp.StatusCode, text);
                }
            }
        }

        /// <summary>
        /// Returns the object only for a 2xx status with a JSON object body; every other case
        /// throws. Without a JSON object, 429 yields code "rate_limited" and anything else
        /// "http_&lt;status&gt;", so even a 200 with non-JSON text becomes "http_200". With an
        /// object, its code and error fields and the object itself go into the exception.
        /// </summary>
        private static Dictionary<string, object> Parse(int status, string text) {
            Dictionary<string, object> obj = null;
            try { obj = Json.Obj(text); } catch (FormatException) { }
            if (status >= 200 && status < 300 && obj != null) return obj;
            if (obj == null) throw new ApiException(status,
                status == 429 ? "rate_limited" : "http_" + status,
                status == 429 ? "Server bremst – gleich erneut" : "Unerwartete Antwort (" + status + ")");
            throw new ApiException(status, Json.S(obj, "code", "http_" + status), Json.S(obj, "error", "Fehler " + status), obj);
        }

        /// <summary>
        /// Translates a transport failure in priority order. A pin mismatch recorded by Validate
        /// becomes ApiException 495 "tls_pin". A TLS failure while this instance has never seen a
        /// certificate and the OS lacks TLS 1.3 gets the TLS 1.3 hint. Anything else becomes
        /// OfflineException with the innermost exception's message.
        /// </summary>
        private Exception Net(Exception e) {
            if (PinMismatch) return new ApiException(495, "tls_pin", "Der Server zeigt einen anderen Schlüssel als bei der Kopplung. Verbindung abgelehnt.");
            // Handshake gescheitert, bevor ein Zertifikat zu sehen war, und lokal
            // fehlt TLS 1.3: vermutlich verlangt der Server nur TLS 1.3.
            if (SeenPin.Length == 0 && (TlsVersions() & SslProtocols.Tls13) == 0
                && HasTlsFailure(e))
                return new OfflineException("Keine sichere Verbindung möglich: Der Server erlaubt vermutlich nur TLS 1.3, das diese Windows-Version nicht beherrscht. Der Betreiber kann TLS 1.2 zusätzlich erlauben (TLS-Profil „intermediate“, Standard).", e);
            return new OfflineException("Keine Verbindung zum Server: " + Root(e).Message, e);
        }

        /// <summary>
        /// Walks the whole InnerException chain, because HttpClient wraps handshake errors in
        /// HttpRequestException and, on this framework, often in WebException as well.
        /// </summary>
        private static bool HasTlsFailure(Exception e) {
            for (; e != null; e = e.InnerException) {
                if (e is AuthenticationException) return true;
                var we = e as WebException;
                if (we != null && we.Status == WebExceptionStatus.SecureChannelFailure) return true;
            }
            return false;
        }

        /// <summary>
        /// Used for the user message so it shows the underlying socket, DNS or TLS error rather
        /// than the outer wrapper's generic text.
        /// </summary>
        private static Exception Root(Exception e) { while (e.InnerException != null) e = e.InnerException; return e; }

        // ---------------- Chunked-Upload (GET/PUT /api/files) ----------------

        /// <summary>Nächster erwarteter Teil-Index, beim Start/Neustart abgefragt.</summary>
        public async Task<long> UploadOffsetAsync(long blobId, string token, CancellationToken ct) {
            // Yields 0 when the answer has no "next" field, which restarts the upload at the first
            // part.
            var j = await UploadStateAsync(blobId, token, ct).ConfigureAwait(false);
            return Json.L(j, "next", 0L);
        }

        /// <summary>Wie UploadOffsetAsync, liefert aber die ganze Antwort.</summary>
        public async Task<Dictionary<string, object>> UploadStateAsync(long blobId, string token, CancellationToken ct) {
            // Not signed: the upload token header is the only credential. The catch filter lets
            // Parse's ApiException and caller cancellations pass unchanged and sends only
            // transport failures through Net.
            using (var req = new HttpRequestMessage(HttpMethod.Get, BaseUrl + "/api/files/b/" + blobId))
            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct)) {
                req.Headers.TryAddWithoutValidation("X-Upload-Token", token);
                cts.CancelAfter(TimeSpan.FromSeconds(60));
                try {
                    using (var resp = await _http.SendAsync(req, cts.Token).ConfigureAwait(false)) {
                        int status = (int)resp.StatusCode;
                        string text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                        return Parse(status, text);
                    }
                } catch (Exception e) when (!(e is ApiException) && !ct.IsCancellationRequested) { throw Net(e); }
            }
        }

        /// <summary>Sendet einen Teil (0-basiert); Rückgabe = der vom Server
        /// bestätigte nächste Index. Bleibt der Fortschritt länger als
        /// <see cref="ChunkIdle"/> aus, wird abgebrochen.</summary>
        public async Task<long> PutChunkAsync(long blobId, long k, string token, byte[] buf, int len,
                Action<long> progress, CancellationToken ct) {
            // Every progress report rearms the idle source, so ChunkIdle limits the gaps between
            // 64 KiB writes, not the whole chunk. Example with len 200000 and the default 60 s:
            // reports at 65536, 131072 and 196608 rearm 60 s, and the final 200000 arms 120 s for
            // the server's answer.
            using (var req = new HttpRequestMessage(HttpMethod.Put, BaseUrl + "/api/files/b/" + blobId + "?chunk=" + k))
            using (var idle = new CancellationTokenSource())
            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct, idle.Token)) {
                req.Headers.TryAddWithoutValidation("X-Upload-Token", token);
                idle.CancelAfter(ChunkIdle);
                // The ObjectDisposedException catch covers a report arriving once the idle source
                // has already been disposed.
                req.Content = new ProgressContent(buf, len, sent => {
                    // Nach dem letzten Byte doppelte Frist für die Serverantwort.
                    try { idle.CancelAfter(sent >= len ? TimeSpan.FromTicks(ChunkIdle.Ticks * 2) : ChunkIdle); } catch (ObjectDisposedException) {}
                    progress?.Invoke(sent);
                });
                req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                // A stall cancels the linked token while ct stays uncancelled, so the filter
                // catches it. The idle check then picks the stall message before the generic Net
                // translation.
                try {
                    using (var resp = await _http.SendAsync(req, cts.Token).ConfigureAwait(false)) {
                        int status = (int)resp.StatusCode;
                        string text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                        // Returns the server-confirmed next index, or 0 if a 2xx answer lacks
                        // "next".
                        return Json.L(Parse(status, text), "next", 0L);
                    }
                } catch (Exception e) when (!(e is ApiException) && !ct.IsCancellationRequested) {
                    // Kein Fortschritt (nicht Abbruch durch den Aufrufer): als Netzfehler melden.
                    if (idle.IsCancellationRequested) throw new OfflineException(
                            "Verbindung hängt – seit " + (int)ChunkIdle.TotalSeconds + " s kein Fortschritt", e);
                    throw Net(e);
                }
            }
        }

        /// <summary>
        /// Static and writable, so one value applies to all instances. It is read each time the
        /// idle timer is armed and when the stall message is built.
        /// </summary>
        public static TimeSpan ChunkIdle = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Asks the server to drop an upload. The token goes in both the header and the JSON body,
        /// and the response is discarded. Every exception, including caller cancellation, is
        /// swallowed, so this call does not throw.
        /// </summary>
        public async Task AbortUploadAsync(long uploadId, string token, CancellationToken ct) {
            try {
                using (var req = new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/api/files/u/" + uploadId + "/abort")) {
                    req.Headers.TryAddWithoutValidation("X-Upload-Token", token);
                    req.Content = new StringContent(Json.Write(Json.D("token", token)), Encoding.UTF8, "application/json");
                    using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct)) {
                        cts.CancelAfter(TimeSpan.FromSeconds(30));
                        using (await _http.SendAsync(req, cts.Token).ConfigureAwait(false)) { }
                    }
                }
            } catch (Exception) { /* best effort */ }
        }

        // ---------------- Download mit Range (Resume) ----------------

        /// <summary>Streamt Bytes ab offset in target. accept(info) entscheidet
        /// anhand der Response-Header (206/200), bevor ein Byte geschrieben wird.
        /// <paramref name="endExclusive"/> begrenzt das Ende des Bereichs, -1 = bis
        /// Dateiende; 416 = Offset hinter dem Dateiende.</summary>
        public async Task<DownloadInfo> DownloadAsync(long nodeId, long offset, Stream target,
                Func<DownloadInfo, bool> accept, Action<long> progress, CancellationToken ct, long endExclusive = -1) {
            // The path is signed without a query, and the Range header is not part of the
            // signature.
            var path = "/api/sync/v1/file/" + nodeId;
            using (var req = Signed(HttpMethod.Get, path, null))
            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct)) {
                // With an end bound, offset 1000 and endExclusive 2000 send "bytes=1000-1999".
                // Without one, offset 1000 sends "bytes=1000-". Offset 0 with no usable end sends
                // no Range and requests the whole file.
                if (endExclusive > offset) req.Headers.Range = new RangeHeaderValue(offset, endExclusive - 1);
                else if (offset > 0) req.Headers.Range = new RangeHeaderValue(offset, null);
                // This 60 s deadline covers only SendAsync up to the response headers. Body reads
                // use the separate idle source further down.
                cts.CancelAfter(TimeSpan.FromSeconds(60));
                HttpResponseMessage resp;
                // ResponseHeadersRead returns once headers arrive, so the body is streamed into
                // target instead of being buffered in memory.
                try { resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false); }
                catch (Exception e) when (!ct.IsCancellationRequested) { throw Net(e); }
                using (resp) {
                    int st = (int)resp.StatusCode;
                    // A 416 returns at once with only Status set; Start, Total and the strings
                    // keep their defaults.
                    if (st == 416) return new DownloadInfo { Status = 416 };
                    // An error status is turned into ApiException by Parse. Its body is read best
                    // effort, and an unreadable body just leaves the text empty.
                    if (st != 200 && st != 206) {
                        string text = "";
                        try { text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false); } catch (Exception) { }
                        Parse(st, text);
                    }
                    // Start is 0 for a 200 because the whole file starts at position 0. It is -1
                    // for a 206 without a Content-Range header.
                    var info = new DownloadInfo {
                        Status = st,
                        Etag = CleanEtag(Header(resp, "ETag")),
                        Start = st == 206 ? (resp.Content.Headers.ContentRange?.From ?? -1) : 0,
                        Sha256 = Header(resp, "X-FD-SHA256").ToLowerInvariant()
                    };
                    // Example: a 206 with "Content-Range: bytes 1000-1999/5000" gives Start 1000
                    // and Total 5000, while a 200 takes its Total from Content-Length.
                    info.Total = st == 206 ? (resp.Content.Headers.ContentRange?.Length ?? -1)
                                           : (resp.Content.Headers.ContentLength ?? -1);
                    // The caller sees status, start, size, ETag and hash before the body is
                    // touched. It can reject, for instance, a 200 when it asked to resume
                    // mid-file, and target stays unchanged.
                    if (!accept(info)) return info; // nichts geschrieben
                    Stream s;
                    try { s = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false); }
                    catch (Exception e) when (!ct.IsCancellationRequested) { throw Net(e); }
                    using (s) {
                        // Abbruch oder 60 s ohne Daten schließen den Stream, damit ein hängendes Read endet.
                        using (var idle = new CancellationTokenSource())
                        using (ct.Register(() => { try { s.Dispose(); } catch (Exception) { } }))
                        using (idle.Token.Register(() => { try { s.Dispose(); } catch (Exception) { } })) {
                            var buf = new byte[65536];
                            long done = 0;
                            while (true) {
                                // The idle source is rearmed before every read, so the 60 s limit
                                // applies to each read, not to the whole transfer.
                                idle.CancelAfter(TimeSpan.FromSeconds(60));
                                int n;
                                // If the caller cancelled, ThrowIfCancellationRequested turns the
                                // failed read into OperationCanceledException. A read failed by
                                // idle disposal or by the network goes through Net as
                                // OfflineException.
                                try { n = await s.ReadAsync(buf, 0, buf.Length).ConfigureAwait(false); }
                                catch (Exception e) { ct.ThrowIfCancellationRequested(); throw Net(e); }
                                if (n == 0) break;
                                target.Write(buf, 0, n);
                                done += n;
                                // done counts only the bytes written in this call, starting at 0;
                                // the absolute position is offset + done.
                                progress?.Invoke(done);
                            }
                        }
                    }
                    return info;
                }
            }
        }

        /// <summary>
        /// Strips the weak prefix and the quotes: W/"abc" and "abc" both become abc.
        /// </summary>
        private static string CleanEtag(string e) {
            e = (e ?? "").Trim();
            if (e.StartsWith("W/")) e = e.Substring(2);
            return e.Trim('"');
        }
        /// <summary>
        /// Returns the first value found in the response headers, then in the content headers, or
        /// "" when the header is in neither.
        /// </summary>
        private static string Header(HttpResponseMessage r, string name) {
            IEnumerable<string> vals;
            if (r.Headers.TryGetValues(name, out vals)) foreach (var v in vals) return v;
            if (r.Content != null && r.Content.Headers.TryGetValues(name, out vals)) foreach (var v in vals) return v;
            return "";
        }

        /// <summary>Sendet den Puffer in 64-KiB-Stücken und meldet nach jedem
        /// Stück die Zahl der gesendeten Bytes.</summary>
        private sealed class ProgressContent : HttpContent {
            /// <summary>
            /// Sends only the first _len bytes of _buf, which may be larger than the part being
            /// uploaded.
            /// </summary>
            private readonly byte[] _buf; private readonly int _len; private readonly Action<long> _p;
            public ProgressContent(byte[] buf, int len, Action<long> p) { _buf = buf; _len = len; _p = p; }
            /// <summary>
            /// Reports cumulative counts after each write. For example, _len 150000 gives writes of
            /// 65536, 65536 and 18928 and reports 65536, 131072 and 150000. PutChunkAsync treats
            /// the last report, equal to _len, as the end of the body.
            /// </summary>
            protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context) {
                int off = 0;
                while (off < _len) {
                    var n = Math.Min(65536, _len - off);
                    await stream.WriteAsync(_buf, off, n).ConfigureAwait(false);
                    off += n;
                    _p?.Invoke(off);
                }
            }
            /// <summary>
            /// Reporting the length lets HttpClient send Content-Length _len instead of chunked
            /// transfer encoding.
            /// </summary>
            protected override bool TryComputeLength(out long length) { length = _len; return true; }
        }

        /// <summary>
        /// The HttpClient disposes the handler it was built with, so the instance cannot send
        /// again.
        /// </summary>
        public void Dispose() { _http.Dispose(); }
    }
}
