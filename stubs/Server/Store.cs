// Stand-in for the Eltanix server (cannot be had here): the persisted account state (devices, node tree, open uploads) kept in DIR/state.json, with file contents in DIR/blobs/; Program.cs holds Gate around every use.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EltanixServer;

/// <summary>An answer the client parses as an error: {code, error, ...Extra} with HTTP Status.</summary>
public sealed class ApiError : Exception {
    public int Status; public string Code; public Dictionary<string, object?> Extra;
    public ApiError(int status, string code, string msg, Dictionary<string, object?>? extra = null) : base(msg) {
        Status = status; Code = code; Extra = extra ?? new();
    }
}

public sealed class Node {
    public long Id, Parent, Size, Mtime, Blob;
    public string Name = "", Etag = "", Sha256 = "";
    public bool IsDir;
}

public sealed class Device {
    public string KeyId = "", Spki = "", Name = "";
    public long Created;
    public bool Revoked, Wipe, Wiped;
}

public sealed class Upload {
    public long Id, BlobId, Parent, Size, Mtime, ChunkSize, ChunkCount, Next;
    public string Token = "", Name = "", IfMatch = "", KeyId = "";
    [JsonIgnore] public bool Busy;
}

public sealed class State {
    public long NextNode = 2, NextBlob = 1, NextUpload = 1, Quota = 10L << 30;
    public string Email = "user@example.com";
    public Dictionary<string, Device> Devices = new();
    public Dictionary<long, Node> Nodes = new();
    public Dictionary<long, Upload> Uploads = new();
}

public sealed class Store {
    public const long RootId = 1;
    static readonly JsonSerializerOptions Opts = new() { IncludeFields = true, WriteIndented = true };
    public readonly object Gate = new();
    public readonly string Dir, Blobs;
    public State S;

    Store(string dir, State s) { Dir = dir; Blobs = Path.Combine(dir, "blobs"); S = s; }

    public static Store Load(string dir) {
        Directory.CreateDirectory(Path.Combine(dir, "blobs"));
        var p = Path.Combine(dir, "state.json");
        var s = File.Exists(p) ? JsonSerializer.Deserialize<State>(File.ReadAllText(p), Opts)! : new State();
        if (!s.Nodes.ContainsKey(RootId))
            s.Nodes[RootId] = new Node { Id = RootId, IsDir = true, Etag = NewEtag(), Mtime = Now() };
        var st = new Store(dir, s);
        st.Save();
        return st;
    }

    public void Save() {
        var p = Path.Combine(Dir, "state.json");
        File.WriteAllText(p + ".tmp", JsonSerializer.Serialize(S, Opts));
        File.Move(p + ".tmp", p, true);
    }

    public static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    public static string NewEtag() => Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
    public string BlobPath(long blob) => Path.Combine(Blobs, blob.ToString());
    public string PartPath(long blob) => Path.Combine(Blobs, blob + ".part");
    public long Used => S.Nodes.Values.Where(n => !n.IsDir).Sum(n => n.Size);

    public Node Get(long id) =>
        S.Nodes.TryGetValue(id, out var n) ? n : throw new ApiError(404, "not_found", "Unbekannter Knoten " + id);

    public Node Folder(long id) {
        var n = Get(id);
        return n.IsDir ? n : throw new ApiError(409, "not_a_dir", "Knoten " + id + " ist kein Ordner");
    }

    public Node? Child(long parent, string name) =>
        S.Nodes.Values.FirstOrDefault(n => n.Id != RootId && n.Parent == parent && n.Name == name);

    public IEnumerable<Node> Children(long parent) =>
        S.Nodes.Values.Where(n => n.Id != RootId && n.Parent == parent).OrderBy(n => n.Name, StringComparer.Ordinal);

    /// <summary>New etag for the folder and every ancestor up to the root.</summary>
    public void Touch(long folder) {
        for (var id = folder; S.Nodes.TryGetValue(id, out var n); id = n.Parent) {
            n.Etag = NewEtag(); n.Mtime = Now();
            if (id == RootId) break;
        }
    }

