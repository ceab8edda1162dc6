/*
 * The records the engine and the service pass around: server items as the API lists them, local
 * items as a scan finds them, the last agreed state per path, the persisted engine state and
 * transfer journal, progress reports and run results, and the identity stored in a placeholder.
 * SyncState and Journal are JSON files in the data folder; a missing or unreadable file starts
 * empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Eltanix {
    /// <summary>Status of the sync service as the tray and the status window show it.</summary>
    public enum ServiceState { Syncing, Synced, Offline, Paused, Error }

    /// <summary>Pin state of a placeholder; the values are the native CF_PIN_STATE numbers.</summary>
    public enum PinState { Unspecified = 0, Pinned = 1, Unpinned = 2 }

    /// <summary>
    /// Code is set once in the constructor and is read-only afterwards; the message goes to the
    /// base Exception.
    /// </summary>
    public sealed class FatalSyncException : Exception {
        public string Code { get; }
        public FatalSyncException(string code, string message) : base(message) { Code = code; }
    }

    public sealed class RemoteItem {
        public long Id, Parent, Size, Mtime, Perms;
        public string Name = "", Etag = "", Sha256 = "";
        public bool IsDir, ShareRoot;

        /// <summary>
        /// Missing fields take the readers' defaults, so a null dictionary gives an item with id 0
        /// and empty strings; the hash is lowercased so later hex comparisons do not depend on the
        /// server's case.
        /// </summary>
        public static RemoteItem From(Dictionary<string, object> d) {
            return new RemoteItem {
                Id = Json.L(d, "id"), Parent = Json.L(d, "parent"), Name = Json.S(d, "name"),
                IsDir = Json.B(d, "is_dir"), Etag = Json.S(d, "etag"), Sha256 = Json.S(d, "sha256").ToLowerInvariant(),
                Size = Json.L(d, "size"), Mtime = Json.L(d, "mtime"), Perms = Json.L(d, "perms"),
                ShareRoot = Json.B(d, "share_root")
            };
        }
        /// <summary>
        /// Uses the same keys From reads, so an item written to the remote cache reads back with
        /// the same values.
        /// </summary>
        internal Dictionary<string, object> ToJson() {
            return Json.D("id", Id, "parent", Parent, "name", Name, "is_dir", IsDir, "etag", Etag, "sha256", Sha256,
                "size", Size, "mtime", Mtime, "perms", Perms, "share_root", ShareRoot);
        }
    }

    public sealed class LocalItem {
        public bool IsDir, Placeholder;
        public long Size, MtimeTicks;
        /// <summary>False for an online-only placeholder whose bytes are not here.</summary>
        public bool OnDisk = true;
        /// <summary>
        /// Unspecified (0) unless a scan sets it.
        /// </summary>
        public PinState Pin;
    }

    /// <summary>
    /// One directory entry as IPlaceholders.List returns it; ForeignLink marks a reparse point that
    /// is not followed, and OnDisk starts true so a plain folder counts as fully present.
    /// </summary>
    public sealed class ScanEntry {
        public string Name;
        public FileAttributes Attributes;
        public bool IsDir, ForeignLink, Placeholder, InSync;
        public long Size, MtimeTicks;
        public bool OnDisk = true;
        public PinState Pin;
    }

    /// <summary>What both sides last agreed on for one path.</summary>
    public sealed class Entry {
        /// <summary>
        /// LocalMtimeTicks is the local write time in the same tick units as ScanEntry.MtimeTicks,
        /// stored apart from the server's Etag and Sha256.
        /// </summary>
        public long NodeId, Size, LocalMtimeTicks;
        public bool IsDir;
        public string Etag = "", Sha256 = "";
    }

    /// <summary>
    /// Done counts bytes from the file start, not from the resume point: a hydration that starts at
    /// offset 4096 and has moved 100 bytes reports Done 4196 with ResumedAt 4096.
    /// </summary>
    public sealed class Progress {
        public string Path;
        public bool Upload;
        public long Done, Total, ResumedAt;
    }

    public sealed class RunResult {
        /// <summary>
        /// Quota and Used stay -1 until a run sets them.
        /// </summary>
        public long Quota = -1, Used = -1;
        public int Skipped, Moved, Uploaded, Downloaded, Deleted, Conflicts, Online, Freed;

        /// <summary>
        /// Skipped is left out, so a run that only skipped items reports no change.
        /// </summary>
        public bool Changed => Moved + Uploaded + Downloaded + Deleted + Conflicts + Online + Freed > 0;

        /// <summary>
        /// Parts follow a fixed order; with Uploaded 2 and Skipped 1 the text is "2 hochgeladen, 1
        /// übersprungen".
        /// </summary>
        public override string ToString() {
            var parts = new List<string>();
            if (Uploaded > 0) parts.Add(Uploaded + " hochgeladen");
            if (Downloaded > 0) parts.Add(Downloaded + " heruntergeladen");
            if (Online > 0) parts.Add(Online + " nur online");
            if (Moved > 0) parts.Add(Moved + " verschoben");
            if (Deleted > 0) parts.Add(Deleted + " gelöscht");
            if (Conflicts > 0) parts.Add(Conflicts + " Konflikte");
            if (Freed > 0) parts.Add(Freed + " freigegeben");
            if (Skipped > 0) parts.Add(Skipped + " übersprungen");
            return parts.Count == 0 ? "keine Änderungen" : string.Join(", ", parts);
        }
    }

    /// <summary>Identity kept in a placeholder: which node and version its bytes belong to.</summary>
    public sealed class PhIdentity {
        public long NodeId, Size;
        public string Etag = "", Sha256 = "";

        public static PhIdentity Of(RemoteItem r) {
            // Directories carry no hash and size 0 whatever the server lists, so a folder's
            // identity rests only on id and etag.
            return new PhIdentity { NodeId = r.Id, Etag = r.Etag, Sha256 = r.IsDir ? "" : r.Sha256, Size = r.IsDir ? 0 : r.Size };
        }
        /// <summary>
        /// The bytes are the UTF-8 JSON of four fields; Decode reads the same keys back.
        /// </summary>
        public byte[] Encode() {
            return Encoding.UTF8.GetBytes(Json.Write(Json.D("id", NodeId, "etag", Etag, "sha256", Sha256, "size", Size)));
        }
        public static PhIdentity Decode(byte[] b) {
            // Null bytes become an empty string, which Obj rejects with FormatException, as it
            // does any text that is not JSON.
            var d = Json.Obj(Encoding.UTF8.GetString(b ?? new byte[0]));
            // A JSON value that is not an object, or an id that is missing, zero or negative, is
            // rejected too, so every decoded identity has a positive node id.
            if (d == null || Json.L(d, "id") <= 0) throw new FormatException("Platzhalter-Kennung ungültig");
            return new PhIdentity { NodeId = Json.L(d, "id"), Etag = Json.S(d, "etag"), Sha256 = Json.S(d, "sha256"), Size = Json.L(d, "size") };
        }
    }

    /// <summary>The engine's persisted state: the agreed records per path and the last
    /// listing, reused for folders whose etag did not change.</summary>
    public sealed class SyncState {
        /// <summary>
        /// Both maps compare keys with Platform.PathComparer, and Load fills them through the
        /// indexer, so loaded keys follow the same comparer.
        /// </summary>
        public Dictionary<string, Entry> Base = new Dictionary<string, Entry>(Platform.PathComparer);
        public Dictionary<string, RemoteItem> RemoteCache = new Dictionary<string, RemoteItem>(Platform.PathComparer);
        public string RootEtag = "";

        public static SyncState Load(string path) {
            var s = new SyncState();
            Dictionary<string, object> j;
            // Only I/O and format errors are caught and turn into a fresh state with a warning;
            // other exceptions, such as missing access rights, still reach the caller.
            try { j = File.Exists(path) ? Json.Obj(File.ReadAllText(path, Encoding.UTF8)) : null; }
            catch (Exception e) when (e is IOException || e is FormatException) { Log.Warn("Abgleichstand unlesbar, beginne neu: " + e.Message); j = null; }
            if (j == null) return s;
            s.RootEtag = Json.S(j, "root_etag");
            var b = Json.O(j, "base");
            if (b != null) foreach (var kv in b) {
                // A value that is not an object gives null here; the Json readers accept null, so
                // the entry is created with defaults.
                var e = kv.Value as Dictionary<string, object>;
                s.Base[kv.Key] = new Entry {
                    NodeId = Json.L(e, "id"), IsDir = Json.B(e, "is_dir"), Etag = Json.S(e, "etag"),
                    Sha256 = Json.S(e, "sha256"), Size = Json.L(e, "size"), LocalMtimeTicks = Json.L(e, "mtime_ticks")
                };
            }
            var c = Json.O(j, "remote");
            // The same holds for remote entries: a value that is not an object becomes an item
            // with defaults.
            if (c != null) foreach (var kv in c) s.RemoteCache[kv.Key] = RemoteItem.From(kv.Value as Dictionary<string, object>);
            return s;
        }

        public void Save(string path) {
            var b = new Dictionary<string, object>();
            foreach (var kv in Base)
                b[kv.Key] = Json.D("id", kv.Value.NodeId, "is_dir", kv.Value.IsDir, "etag", kv.Value.Etag,
                    "sha256", kv.Value.Sha256, "size", kv.Value.Size, "mtime_ticks", kv.Value.LocalMtimeTicks);
            var c = new Dictionary<string, object>();
            foreach (var kv in RemoteCache) c[kv.Key] = kv.Value.ToJson();
            // Keys match those Load reads, and Config.Write replaces the file through a temporary
            // one under a lock shared with every other write.
            Config.Write(path, Json.Write(Json.D("root_etag", RootEtag, "base", b, "remote", c)));
        }
    }

    public sealed class UploadJob {
        public string Path, Sha256, IfMatch, Token;
        public long Parent, Size, MtimeTicks, UploadId, BlobId, ChunkSize, ChunkCount, Next;
    }

    public sealed class DownloadJob {
        public string Path, Etag, Sha256;
        public long NodeId, Size, Mtime;
    }

    /// <summary>Transfers begun and not finished, keyed by path, so a later run resumes them.</summary>
    public sealed class Journal {
        private string _path;
        /// <summary>
        /// Keyed by job path with the platform comparer; a job read without a path lands under the
        /// empty key.
        /// </summary>
        public Dictionary<string, UploadJob> Uploads = new Dictionary<string, UploadJob>(Platform.PathComparer);
        public Dictionary<string, DownloadJob> Downloads = new Dictionary<string, DownloadJob>(Platform.PathComparer);

        public static Journal Load(string path) {
            // Only Load sets _path, so Save writes back to the file this journal was loaded from.
            var j = new Journal { _path = path };
            Dictionary<string, object> d;
            try { d = File.Exists(path) ? Json.Obj(File.ReadAllText(path, Encoding.UTF8)) : null; }
            catch (Exception e) when (e is IOException || e is FormatException) { Log.Warn("Übertragungsjournal unlesbar: " + e.Message); d = null; }
            if (d == null) return j;
            // OfType skips array items that are not objects, without a warning.
            foreach (var o in Json.A(d, "uploads").OfType<Dictionary<string, object>>()) {
                var u = new UploadJob {
                    Path = Json.S(o, "path"), Parent = Json.L(o, "parent"), Size = Json.L(o, "size"),
                    MtimeTicks = Json.L(o, "mtime_ticks"), Sha256 = Json.S(o, "sha256"), IfMatch = Json.S(o, "if_match"),
                    UploadId = Json.L(o, "upload_id"), Token = Json.S(o, "token"), BlobId = Json.L(o, "blob_id"),
                    ChunkSize = Json.L(o, "chunk_size"), ChunkCount = Json.L(o, "chunk_count"), Next = Json.L(o, "next")
                };
                // A later job with the same path replaces the earlier one.
                j.Uploads[u.Path] = u;
            }
            foreach (var o in Json.A(d, "downloads").OfType<Dictionary<string, object>>()) {
                var w = new DownloadJob {
                    Path = Json.S(o, "path"), NodeId = Json.L(o, "id"), Etag = Json.S(o, "etag"),
                    Sha256 = Json.S(o, "sha256"), Size = Json.L(o, "size"), Mtime = Json.L(o, "mtime")
                };
                j.Downloads[w.Path] = w;
            }
            return j;
        }

        public void Save() {
            var ups = Uploads.Values.Select(u => Json.D("path", u.Path, "parent", u.Parent, "size", u.Size,
                "mtime_ticks", u.MtimeTicks, "sha256", u.Sha256, "if_match", u.IfMatch, "upload_id", u.UploadId,
                "token", u.Token, "blob_id", u.BlobId, "chunk_size", u.ChunkSize, "chunk_count", u.ChunkCount, "next", u.Next)).ToList();
            var downs = Downloads.Values.Select(w => Json.D("path", w.Path, "id", w.NodeId, "etag", w.Etag,
                "sha256", w.Sha256, "size", w.Size, "mtime", w.Mtime)).ToList();
            // The file holds two arrays whose field names are the keys Load reads, token and
            // if_match included, so an unfinished upload comes back with all its fields.
            Config.Write(_path, Json.Write(Json.D("uploads", ups, "downloads", downs)));
        }
    }
}
