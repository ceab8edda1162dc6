// Stand-in for the Eltanix server (cannot be had here): Kestrel HTTPS on 127.0.0.1 with a kept self-signed P-256 certificate, fd-sig-v1 checks, the /api/sync/v1 and /api/files routes the client calls, and an operator console on stdin (wipe/revoke/quota).
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http.Features;
using EltanixServer;

string? data = null, code = null, email = null; int port = 0; long? quota = null; long chunk = 4L << 20;
for (int i = 0; i < args.Length; i++) {
    string Next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException("Wert fehlt nach " + args[i]);
    switch (args[i]) {
        case "--data": data = Next(); break;
        case "--port": port = int.Parse(Next()); break;
        case "--pair-code": code = Next(); break;
        case "--quota": quota = long.Parse(Next()); break;
        case "--chunk-size": chunk = long.Parse(Next()); break;
        case "--email": email = Next(); break;
        default: Console.Error.WriteLine("usage: Server --data DIR [--port N] [--pair-code C] [--quota BYTES] [--chunk-size BYTES] [--email E]"); return 2;
    }
}
if (data == null || chunk <= 0) { Console.Error.WriteLine("--data DIR is required (and --chunk-size > 0)"); return 2; }
code ??= new string(RandomNumberGenerator.GetItems<char>("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 8));
var store = Store.Load(data);
lock (store.Gate) {
    if (quota != null) store.S.Quota = quota.Value;
    if (email != null) store.S.Email = email;
    store.Save();
}
var nonces = new Dictionary<string, long>();

var b = WebApplication.CreateBuilder(new WebApplicationOptions { Args = Array.Empty<string>() });
b.Logging.ClearProviders();
b.WebHost.ConfigureKestrel(k => {
    k.Limits.MaxRequestBodySize = null;
    k.Listen(IPAddress.Loopback, port, l => l.UseHttps(Cert(data)));
});
var app = b.Build();
app.Run(Handle);
await app.StartAsync();
var addr = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
Console.Out.WriteLine("READY https://127.0.0.1:" + new Uri(addr).Port + " code=" + code);
Console.Out.Flush();
new Thread(Operator) { IsBackground = true }.Start();
await app.WaitForShutdownAsync();
return 0;

// ---------------------------------------------------------------- dispatch

async Task Handle(HttpContext c) {
    var path = c.Request.Path.Value ?? "";
    try {
        if (path.StartsWith("/api/files/")) await Files(c, path);
        else if (path.StartsWith("/api/sync/v1/")) await Sync(c, path);
        else throw new ApiError(404, "not_found", "Unbekannter Pfad");
    } catch (ApiError e) when (!c.Response.HasStarted) {
        var o = new Dictionary<string, object?>(e.Extra) { ["code"] = e.Code, ["error"] = e.Message };
        await Send(c, o, e.Status);
    }
    Console.Error.WriteLine(c.Request.Method + " " + path + c.Request.QueryString + " -> " + c.Response.StatusCode);
}

async Task Sync(HttpContext c, string path) {
    var body = await ReadAll(c);
    var m = c.Request.Method;
    bool pairing = path == "/api/sync/v1/pair";
    JsonElement j = default;
    if (body.Length > 0) {
        try { j = JsonDocument.Parse(body).RootElement; } catch (JsonException) { j = default; }
    }
    var dev = Verify(c, body, j, pairing);
    var parts = path.Substring("/api/sync/v1/".Length).Split('/');
    if (body.Length > 0 && j.ValueKind != JsonValueKind.Object) throw new ApiError(400, "bad_request", "JSON-Objekt erwartet");

    if (pairing) { Need(m, "POST"); await Send(c, Pair(c, j)); return; }
    if (parts[0] == "file" && parts.Length == 2) { Need(m, "GET"); await Download(c, Id(parts[1])); return; }
    Dictionary<string, object?> r;
    lock (store.Gate) {
        switch (parts[0]) {
            case "status":
                Need(m, "GET");
                var root = store.Get(Store.RootId);
                r = new() {
                    ["user"] = new Dictionary<string, object?> { ["email"] = store.S.Email },
                    ["quota"] = store.S.Quota, ["used"] = store.Used,
                    ["root"] = new Dictionary<string, object?> { ["id"] = root.Id, ["etag"] = root.Etag },
                    ["server_time"] = Store.Now(), ["chunk_size"] = chunk,
                    ["device"] = new Dictionary<string, object?> { ["key_id"] = dev!.KeyId, ["name"] = dev.Name }
                };
                break;
            case "list":
                Need(m, "GET");
                var dir = store.Folder(Id(c.Request.Query["dir"]));
                r = new() { ["items"] = store.Children(dir.Id).Select(Store.Json).ToList(), ["etag"] = dir.Etag, ["next"] = null };
                break;
            case "mkdir":
                Need(m, "POST");
                var (mk, existed) = store.Mkdir(L(j, "parent"), S(j, "name") ?? "");
                r = new() { ["node"] = Store.Json(mk), ["existed"] = existed };
                break;
            case "move":
                Need(m, "POST");
                var mv = store.Move(L(j, "id"), S(j, "if_match") ?? "",
                    Has(j, "parent") ? L(j, "parent") : null, Has(j, "name") ? S(j, "name") ?? "" : null);
                r = new() { ["node"] = Store.Json(mv) };
                break;
            case "delete":
                Need(m, "POST");
                store.Delete(L(j, "id"), S(j, "if_match") ?? "");
                r = new() { ["ok"] = true };
                break;
            case "wiped":
                Need(m, "POST");
                dev!.Wipe = false; dev.Wiped = true; dev.Revoked = true; store.Save();
                Console.Out.WriteLine("WIPED " + dev.KeyId); Console.Out.Flush();
                r = new() { ["ok"] = true };
                break;
            case "upload" when parts.Length == 1:
                Need(m, "POST");
                var u = store.Begin(dev!, L(j, "parent"), S(j, "name") ?? "", L(j, "size", -1), L(j, "mtime"), S(j, "if_match") ?? "", chunk);
                r = new() {
                    ["upload_id"] = u.Id, ["upload_token"] = u.Token, ["blob_id"] = u.BlobId,
                    ["chunk_size"] = u.ChunkSize, ["chunk_count"] = u.ChunkCount, ["next"] = 0
                };
                break;
            case "upload" when parts.Length == 3 && parts[2] == "complete":
                Need(m, "POST");
                var (node, conflict) = store.Complete(dev!, Id(parts[1]), S(j, "sha256") ?? "");
                r = new() { ["node"] = Store.Json(node), ["conflict"] = conflict };
                break;
            default: throw new ApiError(404, "not_found", "Unbekannter Pfad");
        }
    }
    await Send(c, r);
}

/// <summary>fd-sig-v1: returns the signing device (null while pairing) or throws the error the client expects.</summary>
Device? Verify(HttpContext c, byte[] body, JsonElement j, bool pairing) {
    string H(string n) => c.Request.Headers[n].ToString();
    string kid = H("FD-Key-Id"), ts = H("FD-Timestamp"), nonce = H("FD-Nonce"), sig = H("FD-Signature");
    if (kid == "" || ts == "" || nonce == "" || sig == "") throw new ApiError(401, "signature_missing", "Anfrage ist nicht signiert");
    long now = Store.Now();
    if (!long.TryParse(ts, out var t)) throw new ApiError(401, "signature_invalid", "FD-Timestamp ungültig");
    if (Math.Abs(now - t) > 300)
        throw new ApiError(401, "clock_skew", "Uhrzeit weicht mehr als 5 Minuten ab", new() { ["server_time"] = now });
    Device? dev = null; byte[]? spki;
    if (pairing) spki = B64u(S(j, "public_key"));
    else lock (store.Gate) { spki = store.S.Devices.TryGetValue(kid, out dev) ? B64u(dev.Spki) : null; }
    if (spki == null) throw new ApiError(401, "signature_invalid", "Unbekannter Schlüssel");
    var raw = c.Features.Get<IHttpRequestFeature>()!.RawTarget;
    var canon = string.Join("\n", "fd-sig-v1", c.Request.Method.ToUpperInvariant(), raw, c.Request.Host.Host.ToLowerInvariant(),
        ts, nonce, Convert.ToHexString(SHA256.HashData(body)).ToLowerInvariant(), kid);
    bool ok;
    try {
        using var ec = ECDsa.Create();
        ec.ImportSubjectPublicKeyInfo(spki, out _);
        var s = B64u(sig);
        ok = s != null && ec.VerifyData(Encoding.UTF8.GetBytes(canon), s, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    } catch (CryptographicException) { ok = false; }
    if (!ok) throw new ApiError(401, "signature_invalid", "Signatur ungültig");
    lock (nonces) {
        foreach (var k in nonces.Where(x => x.Value < now - 900).Select(x => x.Key).ToList()) nonces.Remove(k);
        if (!nonces.TryAdd(kid + "\n" + nonce, now)) throw new ApiError(401, "signature_invalid", "Nonce wurde schon benutzt");
    }
    if (dev == null) return null;
    lock (store.Gate) {
        if (dev.Revoked) throw new ApiError(403, "device_revoked", "Gerät gesperrt");
        if (dev.Wipe && c.Request.Path.Value != "/api/sync/v1/wiped") throw new ApiError(403, "wipe", "Fernlöschung angefordert");
    }
    return dev;
}

Dictionary<string, object?> Pair(HttpContext c, JsonElement j) {
    if (c.Request.Headers["FD-Key-Id"].ToString() != code || S(j, "code") != code)
        throw new ApiError(403, "pair_invalid", "Kopplungscode ungültig");
    lock (store.Gate) {
        var d = new Device {
            KeyId = "dev_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant(),
            Spki = S(j, "public_key")!, Name = S(j, "device_name") ?? "", Created = Store.Now()
        };
        store.S.Devices[d.KeyId] = d; store.Save();
        Console.Out.WriteLine("PAIRED " + d.KeyId + " " + d.Name); Console.Out.Flush();
        return new() { ["key_id"] = d.KeyId, ["root_id"] = Store.RootId, ["email"] = store.S.Email, ["device_name"] = d.Name };
    }
}

async Task Download(HttpContext c, long id) {
    FileStream f; Node n;
    lock (store.Gate) {
        n = store.Get(id);
        if (n.IsDir) throw new ApiError(409, "is_dir", "Ordner lassen sich nicht herunterladen");
        f = new FileStream(store.BlobPath(n.Blob), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
    }
    using (f) {
        long size = f.Length, start = 0, end = size - 1; bool partial = false;
        var h = c.Response.Headers;
        h.ETag = "\"" + n.Etag + "\""; h["X-FD-SHA256"] = n.Sha256; h.AcceptRanges = "bytes";
        string range = c.Request.Headers.Range.ToString();
        if (range.StartsWith("bytes=") && !range.Contains(',')) {
            var spec = range[6..].Trim(); int dash = spec.IndexOf('-');
            if (dash > 0 && long.TryParse(spec[..dash], out var a)) {
                long z = long.MaxValue;
                if (dash == spec.Length - 1 || long.TryParse(spec[(dash + 1)..], out z)) {
                    if (a >= size) { h.ContentRange = "bytes */" + size; throw new ApiError(416, "range_invalid", "Bereich hinter dem Dateiende"); }
                    if (z >= a) { start = a; end = Math.Min(z, size - 1); partial = true; }
                }
            } else if (dash == 0 && long.TryParse(spec[1..], out var suffix) && suffix > 0) {
                if (size == 0) { h.ContentRange = "bytes */0"; throw new ApiError(416, "range_invalid", "Leere Datei"); }
                start = Math.Max(0, size - suffix); partial = true;
            }
        }
        c.Response.StatusCode = partial ? 206 : 200;
        c.Response.ContentType = "application/octet-stream";
        c.Response.ContentLength = end - start + 1;
        if (partial) h.ContentRange = "bytes " + start + "-" + end + "/" + size;
        f.Seek(start, SeekOrigin.Begin);
        var buf = new byte[65536];
        for (long left = end - start + 1; left > 0;) {
            int got = await f.ReadAsync(buf.AsMemory(0, (int)Math.Min(buf.Length, left)), c.RequestAborted);
            if (got == 0) break;
            await c.Response.Body.WriteAsync(buf.AsMemory(0, got), c.RequestAborted);
            left -= got;
        }
    }
}

// ---------------------------------------------------------------- /api/files (upload token only)

async Task Files(HttpContext c, string path) {
    var p = path.Split('/'); // "", api, files, b|u, id, [abort]
    var m = c.Request.Method;
    string token = c.Request.Headers["X-Upload-Token"].ToString();
    if (p.Length == 6 && p[3] == "u" && p[5] == "abort") {
        Need(m, "POST");
        var body = await ReadAll(c);
        if (token == "" && body.Length > 0) try { token = S(JsonDocument.Parse(body).RootElement, "token") ?? ""; } catch (JsonException) { }
        lock (store.Gate) {
            var id = Id(p[4]);
            var u = store.S.Uploads.GetValueOrDefault(id) ?? throw new ApiError(404, "not_found", "Unbekannter Upload");
            store.ByBlob(u.BlobId, token);
            store.Drop(u);
        }
        await Send(c, new() { ["ok"] = true });
        return;
    }
    if (p.Length != 5 || p[3] != "b") throw new ApiError(404, "not_found", "Unbekannter Pfad");
    long blob = Id(p[4]);
    if (m == "GET") {
        Dictionary<string, object?> r;
        lock (store.Gate) {
            var u = store.ByBlob(blob, token);
            r = new() { ["next"] = u.Next, ["busy"] = u.Busy, ["chunk_count"] = u.ChunkCount, ["chunk_size"] = u.ChunkSize, ["size"] = u.Size };
        }
        await Send(c, r);
        return;
    }
    Need(m, "PUT");
    Upload up; long k, expect;
    lock (store.Gate) {
        up = store.ByBlob(blob, token);
        if (!long.TryParse(c.Request.Query["chunk"], out k) || k < 0) throw new ApiError(400, "bad_request", "chunk fehlt");
        if (up.Busy) throw new ApiError(423, "chunk_busy", "Block wird noch empfangen", new() { ["next"] = up.Next });
        if (k != up.Next) throw new ApiError(409, "chunk_order", "Erwartet wird Block " + up.Next, new() { ["next"] = up.Next });
        expect = Math.Min(up.ChunkSize, up.Size - k * up.ChunkSize);
        if (c.Request.ContentLength is long cl && cl != expect)
            throw new ApiError(400, "chunk_size", "Block " + k + " muss " + expect + " Byte haben", new() { ["next"] = up.Next });
        up.Busy = true;
    }
    long got = 0;
    try {
        using (var f = new FileStream(store.PartPath(blob), FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete)) {
            f.Seek(k * up.ChunkSize, SeekOrigin.Begin);
            var buf = new byte[65536]; int n;
            while ((n = await c.Request.Body.ReadAsync(buf, c.RequestAborted)) > 0) {
                got += n;
                if (got > expect) break;
                await f.WriteAsync(buf.AsMemory(0, n), c.RequestAborted);
            }
        }
    } finally { lock (store.Gate) up.Busy = false; }
    long next;
    lock (store.Gate) {
        if (!store.S.Uploads.ContainsKey(up.Id)) throw new ApiError(404, "not_found", "Upload wurde abgebrochen");
        if (got != expect) throw new ApiError(400, "chunk_size", "Block " + k + " muss " + expect + " Byte haben", new() { ["next"] = up.Next });
        next = up.Next = k + 1;
        store.Save();
    }
    await Send(c, new() { ["next"] = next });
}

// ---------------------------------------------------------------- operator console

void Operator() {
    string? line;
    while ((line = Console.In.ReadLine()) != null) {
        var w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (w.Length == 0) continue;
        string answer;
        lock (store.Gate) {
            if (w.Length == 2 && (w[0] == "wipe" || w[0] == "revoke")) {
                if (!store.S.Devices.TryGetValue(w[1], out var d)) answer = "ERR unknown device " + w[1];
                else {
                    if (w[0] == "wipe") d.Wipe = true; else d.Revoked = true;
                    store.Save(); answer = "OK " + w[0] + " " + w[1];
                }
            } else if (w.Length == 2 && w[0] == "quota" && long.TryParse(w[1], out var q)) {
                store.S.Quota = q; store.Save(); answer = "OK quota " + q;
            } else answer = "ERR usage: wipe <keyId> | revoke <keyId> | quota <bytes>";
        }
        Console.Out.WriteLine(answer); Console.Out.Flush();
    }
    // EOF on stdin: keep serving.
}

// ---------------------------------------------------------------- helpers

static X509Certificate2 Cert(string dir) {
    var p = Path.Combine(dir, "server.pfx");
    if (!File.Exists(p)) {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var req = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256);
        var san = new SubjectAlternativeNameBuilder();
        san.AddIpAddress(IPAddress.Loopback); san.AddDnsName("localhost");
        req.CertificateExtensions.Add(san.Build());
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, false));
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        using var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
        File.WriteAllBytes(p + ".tmp", cert.Export(X509ContentType.Pfx));
        File.Move(p + ".tmp", p, true);
    }
    return X509CertificateLoader.LoadPkcs12FromFile(p, null);
}

static async Task<byte[]> ReadAll(HttpContext c) {
    var ms = new MemoryStream();
    var buf = new byte[65536]; int n;
    while ((n = await c.Request.Body.ReadAsync(buf, c.RequestAborted)) > 0) {
        ms.Write(buf, 0, n);
        if (ms.Length > 1 << 20) throw new ApiError(413, "too_large", "Anfrage zu groß");
    }
    return ms.ToArray();
}

static Task Send(HttpContext c, Dictionary<string, object?> o, int status = 200) {
    c.Response.StatusCode = status;
    c.Response.ContentType = "application/json; charset=utf-8";
    return c.Response.WriteAsync(JsonSerializer.Serialize(o));
}

static void Need(string method, string want) {
    if (method != want) throw new ApiError(405, "method_not_allowed", "Nur " + want);
}

static long Id(string? s) => long.TryParse(s, out var v) ? v : throw new ApiError(400, "bad_request", "Ungültige Id: " + s);

static bool Has(JsonElement o, string k) =>
    o.ValueKind == JsonValueKind.Object && o.TryGetProperty(k, out var v) && v.ValueKind != JsonValueKind.Null;

static long L(JsonElement o, string k, long d = 0) {
    if (o.ValueKind != JsonValueKind.Object || !o.TryGetProperty(k, out var v)) return d;
    if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var x)) return x;
    return v.ValueKind == JsonValueKind.String && long.TryParse(v.GetString(), out x) ? x : d;
}

static string? S(JsonElement o, string k) =>
    o.ValueKind == JsonValueKind.Object && o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

static byte[]? B64u(string? s) {
    if (string.IsNullOrEmpty(s)) return null;
    s = s.Replace('-', '+').Replace('_', '/');
    try { return Convert.FromBase64String(s + new string('=', (4 - s.Length % 4) % 4)); } catch (FormatException) { return null; }
}