    public static string CheckName(string? name) {
        if (string.IsNullOrEmpty(name) || name == "." || name == ".." || name.IndexOfAny(new[] { '/', '\0' }) >= 0
            || System.Text.Encoding.UTF8.GetByteCount(name) > 255)
            throw new ApiError(400, "bad_name", "Ungültiger Name: " + name);
        return name;
    }

    public static Dictionary<string, object?> Json(Node n) => new() {
        ["id"] = n.Id, ["parent"] = n.Id == RootId ? 0 : n.Parent, ["name"] = n.Name, ["is_dir"] = n.IsDir,
        ["etag"] = n.Etag, ["sha256"] = n.IsDir ? "" : n.Sha256, ["size"] = n.IsDir ? 0 : n.Size,
        ["mtime"] = n.Mtime, ["perms"] = 31, ["share_root"] = false
    };

    public (Node node, bool existed) Mkdir(long parent, string name) {
        Folder(parent); CheckName(name);
        var ex = Child(parent, name);
        if (ex != null) {
            if (ex.IsDir) return (ex, true);
            throw new ApiError(409, "exists", "„" + name + "“ gibt es schon als Datei", new() { ["node"] = Json(ex) });
        }
        var n = new Node { Id = S.NextNode++, Parent = parent, Name = name, IsDir = true, Etag = NewEtag(), Mtime = Now() };
        S.Nodes[n.Id] = n;
        Touch(parent); Save();
        return (n, false);
    }

    public Node Move(long id, string ifMatch, long? parent, string? name) {
        var n = Get(id);
        if (id == RootId) throw new ApiError(403, "forbidden", "Der Wurzelordner lässt sich nicht verschieben");
        if (ifMatch.Length > 0 && ifMatch != n.Etag)
            throw new ApiError(409, "etag_mismatch", "Auf dem Server inzwischen geändert", new() { ["node"] = Json(n) });
        long np = parent ?? n.Parent;
        string nn = name == null ? n.Name : CheckName(name);
        Folder(np);
        for (var a = np; ; a = S.Nodes[a].Parent) {
            if (a == id) throw new ApiError(409, "cycle", "Ein Ordner kann nicht in sich selbst verschoben werden");
            if (a == RootId) break;
        }
        if (np == n.Parent && nn == n.Name) return n;
        var ex = Child(np, nn);
        if (ex != null && ex.Id != id)
            throw new ApiError(409, "exists", "„" + nn + "“ gibt es dort schon", new() { ["node"] = Json(ex) });
        var old = n.Parent;
        n.Parent = np; n.Name = nn;
        Touch(old); if (np != old) Touch(np);
        Save();
        return n;
    }

    public void Delete(long id, string ifMatch) {
        var n = Get(id);
        if (id == RootId) throw new ApiError(403, "forbidden", "Der Wurzelordner lässt sich nicht löschen");
        if (ifMatch.Length > 0 && ifMatch != n.Etag)
            throw new ApiError(409, "etag_mismatch", "Auf dem Server inzwischen geändert", new() { ["node"] = Json(n) });
        var gone = new List<Node>();
        var todo = new Stack<Node>(); todo.Push(n);
        while (todo.Count > 0) {
            var x = todo.Pop(); gone.Add(x);
            foreach (var c in Children(x.Id)) todo.Push(c);
        }
        foreach (var x in gone) {
            S.Nodes.Remove(x.Id);
            if (!x.IsDir && x.Blob != 0) TryDelete(BlobPath(x.Blob));
        }
        Touch(n.Parent); Save();
    }

    public static void TryDelete(string p) { try { File.Delete(p); } catch (IOException) { } }

    public Upload Begin(Device dev, long parent, string name, long size, long mtime, string ifMatch, long chunkSize) {
        Folder(parent); CheckName(name);
        if (size < 0) throw new ApiError(400, "bad_request", "size fehlt oder ist negativ");
        var u = new Upload {
            Id = S.NextUpload++, BlobId = S.NextBlob++, Parent = parent, Name = name, Size = size,
            Mtime = mtime > 0 ? mtime : Now(), IfMatch = ifMatch, KeyId = dev.KeyId, ChunkSize = chunkSize,
            ChunkCount = (size + chunkSize - 1) / chunkSize,
            Token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)).Replace('+', '-').Replace('/', '_')
        };
        File.WriteAllBytes(PartPath(u.BlobId), Array.Empty<byte>());
        S.Uploads[u.Id] = u; Save();
        return u;
    }

    public Upload ByBlob(long blob, string token) {
        var u = S.Uploads.Values.FirstOrDefault(x => x.BlobId == blob)
                ?? throw new ApiError(404, "not_found", "Unbekannter Upload");
        if (!CryptographicOperations.FixedTimeEquals(System.Text.Encoding.UTF8.GetBytes(token), System.Text.Encoding.UTF8.GetBytes(u.Token)))
            throw new ApiError(403, "upload_token", "Upload-Token passt nicht");
        return u;
    }

    public void Drop(Upload u) { S.Uploads.Remove(u.Id); TryDelete(PartPath(u.BlobId)); Save(); }

    /// <summary>Finishes an upload: replace on a matching etag, keep an identical file, otherwise
    /// store under "stem (Konflikt n).ext" and report conflict.</summary>
    public (Node node, bool conflict) Complete(Device dev, long uploadId, string sha) {
        if (!S.Uploads.TryGetValue(uploadId, out var u) || u.KeyId != dev.KeyId)
            throw new ApiError(404, "not_found", "Unbekannter Upload");
        if (u.Busy) throw new ApiError(423, "chunk_busy", "Ein Block wird noch empfangen", new() { ["next"] = u.Next });
        var part = PartPath(u.BlobId);
        if (u.Next < u.ChunkCount || !File.Exists(part))
            throw new ApiError(409, "incomplete", "Es fehlen noch Blöcke", new() { ["next"] = u.Next, ["chunk_count"] = u.ChunkCount });
        string got;
        using (var f = new FileStream(part, FileMode.Open, FileAccess.ReadWrite)) {
            if (f.Length < u.Size)
                throw new ApiError(409, "incomplete", "Es fehlen noch Bytes", new() { ["next"] = u.Next });
            f.SetLength(u.Size);
            got = Convert.ToHexString(SHA256.HashData(f)).ToLowerInvariant();
        }
        if (!string.Equals(sha, got, StringComparison.OrdinalIgnoreCase)) {
            Drop(u);
            throw new ApiError(422, "checksum", "Prüfsumme stimmt nicht", new() { ["sha256"] = got });
        }
        if (!S.Nodes.TryGetValue(u.Parent, out var dir) || !dir.IsDir) {
            Drop(u);
            throw new ApiError(404, "not_found", "Zielordner gibt es nicht mehr");
        }
        var ex = Child(u.Parent, u.Name);
        if (ex != null && !ex.IsDir && ex.Sha256 == got && u.IfMatch != ex.Etag) { Drop(u); return (ex, false); }
        bool replace = ex != null && !ex.IsDir && u.IfMatch.Length > 0 && u.IfMatch == ex.Etag;
        long delta = u.Size - (replace ? ex!.Size : 0);
        if (delta > 0 && Used + delta > S.Quota) {
            Drop(u);
            throw new ApiError(507, "quota_exceeded", "Speicher voll", new() { ["quota"] = S.Quota, ["used"] = Used });
        }
        File.Move(part, BlobPath(u.BlobId), true);
        S.Uploads.Remove(u.Id);
        Node n; bool conflict = false;
        if (replace) {
            n = ex!;
            if (n.Blob != 0 && n.Blob != u.BlobId) TryDelete(BlobPath(n.Blob));
        } else {
            var name = u.Name;
            if (ex != null) {
                conflict = true;
                int dot = name.LastIndexOf('.');
                string stem = dot > 0 ? name[..dot] : name, ext = dot > 0 ? name[dot..] : "";
                for (int i = 1; Child(u.Parent, name = stem + " (Konflikt " + i + ")" + ext) != null; i++) { }
            }
            n = new Node { Id = S.NextNode++, Parent = u.Parent, Name = name };
            S.Nodes[n.Id] = n;
        }
        n.Blob = u.BlobId; n.Size = u.Size; n.Sha256 = got; n.Mtime = u.Mtime; n.Etag = NewEtag();
        Touch(u.Parent); Save();
        return (n, conflict);
    }
}
