/*
 * Reconciles a local folder with a server tree in one pass per call of RunOnceAsync. It fetches
 * account status, lists the server tree (reusing cached subtrees whose folder etag is unchanged),
 * scans the disk, and mirrors moves in both directions. It then decides every path in the union of
 * server, local and last-agreed state. Each decision compares both sides with state.Base, the
 * per-path record of the last agreed node id, etag, hash, size and local mtime, and then
 * transfers, creates, queues a deletion or leaves the path. Uploads and downloads keep their
 * progress in a journal so a later run can resume them, and deletions, pins and the final save
 * come after all decisions.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Eltanix
{
    /// <summary>
    /// The sync loop, run repeatedly in a worker thread.
    /// 
    /// Everything the last sync left agreed is in state.Base (a stat, not a
    /// read); nodes in subtrees the server said did not change are taken
    /// from state.RemoteCache instead of being listed again. Beyond that it
    /// is the same method every time – the client reconstructs where it is
    /// and acts.
    /// </summary>
    public sealed class SyncEngine
    {
        /// <summary>
        /// Bit flags tested against RemoteItem.Perms: update gates moves and uploads over an
        /// existing node, create gates new items inside a folder, and delete gates server
        /// deletions.
        /// </summary>
        const long PermUpdate = 0x2, PermCreate = 0x4, PermDelete = 0x8;

        readonly Config _cfg;
        readonly EltanixApi _api;
        readonly string _root;
        readonly string _statePath;
        /// <summary>
        /// Loaded once and mutated in place across runs; Base and RemoteCache inside it are what
        /// one run passes to the next, written to disk by SaveState.
        /// </summary>
        readonly SyncState _state;
        /// <summary>
        /// Unfinished uploads and downloads keyed by relative path; it is saved after each step of
        /// a transfer so a later run can pick the transfer up again.
        /// </summary>
        readonly Journal _journal;
        /// <summary>
        /// _remote, _local, _sha, _done and _res are rebuilt at the start of each RunOnceAsync and
        /// only describe the run in progress.
        /// </summary>
        Dictionary<string, RemoteItem> _remote;
        Dictionary<string, LocalItem> _local;
        /// <summary>
        /// Caches file hashes per path for one run, so LocalChanged, move detection and the upload
        /// share a single read of each file.
        /// </summary>
        Dictionary<string, string> _sha;
        /// <summary>
        /// Paths already settled during this run, and folders that could not be listed; the main
        /// loop skips them and everything beneath them.
        /// </summary>
        HashSet<string> _done;
        RunResult _res;

        public string UserEmail { get; private set; } = "";
        public event Action<Progress> OnProgress;
        public event Action<string> OnStatus;

        /// <summary>How long an upload waits for a block the server still
        /// holds from an earlier connection before giving up for this run.</summary>
        static readonly TimeSpan BusyMax = TimeSpan.FromMinutes(3);
        /// <summary>Scales the delay between the checks while waiting.</summary>
        public static double BusyDelayScale = 1;

        /// <summary>
        /// Loads persisted state and journal from dataDir and seeds _known from the files in Base,
        /// so Known answers before the first run.
        /// </summary>
        public SyncEngine(Config cfg, EltanixApi api, string dataDir)
        {
            _cfg = cfg;
            _api = api;
            _root = cfg.LocalRoot;
            _statePath = Path.Combine(dataDir, "state.json");
            _state = SyncState.Load(_statePath);
            _journal = Journal.Load(Path.Combine(dataDir, "journal.json"));
            RefreshKnown();
        }

        /// <summary>
        /// The setter replaces null with a NoPlaceholders instance, so the code below calls _ph
        /// without null checks.
        /// </summary>
        IPlaceholders _ph = new NoPlaceholders("aus");
        /// <summary>
        /// Node id to the identity last recorded for it, written by transfers and RefreshKnown and
        /// read through Known; being concurrent, it tolerates Known being called while a run writes
        /// entries.
        /// </summary>
        readonly ConcurrentDictionary<long, PhIdentity> _known = new ConcurrentDictionary<long, PhIdentity>();

        public IPlaceholders Placeholders { get { return _ph; } set { _ph = value ?? new NoPlaceholders("aus"); } }

        /// <summary>What was last recorded for this identity.</summary>
        public PhIdentity Known(long nodeId)
        {
            // Null when the id was never recorded.
            PhIdentity v; return _known.TryGetValue(nodeId, out v) ? v : null;
        }

        void RefreshKnown()
        {
            // Only files are recorded. An id seen again is overwritten, and ids that left Base
            // stay in the map, since nothing here removes them.
            foreach (KeyValuePair<string, Entry> k in _state.Base)
                if (!k.Value.IsDir) _known[k.Value.NodeId] = new PhIdentity
                {
                    NodeId = k.Value.NodeId, Etag = k.Value.Etag, Sha256 = k.Value.Sha256, Size = k.Value.Size
                };
        }

        static PhIdentity IdOf(Entry b)
        {
            // Folders get an empty hash and size 0, so only id and etag describe them.
            return new PhIdentity
            {
                NodeId = b.NodeId, Etag = b.Etag, Sha256 = b.IsDir ? "" : b.Sha256,
                Size = b.IsDir ? 0 : b.Size
            };
        }

        /// <summary>
        /// Counts journal entries, that is, transfers begun and neither finished nor dropped.
        /// </summary>
        public int PendingTransfers { get { return _journal.Uploads.Count + _journal.Downloads.Count; } }

        /// <summary>
        /// Exceptions from status subscribers are swallowed, so a throwing handler cannot abort a
        /// sync.
        /// </summary>
        void Status(string s) { try { OnStatus?.Invoke(s); } catch (Exception) { } }

        /// <summary>One full reconciliation.</summary>
        public async Task<RunResult> RunOnceAsync(CancellationToken ct)
        {
            // Per-run state is reset here. _quotaFull is reset too, so a full storage blocks
            // uploads only until the next run tries again.
            _res = new RunResult();
            _sha = new Dictionary<string, string>(Platform.PathComparer);
            _done = new HashSet<string>(Platform.PathComparer);
            _quotaFull = false;
            Directory.CreateDirectory(_root);

            Status("Verbinde …");
            // Any fatal code is turned into FatalSyncException by Call and ends the run here,
            // before anything on disk is touched.
            Dictionary<string, object> st = await Call("GET", "/api/sync/v1/status", null, ct);
            UserEmail = Json.S(Json.O(st, "user"), "email", "");
            _res.Quota = Json.L(st, "quota", -1);
            _res.Used = Json.L(st, "used", -1);
            // The root node id must match the one stored in the config; otherwise every relative
            // path would map onto another tree, so the run stops.
            long root = Json.L(Json.O(st, "root"), "id", 0);
            if (root != _cfg.RootId)
                throw new FatalSyncException("root_changed",
                    "Der Server meldet ein anderes Konto – bitte neu koppeln.");

            Status("Prüfe Server …");
            // Both maps are keyed by relative path with '/' between segments and compared with the
            // platform path comparer.
            _remote = await ListTreeAsync(root, ct);
            Status("Prüfe Ordner …");
            _local = ScanLocal();

            // Moves are applied before decisions, so a renamed item is seen at its new path on
            // both sides instead of as a delete plus a new copy.
            await ApplyRemoteMovesAsync(ct);
            await ApplyLocalMovesAsync(ct);

            // Ordinal sort puts a folder before its contents ("a" before "a/b"), so a folder's
            // decision, which may mark it done, is made before its children are looked at.
            var union = new SortedSet<string>(StringComparer.Ordinal);
            foreach (string k in _remote.Keys) union.Add(k);
            foreach (string k in _local.Keys) union.Add(k);
            // Base keys are included so a path gone from both sides still gets its record removed.
            foreach (string k in _state.Base.Keys) union.Add(k);

            var delRemote = new List<string>();
            var delLocal = new List<string>();
            foreach (string p in union)
            {
                ct.ThrowIfCancellationRequested();
                // Paths settled earlier in this run, or lying under a settled folder, are skipped;
                // their records were already written.
                if (_done.Contains(p) || UnderDone(p)) continue;
                try
                {
                    await DecideAsync(p, delRemote, delLocal, ct);
                }
                catch (ApiException e) when (!IsFatal(e) && !e.Retryable)
                {
                    // Only non-fatal, non-retryable API errors are counted as skipped here; fatal
                    // and retryable ones, like any other exception type not caught below, leave
                    // the loop and end the run.
                    _res.Skipped++;
                    Log.Warn(p + ": " + e.Message);
                }
                catch (IOException e)
                {
                    // I/O failures skip the path for this run only; the next run decides it
                    // afresh.
                    _res.Skipped++;
                    Log.Warn(p + ": " + e.Message + " – nächster Versuch beim nächsten Abgleich");
                }
                catch (UnauthorizedAccessException e)
                {
                    _res.Skipped++;
                    Log.Warn(p + ": kein Zugriff (" + e.Message + ")");
                }
                // Saves at most every five seconds, so a long run keeps its progress without
                // rewriting the state file for every path.
                SaveState(false);
            }

            // Deletions on the server first, then the local ones, deepest
            // paths first.
            foreach (string p in delRemote.OrderByDescending(x => x.Length))
                await DeleteRemoteAsync(p, ct);
            // Descending length handles "a/b/c" before "a/b". Deletions wait until every decision
            // is made, and one that fails keeps its base record for the next run.
            foreach (string p in delLocal.OrderByDescending(x => x.Length))
                DeleteLocal(p);

            // Pins come last, after every placeholder was created or updated above.
            if (_ph.Enabled) await ApplyPinsAsync(ct);

            // The remote cache is replaced only when the run gets this far, so a run that threw
            // leaves the previous cache for the next listing.
            CleanupJournal();
            // _remote already includes what this run created, moved or uploaded, so the next
            // listing can reuse those subtrees while their folder etag stays the same.
            _state.RemoteCache = _remote;
            _state.RootEtag = Json.S(Json.O(st, "root"), "etag", "");
            SaveState(true);
            Status(_res.Changed || _res.Skipped > 0 ? "Abgeglichen (" + _res + ")" : "Alles aktuell");
            return _res;
        }

        bool UnderDone(string p)
        {
            // Walks the ancestors only, stopping once Parent yields an empty path; the path itself
            // is checked by the caller.
            for (string d = Platform.Parent(p); d.Length > 0; d = Platform.Parent(d)) if (_done.Contains(d)) return true;
            return false;
        }

        static bool IsFatal(ApiException e)
        {
            // Codes after which sync cannot continue on this device; Call turns them into
            // FatalSyncException, and the per-path handlers let them through.
            return e.Code == "device_revoked" || e.Code == "wipe" || e.Code == "tls_pin" ||
                   e.Code == "clock_skew" || e.Code == "plan_required" ||
                   e.Code == "module_disabled" || e.Code == "signature_invalid" ||
                   e.Code == "signature_missing";
        }

        async Task<Dictionary<string, object>> Call(string method, string path,
            Dictionary<string, object> body, CancellationToken ct)
        {
            // Requests routed through here end the run with a user-facing message on any fatal
            // code; transfer calls that go to _api directly do not pass through this mapping.
            try { return await _api.CallAsync(method, path, body, ct); }
            catch (ApiException e) when (IsFatal(e))
            {
                string message;
                switch (e.Code)
                {
                    case "device_revoked": message = "Dieses Gerät wurde gesperrt. Bitte in den Einstellungen neu koppeln."; break;
                    case "wipe": message = "Fernlöschung angefordert."; break;
                    case "tls_pin": message = e.Message; break;
                    case "clock_skew":
                        // Server time comes from the error body; when absent it falls back to 0,
                        // the Unix epoch.
                        message = "Die Uhr dieses PCs weicht mehr als 5 Minuten ab. Bitte Datum und Uhrzeit prüfen (Server-Zeit: " +
                                  DateTimeOffset.FromUnixTimeSeconds(Json.L(e.Body, "server_time", 0)).ToLocalTime()
                                      .ToString("dd.MM.yyyy HH:mm") + ").";
                        break;
                    case "plan_required":
                        message = "Die Sync-App ist in deinem Tarif nicht enthalten. Mit Pro oder Business geht es weiter."; break;
                    case "module_disabled":
                        message = "Dateien sind für dein Konto nicht freigeschaltet."; break;
                    default:
                        message = "Anmeldung des Geräts abgelehnt: " + e.Message; break;
                }
                throw new FatalSyncException(e.Code, message);
            }
        }

        // ---- listing --------------------------------------------------------

        async Task<Dictionary<string, RemoteItem>> ListTreeAsync(long rootId, CancellationToken ct)
        {
            // Breadth-first listing: one request per folder that has to be listed, with keys built
            // from the parent path plus the normalized name.
            var result = new Dictionary<string, RemoteItem>(Platform.PathComparer);
            var queue = new Queue<KeyValuePair<long, string>>();
            queue.Enqueue(new KeyValuePair<long, string>(rootId, ""));
            var warned = new HashSet<string>(Platform.PathComparer);
            while (queue.Count > 0)
            {
                KeyValuePair<long, string> dir = queue.Dequeue();
                long id = dir.Key;
                string rel = dir.Value;
                Dictionary<string, object> resp =
                    await Call("GET", "/api/sync/v1/list?dir=" + id, null, ct);
                foreach (object o in Json.A(resp, "items"))
                {
                    var d = o as Dictionary<string, object>;
                    if (d == null) continue;
                    RemoteItem it = RemoteItem.From(d);
                    // NFC normalization makes composed and decomposed Unicode forms of one name
                    // share a key on both sides.
                    it.Name = Platform.Nfc(it.Name);
                    string p = Platform.Join(rel, it.Name);
                    // Ignored names are left out here as in ScanLocal; otherwise such a file would
                    // be fetched, then look deleted here and be deleted on the server.
                    if (Platform.Ignored(it.Name)) continue;
                    if (!Platform.ValidLocalName(it.Name))
                    {
                        if (warned.Add(p)) Log.Warn("„" + p + "“ hat einen Namen, den Windows nicht erlaubt – wird nicht heruntergeladen.");
                        continue;
                    }
                    // result uses the platform path comparer, so two server names that compare
                    // equal, for example differing only in case, collide and the second is
                    // dropped; warned limits each warning to one per path per run.
                    if (result.ContainsKey(p))
                    {
                        if (warned.Add(p)) Log.Warn("„" + p + "“ gibt es zweimal (nur Groß-/Kleinschreibung verschieden) – nur eines wird abgeglichen.");
                        continue;
                    }
                    result[p] = it;
                    if (!it.IsDir) continue;
                    RemoteItem cached;
                    // A folder whose id and non-empty etag match the cached copy is taken as
                    // unchanged below, so its cached descendants are copied instead of listed; an
                    // empty etag never counts as a match.
                    if (_state.RemoteCache.TryGetValue(p, out cached) &&
                        cached.Id == it.Id && cached.Etag == it.Etag && cached.Etag.Length > 0)
                    {
                        string prefix = p + "/";
                        // Scans the whole cache for each reused folder. Nothing copied here is
                        // enqueued, so nested folders under a reused one are not listed either.
                        foreach (KeyValuePair<string, RemoteItem> kv in _state.RemoteCache)
                            if (kv.Key.StartsWith(prefix, Platform.IsWindows
                                ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
                                result[kv.Key] = kv.Value;
                        continue;
                    }
                    // Only folders with a changed or unknown etag are listed.
                    queue.Enqueue(new KeyValuePair<long, string>(it.Id, p));
                }
            }
            return result;
        }

        Dictionary<string, LocalItem> ScanLocal()
        {
            // Depth-first over the disk through _ph.List, which also reports placeholder state,
            // bytes on disk and pins.
            var result = new Dictionary<string, LocalItem>(Platform.PathComparer);
            var stack = new Stack<KeyValuePair<string, string>>();
            stack.Push(new KeyValuePair<string, string>(_root, ""));
            while (stack.Count > 0)
            {
                KeyValuePair<string, string> dir = stack.Pop();
                string full = dir.Key, rel = dir.Value;
                List<ScanEntry> entries;
                try { entries = _ph.List(full); }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    // An unreadable folder is skipped with a warning and marked done, so its
                    // contents, absent from _local, are left alone this run; an unreadable root
                    // ends the run.
                    if (rel.Length == 0) throw;
                    Log.Warn(rel + ": " + e.Message); _done?.Add(rel); continue;
                }
                foreach (ScanEntry e in entries)
                {
                    string name = Platform.Nfc(e.Name);
                    if (Platform.Ignored(name)) continue;
                    FileAttributes a = e.Attributes;
                    // Entries flagged as foreign links, and items that are both hidden and system,
                    // are not synced.
                    if (e.ForeignLink) continue;
                    if ((a & FileAttributes.Hidden) != 0 && (a & FileAttributes.System) != 0) continue;
                    if (!Platform.ValidRemoteName(name))
                    { Log.Warn("„" + Platform.Join(rel, name) + "“: Name mit Leerzeichen am Rand wird nicht hochgeladen."); continue; }
                    string p = Platform.Join(rel, name);
                    // Two disk names that normalize to an equal key keep only the first one
                    // listed.
                    if (result.ContainsKey(p)) continue;
                    if (e.IsDir)
                    {
                        result[p] = new LocalItem { IsDir = true, Placeholder = e.Placeholder, Pin = e.Pin };
                        // The key uses the normalized name, but descending uses e.Name as listed,
                        // so the folder is opened under its real name on disk.
                        stack.Push(new KeyValuePair<string, string>(Path.Combine(full, e.Name), p));
                    }
                    else result[p] = new LocalItem
                    {
                        Size = e.Size, MtimeTicks = e.MtimeTicks,
                        Placeholder = e.Placeholder, OnDisk = e.OnDisk, Pin = e.Pin
                    };
                }
            }
            return result;
        }

        string Hash(string p)
        {
            string s;
            if (_sha.TryGetValue(p, out s)) return s;
            Status("Prüfe " + p + " …");
            // Read with CancellationToken.None, so a cancel takes effect only after the whole file
            // has been hashed.
            s = Crypto.Sha256File(Platform.ToLocal(_root, p), CancellationToken.None);
            _sha[p] = s;
            return s;
        }

        // ---- decision -------------------------------------------------------

        bool LocalChanged(string p, LocalItem l, Entry b)
        {
            // No base record, or a base folder where a file now is, counts as changed.
            if (b == null || b.IsDir) return true;
            if (!l.OnDisk) return false; // online placeholder – unchanged by definition
            // Fast path: size and mtime equal to the record mean unchanged without reading the
            // file.
            if (l.Size == b.Size && l.MtimeTicks == b.LocalMtimeTicks) return false;
            if (l.Size != b.Size) return true;
            // Same size but a new mtime: the hash decides. On a match the new mtime is written
            // into the base entry, so a file touched but not edited is hashed once and takes the
            // fast path on later runs.
            if (Hash(p) == b.Sha256) { b.LocalMtimeTicks = l.MtimeTicks; return false; }
            return true;
        }

        static bool RemoteChanged(RemoteItem r, Entry b)
        {
            // No base means changed; otherwise any etag difference counts, whatever caused it.
            return b == null || b.Etag != r.Etag;
        }

        long RemoteDirId(string dir)
        {
            // 0 when the path is unknown on the server or is a file; callers read 0 as "no
            // folder". The empty path is the root.
            if (dir.Length == 0) return _cfg.RootId;
            RemoteItem r;
            return _remote.TryGetValue(dir, out r) && r.IsDir ? r.Id : 0;
        }

        long RemotePerms(string dir)
        {
            // The root gets 31, which has every bit that PermUpdate, PermCreate and PermDelete
            // test; an unknown path gets 0, no rights at all.
            if (dir.Length == 0) return 31;
            RemoteItem r;
            return _remote.TryGetValue(dir, out r) ? r.Perms : 0;
        }

        async Task ApplyRemoteMovesAsync(CancellationToken ct)
        {
            // Node id to current server path; if two paths share an id, the later one wins.
            var byId = new Dictionary<long, string>();
            foreach (KeyValuePair<string, RemoteItem> kv in _remote)
                byId[kv.Value.Id] = kv.Key;
            // Iterates a snapshot because Rekey changes Base. Entries already rekeyed by a folder
            // move no longer have a local item at their old path and are passed over.
            foreach (KeyValuePair<string, Entry> kv in _state.Base.ToList())
            {
                string p = kv.Key;
                if (_remote.ContainsKey(p)) continue;
                Entry e = kv.Value;
                string np;
                LocalItem l;
                // A base path gone from the server whose node id now sits at np was moved on the
                // server.
                if (!byId.TryGetValue(e.NodeId, out np) || Platform.PathComparer.Equals(p, np)) continue;
                // Mirrored only when the old local item still exists, nothing occupies np locally,
                // and file or folder kind matches.
                if (!_local.TryGetValue(p, out l) || _local.ContainsKey(np) || l.IsDir != e.IsDir) continue;
                // A file edited here is not moved; DecideAsync handles the old and new paths
                // separately.
                if (!e.IsDir && LocalChanged(p, l, e)) continue;
                // The new parent must be a known server folder and, unless it is the root, already
                // exist locally, because File.Move and Directory.Move do not create folders.
                if (RemoteDirId(Platform.Parent(np)) == 0) continue;
                if (Platform.Parent(np).Length > 0 && !_local.ContainsKey(Platform.Parent(np))) continue;
                try
                {
                    if (e.IsDir) Directory.Move(Platform.ToLocal(_root, p), Platform.ToLocal(_root, np));
                    else File.Move(Platform.ToLocal(_root, p), Platform.ToLocal(_root, np));
                }
                catch (IOException ex) { Log.Warn(p + " → " + np + ": " + ex.Message); continue; }
                Log.Info("Auf dem Server verschoben, hier nachgezogen: " + p + " → " + np);
                // Moves the base and local records of p and everything beneath it to np, so
                // DecideAsync finds all three sides at the new path.
                Rekey(p, np);
                _res.Moved++;
            }
            await Task.CompletedTask;
        }

        async Task ApplyLocalMovesAsync(CancellationToken ct)
        {
            // With placeholders, identities stored in the files find moves exactly, folders
            // included; the content match below then runs for files in either mode.
            if (_ph.Enabled) await ApplyLocalMovesByIdentityAsync(ct);

            // A base file that vanished locally while the remote still has the
            // same identity was moved here – mirror it instead of letting
            // decide() turn it into a delete plus an upload.
            var gone = new Dictionary<string, string>();
            // Candidates are base files missing here whose server copy still has the agreed etag,
            // keyed by size and hash such as "2048:" plus the hash; two vanished files with equal
            // content keep only the last one.
            foreach (KeyValuePair<string, Entry> kv in _state.Base)
            {
                Entry e = kv.Value;
                if (e.IsDir || _local.ContainsKey(kv.Key) || UnderDone(kv.Key)) continue;
                RemoteItem r;
                if (!_remote.TryGetValue(kv.Key, out r) || r.Etag != e.Etag) continue;
                gone[e.Size + ":" + e.Sha256] = kv.Key;
            }
            if (gone.Count == 0) return;
            // The sizes serve as a cheap prefilter, so only local files of a matching size get
            // hashed.
            var sizes = new HashSet<long>(gone.Keys.Select(k => long.Parse(k.Substring(0, k.IndexOf(':')))));
            // Only untracked files whose size another file had can be such a
            // move – and only after their hash matched exactly.
            foreach (KeyValuePair<string, LocalItem> kv in _local.ToList())
            {
                string p = kv.Key;
                LocalItem l = kv.Value;
                // Only untracked files with bytes on disk qualify: no base record and nothing at
                // that path on the server.
                if (l.IsDir || !l.OnDisk || _state.Base.ContainsKey(p) || _remote.ContainsKey(p)) continue;
                if (!sizes.Contains(l.Size)) continue;
                string oldP;
                if (!gone.TryGetValue(l.Size + ":" + Hash(p), out oldP)) continue;
                Entry b = _state.Base[oldP];
                RemoteItem r = _remote[oldP];
                // Moving needs update rights on the node; the request carries the base etag as
                // if_match.
                if ((r.Perms & PermUpdate) == 0) continue;
                // Missing server folders at the new location are created first; 0 means that
                // failed or is not allowed.
                long parent = await EnsureRemoteDirAsync(Platform.Parent(p), ct);
                if (parent == 0) continue;
                var body = Json.D("id", b.NodeId, "if_match", b.Etag);
                // Only what differs is sent: parent for a move, name for a rename, both for both.
                if (parent != r.Parent) body["parent"] = parent;
                if (Platform.Name(p) != r.Name) body["name"] = Platform.Name(p);
                Dictionary<string, object> resp;
                try { resp = await Call("POST", "/api/sync/v1/move", body, ct); }
                catch (ApiException e) when (!IsFatal(e) && !e.Retryable)
                {
                    // A non-fatal, non-retryable refusal leaves both paths to DecideAsync.
                    Log.Warn(oldP + " → " + p + ": " + e.Message);
                    continue;
                }
                RemoteItem neu = RemoteItem.From(Json.O(resp, "node"));
                neu.Name = Platform.Nfc(neu.Name);
                // Records move to the new path with the server's new node; base keeps the known
                // hash and size and takes the local mtime, so the file counts as unchanged.
                _remote.Remove(oldP); _remote[p] = neu;
                _state.Base.Remove(oldP);
                _state.Base[p] = new Entry
                {
                    NodeId = neu.Id, Etag = neu.Etag, Sha256 = b.Sha256, Size = b.Size,
                    LocalMtimeTicks = l.MtimeTicks
                };
                // The candidate is consumed, so a second file with the same content is uploaded as
                // a new file.
                gone.Remove(l.Size + ":" + b.Sha256);
                _done.Add(p);
                _res.Moved++;
                Log.Info("Hier verschoben, auf dem Server nachgezogen: " + oldP + " → " + p);
            }
        }

        async Task ApplyLocalMovesByIdentityAsync(CancellationToken ct)
        {
            // Keyed by node id: base items missing here whose server node is still at that path
            // with the same id; files also need an unchanged etag, folders do not.
            var gone = new Dictionary<long, string>();
            foreach (KeyValuePair<string, Entry> kv in _state.Base)
            {
                Entry e = kv.Value;
                RemoteItem r;
                if (_local.ContainsKey(kv.Key) || UnderDone(kv.Key) || !_remote.TryGetValue(kv.Key, out r) || r.Id != e.NodeId) continue;
                if (!e.IsDir && r.Etag != e.Etag) continue;
                gone[e.NodeId] = kv.Key;
            }
            if (gone.Count == 0) return;
            // Shortest paths first, so a moved folder is handled before its contents; Move below
            // rekeys those contents, which then have a base record and are skipped.
            foreach (string p in _local.Keys.OrderBy(k => k.Length).ToList())
            {
                LocalItem l;
                // Only placeholders carry an identity; paths already known on either side, or
                // under a settled folder, are passed over.
                if (!(_local.TryGetValue(p, out l) && l.Placeholder)
                    || _state.Base.ContainsKey(p) || _remote.ContainsKey(p) || UnderDone(p)) continue;
                PhIdentity id;
                // A file whose identity cannot be read is left to DecideAsync.
                try { id = _ph.ReadIdentity(Platform.ToLocal(_root, p)); }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { continue; }
                if (id == null) continue;
                string oldP;
                if (!gone.TryGetValue(id.NodeId, out oldP)) continue;
                Entry b = _state.Base[oldP];
                if (b.IsDir != l.IsDir) continue;
                RemoteItem r = _remote[oldP];
                // Share roots and nodes without update rights are not moved on the server.
                if (r.ShareRoot || (r.Perms & PermUpdate) == 0) continue;
                long parent = await EnsureRemoteDirAsync(Platform.Parent(p), ct);
                if (parent == 0) continue;
                // Folders send an empty if_match, files the base etag.
                var body = Json.D("id", b.NodeId, "if_match", b.IsDir ? "" : b.Etag);
                if (parent != r.Parent) body["parent"] = parent;
                if (Platform.Name(p) != r.Name) body["name"] = Platform.Name(p);
                Dictionary<string, object> resp;
                try { resp = await Call("POST", "/api/sync/v1/move", body, ct); }
                catch (ApiException e) when (!IsFatal(e) && !e.Retryable)
                {
                    Log.Warn(oldP + " → " + p + ": " + e.Message);
                    continue;
                }
                RemoteItem neu = RemoteItem.From(Json.O(resp, "node"));
                neu.Name = Platform.Nfc(neu.Name);
                // Both maps are rekeyed for the whole subtree, then the moved node itself takes
                // the server's answer and base takes its new etag.
                Move(_remote, oldP, p);
                Move(_state.Base, oldP, p);
                // Candidates inside a moved folder now sit under its new path.
                foreach (long k in gone.Keys.ToList()) if (Platform.IsUnder(gone[k], oldP)) gone[k] = p + gone[k].Substring(oldP.Length);
                _remote[p] = neu;
                Entry be = _state.Base[p];
                be.Etag = neu.Etag;
                // A file whose size or mtime differs from base was edited as well as moved; it
                // stays open, and DecideAsync uploads it against the new etag.
                bool changed = !b.IsDir && l.OnDisk && (l.Size != b.Size || l.MtimeTicks != b.LocalMtimeTicks);
                // Folders are not marked done, so their contents still pass through DecideAsync;
                // unchanged files are settled here.
                if (!b.IsDir && !changed) _done.Add(p);
                // Rewrites the identity in the placeholder with the new etag so it matches base
                // again.
                if (!changed) MarkPlaceholder(p, be, null);
                gone.Remove(id.NodeId);
                _res.Moved++;
                Log.Info("Hier verschoben, auf dem Server nachgezogen: " + oldP + " → " + p);
            }
        }

        void Rekey(string oldP, string newP)
        {
            // _remote needs no rekeying here, since the listing already has the item at its new
            // path.
            Move(_state.Base, oldP, newP);
            Move(_local, oldP, newP);
        }

        static void Move<T>(Dictionary<string, T> d, string oldP, string newP)
        {
            // Iterates a snapshot of the keys, because entries are removed and added inside the
            // loop.
            foreach (string k in d.Keys.ToList())
            {
                if (Platform.PathComparer.Equals(k, oldP))
                {
                    T v = d[k]; d.Remove(k); d[newP] = v;
                }
                else if (Platform.IsUnder(k, oldP))
                {
                    // Swaps the prefix: moving "a/b" to "c" turns "a/b/x.txt" into "c" + "/x.txt"
                    // = "c/x.txt".
                    T v = d[k]; d.Remove(k); d[newP + k.Substring(oldP.Length)] = v;
                }
            }
        }

        /// <summary>The four ways one name can look here and there, combined
        /// with what sync last agreed upon. Filenames are unique within a
        /// folder here, so there is never more than one item per string.</summary>
        async Task DecideAsync(string p, List<string> delRemote, List<string> delLocal, CancellationToken ct)
        {
            // r, l and b can each be null: absent on the server, absent here, or never agreed
            // upon.
            RemoteItem r;
            _remote.TryGetValue(p, out r);
            LocalItem l;
            _local.TryGetValue(p, out l);
            Entry b;
            _state.Base.TryGetValue(p, out b);

            // The same name, a file on one side and a folder on the other.
            if (l != null && r != null && l.IsDir != r.IsDir)
            {
                // A kind mismatch is only reported and counted as skipped; base stays as it was.
                Log.Warn("„" + p + "“ ist hier " + (l.IsDir ? "ein Ordner" : "eine Datei") +
                    ", auf dem Server " + (r.IsDir ? "ein Ordner" : "eine Datei") + " – bitte umbenennen.");
                _res.Skipped++;
                return;
            }
            // A folder on either side makes this a folder case; when both sides are gone, the base
            // record decides, so a vanished folder's records are cleaned up below.
            bool isDir = (l != null && l.IsDir) || (r != null && r.IsDir) || (l == null && r == null && b != null && b.IsDir);
            if (isDir)
            {
                // Both sides exist: base is set to the server folder, and the contents are decided
                // one by one afterwards.
                if (l != null && r != null) { _state.Base[p] = new Entry { NodeId = r.Id, IsDir = true, Etag = r.Etag }; if (_ph.Enabled && !l.Placeholder) MarkPlaceholder(p, _state.Base[p], l); return; }
                // New folder here: created on the server; if that fails, the folder and everything
                // beneath it are skipped for this run.
                if (l != null && r == null && b == null) { if (await EnsureRemoteDirAsync(p, ct) == 0) _done.Add(p); return; }
                if (r != null && l == null && b == null) { MakeLocalDir(p, r); return; }
                if (b != null && l == null && r != null)
                {
                    // Folder deleted here: the server folder is queued for deletion only if it is
                    // deletable and every file beneath still has its agreed etag; marking it done
                    // skips its contents.
                    if (!r.ShareRoot && (r.Perms & PermDelete) != 0 && RemoteSubtreeUnchanged(p))
                    { delRemote.Add(p); _done.Add(p); return; }
                    if (r.ShareRoot) Log.Info("„" + p + "“ ist eine Freigabe – sie lässt sich hier nicht löschen und wird wiederhergestellt.");
                    else Log.Info("„" + p + "“ hier gelöscht, auf dem Server aber geändert – wird wiederhergestellt.");
                    // Otherwise the server wins: with the base records beneath dropped, every
                    // child looks new on the server and is fetched again.
                    DropBaseSubtree(p);
                    MakeLocalDir(p, r);
                    return;
                }
                if (b != null && l != null && r == null)
                {
                    // Folder deleted on the server: the local folder is deleted only if everything
                    // beneath is known and unchanged.
                    if (LocalSubtreeUnchanged(p)) { delLocal.Add(p); _done.Add(p); return; }
                    Log.Info("„" + p + "“ auf dem Server gelöscht, hier aber geändert – wird wieder hochgeladen.");
                    // Otherwise base is dropped and the folder recreated, so its contents look new
                    // here and are uploaded; if recreating fails, they are skipped.
                    DropBaseSubtree(p);
                    if (await EnsureRemoteDirAsync(p, ct) == 0) _done.Add(p);
                    return;
                }
                // Gone on both sides: only the records are removed.
                if (b != null && l == null && r == null) DropBaseSubtree(p);
                return;
            }

            if (l == null && r == null)
            { if (b != null) _state.Base.Remove(p); return; }

            if (l != null && r == null)
            {
                // Deleted on the server and unchanged here since the agreement: delete here too.
                // Otherwise it is uploaded as a new file with an empty if_match.
                if (b != null && !LocalChanged(p, l, b))
                { delLocal.Add(p); return; }
                if (b != null) Log.Info("„" + p + "“ auf dem Server gelöscht, hier aber geändert – wird neu hochgeladen.");
                await UploadAsync(p, l, "", ct);
                return;
            }
            if (l == null)
            {
                // Deleted here while the server copy still has the agreed etag: delete it there
                // too, or restore it here when the node cannot be deleted.
                if (b != null && !RemoteChanged(r, b))
                {
                    if ((r.Perms & PermDelete) != 0) delRemote.Add(p);
                    else { Log.Info("„" + p + "“ ist nur lesend geteilt – wird wiederhergestellt."); await FetchNewAsync(p, r, ct); }
                    return;
                }
                // New or changed on the server and missing here: fetched, either as a placeholder
                // or as bytes, depending on _ph.
                await FetchNewAsync(p, r, ct);
                return;
            }
            // Both sides exist. LocalChanged may write a new mtime into b when only the mtime
            // moved.
            bool lc = LocalChanged(p, l, b);
            bool rc = RemoteChanged(r, b);
            if (!lc && !rc)
            { if (_ph.Enabled && !l.Placeholder) MarkPlaceholder(p, b, l); return; }
            // Only the local side changed: the upload is conditioned on the agreed etag.
            if (lc && !rc) { await UploadAsync(p, l, b?.Etag ?? "", ct); return; }
            if (!lc && rc)
            {
                // Only the server changed: with placeholders, the local copy becomes an
                // online-only placeholder of the new version instead of being downloaded.
                if (_ph.Enabled) ReplaceWithOnline(p, l, b, r);
                else await DownloadAsync(p, r, l, ct);
                return;
            }
            // Both changed, but to identical content: base is set to the server state with no
            // transfer. An empty server hash skips this shortcut.
            if (r.Sha256.Length > 0 && Hash(p) == r.Sha256)
            {
                _state.Base[p] = new Entry { NodeId = r.Id, Etag = r.Etag, Sha256 = r.Sha256, Size = l.Size, LocalMtimeTicks = l.MtimeTicks };
                return;
            }
            Log.Warn("Konflikt: „" + p + "“ wurde hier und auf dem Server geändert. Beide Fassungen bleiben erhalten.");
            _res.Conflicts++;
            // Real conflict: the upload goes out against the old etag, or "-" when nothing was
            // ever agreed. A response flagged as conflict makes TryCompleteAsync keep the local
            // version under the name the server gave it and fetch the server's version into p.
            await UploadAsync(p, l, b?.Etag ?? "-", ct);
        }

        bool RemoteSubtreeUnchanged(string dir)
        {
            foreach (KeyValuePair<string, RemoteItem> kv in _remote)
            {
                // Only files count: any server file beneath with no base record or another etag
                // means something there is new or changed.
                if (!Platform.IsUnder(kv.Key, dir) || kv.Value.IsDir) continue;
                Entry b;
                if (!_state.Base.TryGetValue(kv.Key, out b) || b.Etag != kv.Value.Etag) return false;
            }
            return true;
        }

        bool LocalSubtreeUnchanged(string dir)
        {
            foreach (KeyValuePair<string, LocalItem> kv in _local)
            {
                // Every local item beneath must be in base, and files must also be unchanged; a
                // single untracked item keeps the subtree.
                if (!Platform.IsUnder(kv.Key, dir)) continue;
                Entry b;
                if (!_state.Base.TryGetValue(kv.Key, out b)) return false;
                if (!kv.Value.IsDir && LocalChanged(kv.Key, kv.Value, b)) return false;
            }
            return true;
        }

        void DropBaseSubtree(string dir)
        {
            // Removes the folder's own record and every record beneath it.
            _state.Base.Remove(dir);
            foreach (string k in _state.Base.Keys.Where(k => Platform.IsUnder(k, dir)).ToList())
                _state.Base.Remove(k);
        }

        async Task<long> EnsureRemoteDirAsync(string dir, CancellationToken ct)
        {
            // The empty path is the root, which exists by definition.
            if (dir.Length == 0) return _cfg.RootId;
            long existing = RemoteDirId(dir);
            if (existing != 0) return existing;
            string parentPath = Platform.Parent(dir);
            // Recursion creates missing ancestors top-down; any failure returns 0 up the whole
            // chain.
            long parent = await EnsureRemoteDirAsync(parentPath, ct);
            if (parent == 0) return 0;
            // Creating needs the create bit on the parent; the root reports every bit.
            if ((RemotePerms(parentPath) & PermCreate) == 0)
            {
                Log.Warn("„" + dir + "“: im Ordner „" + parentPath + "“ darfst du nichts anlegen (nur lesend geteilt).");
                return 0;
            }
            Dictionary<string, object> resp = await Call("POST", "/api/sync/v1/mkdir",
                Json.D("parent", parent, "name", Platform.Name(dir)), ct);
            RemoteItem node = RemoteItem.From(Json.O(resp, "node"));
            node.Name = Platform.Nfc(node.Name);
            // The new folder goes into _remote and base at once, so later siblings and children
            // find it through RemoteDirId without another request.
            _remote[dir] = node;
            _state.Base[dir] = new Entry { NodeId = node.Id, IsDir = true, Etag = node.Etag };
            LocalItem thisLocal;
            // An existing local folder that is not yet a placeholder is converted; MarkPlaceholder
            // does nothing when placeholders are off.
            if (_local.TryGetValue(dir, out thisLocal) && !thisLocal.Placeholder)
                MarkPlaceholder(dir, _state.Base[dir], thisLocal);
            // A folder the server reports as already existing is not logged as created.
            if (!Json.B(resp, "existed")) Log.Info("Ordner angelegt: " + dir);
            return node.Id;
        }

        // ---- transfers ------------------------------------------------------

        async Task UploadAsync(string p, LocalItem l, string ifMatch, CancellationToken ct)
        {
            // Once the storage was reported full, every further upload in this run is skipped.
            if (_quotaFull) { _res.Skipped++; return; }
            // An online-only placeholder has no local bytes to send.
            if (!l.OnDisk) { Log.Warn("„" + p + "“ ist nur online vorhanden und wird nicht hochgeladen."); _res.Skipped++; return; }
            string dir = Platform.Parent(p);
            long parent = await EnsureRemoteDirAsync(dir, ct);
            if (parent == 0) { _res.Skipped++; return; }
            // A real etag (neither empty nor "-") means the upload replaces that server node, so
            // that node's update right is checked; otherwise the folder's create right is checked.
            bool replacing = ifMatch.Length > 0 && ifMatch != "-";
            if ((!replacing && (RemotePerms(dir) & PermCreate) == 0) ||
                (replacing && _remote.TryGetValue(p, out RemoteItem existing) && (existing.Perms & PermUpdate) == 0))
            { Log.Warn("„" + p + "“: nur lesend geteilt – Änderung bleibt hier."); _res.Skipped++; return; }
            string local = Platform.ToLocal(_root, p);

            UploadJob job;
            _journal.Uploads.TryGetValue(p, out job);
            // A journalled upload is resumed only when size, mtime, etag condition and parent all
            // match what it was started with; otherwise the server session is aborted and the job
            // dropped.
            if (job != null && (job.Size != l.Size || job.MtimeTicks != l.MtimeTicks || job.IfMatch != ifMatch || job.Parent != parent))
            {
                await _api.AbortUploadAsync(job.UploadId, job.Token, ct);
                _journal.Uploads.Remove(p); _journal.Save(); job = null;
            }

            // At most two rounds: a session that lapsed or was refused at completion gets one
            // fresh start, and after that the file waits for the next run.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                if (job == null)
                {
                    // The hash is taken before the session starts and sent at completion.
                    string sha = Hash(p);
                    // mtime is sent as whole Unix seconds, so sub-second precision of the local
                    // time is lost.
                    Dictionary<string, object> resp = await Call("POST", "/api/sync/v1/upload", Json.D(
                        "parent", parent, "name", Platform.Name(p),
                        "size", l.Size,
                        "mtime", new DateTimeOffset(new DateTime(l.MtimeTicks, DateTimeKind.Utc)).ToUnixTimeSeconds(),
                        "if_match", ifMatch == "-" ? "" : ifMatch), ct);
                    job = new UploadJob
                    {
                        Path = p, Parent = parent, Size = l.Size, MtimeTicks = l.MtimeTicks, Sha256 = sha,
                        IfMatch = ifMatch,
                        UploadId = Json.L(resp, "upload_id", 0), Token = Json.S(resp, "upload_token", ""),
                        BlobId = Json.L(resp, "blob_id", 0), ChunkSize = Json.L(resp, "chunk_size", 0),
                        ChunkCount = Json.L(resp, "chunk_count", 0), Next = 0
                    };
                    // Saved immediately, so a crash after this point resumes this same session.
                    _journal.Uploads[p] = job; _journal.Save();
                    Log.Info("Lade hoch: " + p + " (" + Size(l.Size) + ")");
                }
                else
                {
                    long next;
                    // Resuming asks the server which block comes next, waiting while an earlier
                    // connection still holds one.
                    try { next = await WaitWhileBusyAsync(p, job, ct); }
                    catch (ApiException e) when (e.Status == 409 || e.Status == 403 || e.Status == 404)
                    {
                        // Either it went through after all, or the server has
                        // already let the session lapse and the work is lost.
                        if (await TryCompleteAsync(p, l, job, ct)) return;
                        // 409, 403 or 404 while resuming: the upload may have gone through after
                        // all. If completing also fails, the session is forgotten and the loop
                        // starts a new one.
                        Log.Info(p + ": angefangener Upload ist auf dem Server abgelaufen – beginnt neu.");
                        _journal.Uploads.Remove(p); _journal.Save(); job = null; continue;
                    }
                    job.Next = next;
                    _journal.Save();
                    // Example: next 3 with 4 MiB blocks continues at block 4 and reports 12 MiB
                    // already on the server, capped at the file size.
                    if (next > 0)
                        Log.Info("Fortgesetzt: " + p + " ab Block " + (next + 1) + " von " + job.ChunkCount +
                                 " (" + Size(Math.Min(l.Size, next * job.ChunkSize)) + " waren schon auf dem Server)");
                }

                // False means the file changed under the upload; the job is already removed, and
                // the new content is uploaded in a later run.
                if (!await SendChunksAsync(p, local, job, ct)) return;
                if (await TryCompleteAsync(p, l, job, ct)) return;
                // Completion refused: drop the session and, if this was the first round, start
                // over.
                _journal.Uploads.Remove(p); _journal.Save(); job = null;
            }
        }

        async Task<long> WaitWhileBusyAsync(string p, UploadJob job, CancellationToken ct)
        {
            // Polls every five seconds times BusyDelayScale until no block is held; at scale 1
            // that is about 36 polls before BusyMax runs out. The timeout is thrown as a 423
            // ApiException, which UploadAsync does not catch.
            DateTime since = DateTime.UtcNow;
            bool told = false;
            for (;;)
            {
                Dictionary<string, object> st = await _api.UploadStateAsync(job.BlobId, job.Token, ct);
                // Not busy: next is the first block the server still needs.
                if (!Json.B(st, "busy")) return Json.L(st, "next", 0);
                // The wait is logged once per call.
                if (!told)
                {
                    told = true;
                    Log.Info(p + ": Block " + (Json.L(st, "next", 0) + 1) +
                             " hängt noch an der alten Verbindung – der Server gibt ihn gleich frei.");
                }
                if (DateTime.UtcNow - since > BusyMax)
                    throw new ApiException(423, "chunk_busy", "Block " + (Json.L(st, "next", 0) + 1) +
                        " ist auf dem Server noch belegt – nächster Versuch später.", null);
                await Task.Delay(TimeSpan.FromSeconds(5 * BusyDelayScale), ct).ConfigureAwait(false);
            }
        }

        /// <summary>Streams blocks while the file is still unchanged. False when
        /// the source changed underneath; true when every block is in place.</summary>
        async Task<bool> SendChunksAsync(string p, string local, UploadJob job, CancellationToken ct)
        {
            // next receives the server's answer for each block; resumedAt is the byte offset where
            // this pass began and goes with every progress report.
            long next = 0;
            long resumedAt = job.Next * job.ChunkSize;
            // One block-sized buffer is reused; the last block usually reads fewer bytes, for
            // example 10 MiB in 4 MiB blocks leaves 2 MiB for the third block.
            var buf = new byte[job.ChunkSize];
            bool busyWaited = false;
            // The loop steps by job.Next rather than i + 1, so a server answer can jump ahead
            // several blocks, or back when a busy wait reports an earlier block.
            for (long i = job.Next; i < job.ChunkCount; i = job.Next)
            {
                ct.ThrowIfCancellationRequested();
                var fi = new FileInfo(local);
                // Checked before every block, so a file edited mid-upload aborts the session
                // instead of mixing old and new bytes.
                if (!fi.Exists || fi.Length != job.Size || fi.LastWriteTimeUtc.Ticks != job.MtimeTicks)
                {
                    Log.Info(p + " wurde während des Uploads geändert – wird danach neu hochgeladen.");
                    await _api.AbortUploadAsync(job.UploadId, job.Token, ct);
                    _journal.Uploads.Remove(p); _journal.Save(); _res.Skipped++;
                    return false;
                }
                int n = 0;
                // Read is looped because one call may return fewer bytes than asked, so n ends at
                // the block size or at end of file.
                using (FileStream fs = Crypto.OpenShared(local))
                {
                    fs.Seek(i * job.ChunkSize, SeekOrigin.Begin);
                    int got;
                    while (n < buf.Length && (got = fs.Read(buf, n, buf.Length - n)) > 0) n += got;
                }
                long baseOff = i * job.ChunkSize;
                try
                {
                    next = await _api.PutChunkAsync(job.BlobId, i, job.Token, buf, n,
                        sent => OnProgress?.Invoke(new Progress
                        { Path = p, Upload = true, Done = baseOff + sent, Total = job.Size, ResumedAt = resumedAt }), ct);
                }
                catch (ApiException e)
                {
                    // 423 on a block: wait once for the server to release it, then continue from
                    // the next block the server reports; a second 423 in a row is rethrown.
                    if (e.Status == 423 && !busyWaited)
                    {
                        // The server still holds this block from an earlier
                        // connection. Wait for it instead of failing.
                        busyWaited = true;
                        job.Next = await WaitWhileBusyAsync(p, job, ct);
                        _journal.Save();
                        continue;
                    }
                    // 409 with a next in the body means the server already holds blocks: jump
                    // there, and finish when that is past the last block. Any other error is
                    // rethrown.
                    if (e.Status != 409 || e.Body == null || !e.Body.ContainsKey("next")) throw;
                    job.Next = Json.L(e.Body, "next", 0); _journal.Save();
                    if (job.Next >= job.ChunkCount) return true;
                    continue;
                }
                busyWaited = false;
                // Progress never stalls or goes back: at least i + 1, even if the server reports
                // less.
                job.Next = Math.Max(next, i + 1);
                _journal.Save();
            }
            return true;
        }

        async Task<bool> TryCompleteAsync(string p, LocalItem l, UploadJob job, CancellationToken ct)
        {
            Dictionary<string, object> resp;
            try
            {
                resp = await Call("POST", "/api/sync/v1/upload/" + job.UploadId + "/complete",
                    Json.D("sha256", job.Sha256), ct);
            }
            catch (ApiException e) when (e.Status == 422)
            {
                // 422: the content no longer matches the hash taken at the start; false makes the
                // caller start over.
                Log.Warn(p + ": Prüfsumme stimmt nicht (Datei unterwegs verändert) – wird neu hochgeladen.");
                return false;
            }
            catch (ApiException e) when (e.Status == 409 || e.Status == 404)
            {
                return false; // restart without resuming
            }
            catch (ApiException e) when (e.Status == 507)
            {
                // 507: uploads stop for this run and the job is dropped and counted as skipped;
                // returning true keeps the caller from retrying.
                _quotaFull = true; _res.Skipped++;
                Log.Error("Speicher voll – Uploads pausieren, bis wieder Platz ist.");
                _journal.Uploads.Remove(p); _journal.Save(); return true;
            }
            Dictionary<string, object> d = Json.O(resp, "node");
            _journal.Uploads.Remove(p); _journal.Save();
            // No node in the answer: the job is done, but no records are updated, and the next run
            // decides the path again.
            if (d == null) return true;
            RemoteItem node = RemoteItem.From(d);
            node.Name = Platform.Nfc(node.Name);
            string dir = Platform.Parent(p);
            // Conflict answer: the server stored this version as a new node under another name.
            // The local file is renamed to match and recorded as agreed, and the server's version
            // of p is fetched under the old name.
            if (Json.B(resp, "conflict"))
            {
                string newPath = Platform.Join(dir, node.Name);
                try
                {
                    File.Move(Platform.ToLocal(_root, p), Platform.ToLocal(_root, newPath));
                    _local.Remove(p); _local[newPath] = l;
                    _state.Base[newPath] = new Entry
                    { NodeId = node.Id, Etag = node.Etag, Sha256 = job.Sha256, Size = l.Size, LocalMtimeTicks = l.MtimeTicks };
                    _remote[newPath] = node; _done.Add(newPath);
                    Log.Warn("Deine Fassung heißt jetzt „" + newPath + "“.");
                    MarkPlaceholder(newPath, _state.Base[newPath], l);
                    _known[node.Id] = IdOf(_state.Base[newPath]);
                    RemoteItem theirs;
                    // Fetched only if the listing knew a server item at p.
                    if (_remote.TryGetValue(p, out theirs)) await FetchNewAsync(p, theirs, ct);
                }
                catch (IOException e) { Log.Warn(p + ": " + e.Message); }
                // If the rename fails, only a warning is logged; the upload still counts.
                _res.Uploaded++;
                return true;
            }
            // Normal completion: the server node becomes the agreed state, with the hash, size and
            // mtime the upload started from.
            _remote[p] = node;
            _state.Base[p] = new Entry
            { NodeId = node.Id, Etag = node.Etag, Sha256 = job.Sha256, Size = l.Size, LocalMtimeTicks = l.MtimeTicks };
            _known[node.Id] = IdOf(_state.Base[p]);
            MarkPlaceholder(p, _state.Base[p], l);
            _res.Uploaded++;
            Log.Info("Hochgeladen: " + p);
            return true;
        }

        async Task DownloadAsync(string p, RemoteItem r, LocalItem expectedLocal, CancellationToken ct)
        {
            // Bytes go to a hidden ".fdpart" file beside the target and replace the target only
            // after the hash matches.
            string target = Platform.ToLocal(_root, p);
            string part = target + ".fdpart";
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            DownloadJob job;
            _journal.Downloads.TryGetValue(p, out job);
            // A journalled download for another node or etag is discarded together with its
            // partial file.
            if (job != null && (job.NodeId != r.Id || job.Etag != r.Etag))
            { Log.Info(p + ": auf dem Server inzwischen geändert – Download beginnt neu."); TryDelete(part); job = null; }
            if (job == null)
            {
                TryDelete(part);
                job = new DownloadJob
                { NodeId = r.Id, Path = p, Etag = r.Etag, Sha256 = r.Sha256, Size = r.Size, Mtime = r.Mtime };
                _journal.Downloads[p] = job; _journal.Save();
            }
            // Two rounds: a hash mismatch on the first gets one complete retry.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                long offset;
                bool restart = false;
                // Opened exclusively; the part's length is the resume offset, so bytes from an
                // interrupted run are kept.
                using (FileStream fs = new FileStream(part, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                {
                    Platform.SetHidden(part);
                    offset = fs.Length;
                    // A part longer than the expected size cannot belong to this version and is
                    // emptied.
                    if (offset > job.Size) { fs.SetLength(0); offset = 0; }
                    fs.Seek(offset, SeekOrigin.Begin);
                    if (offset < job.Size)
                    {
                        if (offset > 0) Log.Info("Fortgesetzt: " + p + " ab Byte " + offset.ToString("N0") + " von " + job.Size.ToString("N0"));
                        else Log.Info("Lade herunter: " + p + " (" + Size(job.Size) + ")");
                        long lastFlush = offset;
                        try
                        {
                            // The header callback can stop the transfer: 416 or a new etag means
                            // the version changed. A 200 to a ranged request carries the whole
                            // file, so the part is emptied and counting restarts at 0, while a 206
                            // at another start restarts.
                            await _api.DownloadAsync(job.NodeId, offset, fs, info =>
                            {
                                if (info.Status == 416 || info.Etag != job.Etag) { restart = true; return false; }
                                if (info.Status == 200 && offset > 0) { fs.SetLength(0); fs.Seek(0, SeekOrigin.Begin); offset = 0; }
                                if (info.Status == 206 && info.Start != offset) { restart = true; return false; }
                                // A hash sent with the response replaces the listed one for the
                                // check after the download.
                                if (info.Sha256.Length > 0) job.Sha256 = info.Sha256;
                                return true;
                            }, got =>
                            {
                                long done = offset + got;
                                // Forces data to disk after each 4 MiB of progress counted from
                                // the last flush, for example at offset plus 4, 8, 12 MiB.
                                if (done - lastFlush >= 4 * 1024 * 1024) { fs.Flush(true); lastFlush = done; }
                                OnProgress?.Invoke(new Progress { Path = p, Upload = false, Done = done, Total = job.Size, ResumedAt = offset });
                            }, ct);
                        }
                        finally { fs.Flush(true); }
                    }
                    // A short part without a version change is kept, and the run ends with
                    // OfflineException, so the next run resumes from its length.
                    if (!restart && fs.Length != job.Size)
                    { Log.Warn(p + ": unvollständig (" + fs.Length + " von " + job.Size + " Byte) – nächster Versuch setzt fort."); throw new OfflineException("Download unvollständig"); }
                }
                // A changed version discards the part and the job; the path is decided again next
                // run.
                if (restart) { TryDelete(part); _journal.Downloads.Remove(p); _journal.Save(); Log.Info(p + ": auf dem Server inzwischen geändert – kommt beim nächsten Abgleich."); return; }
                // Hashes the whole part, including resumed bytes.
                if (Crypto.Sha256File(part, ct) != job.Sha256)
                {
                    Log.Warn(p + ": Prüfsumme stimmt nicht – Download beginnt neu."); TryDelete(part);
                    // Second mismatch: give up for this run and drop the job.
                    if (attempt > 0) { _journal.Downloads.Remove(p); _journal.Save(); _res.Skipped++; return; }
                    continue;
                }
                Install(p, part, target, r, job, expectedLocal);
                return;
            }
        }

        void Install(string p, string part, string target, RemoteItem r, DownloadJob job, LocalItem expectedLocal)
        {
            // Guards against a local edit made during the download: the target must still look the
            // way DecideAsync saw it.
            var fi = new FileInfo(target);
            // Example: expectedLocal null and no file yet: install. expectedLocal null but a file
            // has appeared: install only if that file already has the downloaded hash.
            // expectedLocal given: size and mtime must still match.
            bool unchanged = expectedLocal == null
                ? !fi.Exists
                : fi.Exists && fi.Length == expectedLocal.Size && fi.LastWriteTimeUtc.Ticks == expectedLocal.MtimeTicks;
            if (!unchanged && (expectedLocal != null || !fi.Exists || Crypto.Sha256File(target, CancellationToken.None) != job.Sha256))
            {
                Log.Info(p + ": wurde hier gerade geändert – Abgleich folgt beim nächsten Durchlauf.");
                TryDelete(part); _journal.Downloads.Remove(p); _journal.Save(); _res.Skipped++; return;
            }
            // The hidden attribute from the download is cleared, and mtime is set from the server,
            // or to now when the server gave none.
            File.SetAttributes(part, FileAttributes.Normal);
            File.SetLastWriteTimeUtc(part, DateTimeOffset.FromUnixTimeSeconds(r.Mtime > 0 ? r.Mtime : DateTimeOffset.UtcNow.ToUnixTimeSeconds()).UtcDateTime);
            // An existing target is swapped through File.Replace; a new target is moved into
            // place.
            if (fi.Exists) File.Replace(part, target, null, true);
            else File.Move(part, target);
            var fi2 = new FileInfo(target);
            // Records use the size and mtime read back from disk, so LocalChanged takes its fast
            // path next run.
            LocalItem l = new LocalItem { Size = fi2.Length, MtimeTicks = fi2.LastWriteTimeUtc.Ticks };
            _local[p] = l; _sha[p] = job.Sha256;
            _state.Base[p] = new Entry { NodeId = r.Id, Etag = r.Etag, Sha256 = job.Sha256, Size = l.Size, LocalMtimeTicks = l.MtimeTicks };
            _journal.Downloads.Remove(p); _journal.Save();
            _res.Downloaded++;
            Log.Info("Heruntergeladen: " + p);
        }

        // ---- deletions ------------------------------------------------------

        async Task DeleteRemoteAsync(string p, CancellationToken ct)
        {
            Entry e;
            // Without a base record there is no node id or etag to delete against.
            if (!_state.Base.TryGetValue(p, out e)) return;
            try
            {
                // Files are deleted on their agreed etag, folders with an empty if_match. On 409
                // the base record stays, so the next run sees a server change and restores the
                // item here.
                await Call("POST", "/api/sync/v1/delete", Json.D(
                    "id", e.NodeId, "if_match", e.IsDir ? "" : e.Etag), ct);
                Log.Info("Auf dem Server in den Papierkorb: " + p);
                _res.Deleted++;
                // On success, records of the whole subtree leave base and _remote.
                DropBaseSubtree(p);
                _remote.Remove(p);
                foreach (string k in _remote.Keys.Where(k => Platform.IsUnder(k, p)).ToList())
                    _remote.Remove(k);
            }
            catch (ApiException ex) when (ex.Status == 409)
            { Log.Info(p + ": auf dem Server inzwischen geändert – wird nicht gelöscht."); }
            catch (ApiException ex) when (!IsFatal(ex) && !ex.Retryable)
            { Log.Warn(p + ": " + ex.Message); }
            SaveState(false);
        }

        void DeleteLocal(string p)
        {
            string full = Platform.ToLocal(_root, p);
            // Checked first, since the placeholder cleanup below may remove the folder.
            bool isDir = Directory.Exists(full);
            try
            {
                if (_ph.Enabled)
                {
                    // Remove online placeholders below first – the recycle bin
                    // should not fill with files that were never on this disk.
                    foreach (KeyValuePair<string, LocalItem> kv in _local.Where(
                        x => !x.Value.IsDir && !x.Value.OnDisk && (Platform.PathComparer.Equals(x.Key, p) || Platform.IsUnder(x.Key, p))).ToList())
                    {
                        string lp = Platform.ToLocal(_root, kv.Key);
                        if (File.Exists(lp)) File.Delete(lp);
                        _local.Remove(kv.Key);
                    }
                    // A folder left with no files at any depth is deleted outright; clearing full
                    // skips the recycle-bin step below.
                    if (isDir && !Directory.EnumerateFiles(full, "*", SearchOption.AllDirectories).Any())
                    {
                        Directory.Delete(full, true);
                        isDir = false; full = "";
                    }
                }
                // Anything else still present goes to the recycle bin; a path already gone is only
                // forgotten.
                if (full.Length > 0 && (isDir || File.Exists(full)))
                    Platform.Recycle(full, isDir, _root);
                Log.Info("Auf dem Server gelöscht, hier in den Papierkorb: " + p);
                _res.Deleted++;
                // Base is dropped only on success; on failure the record stays, and the path is
                // decided again next run.
                DropBaseSubtree(p);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Log.Warn(p + ": konnte nicht in den Papierkorb (" + e.Message + ")");
            }
            SaveState(false);
        }

        /// <summary>Deletes every synced file and the emptied folders here and
        /// forgets what sync last agreed upon.</summary>
        public int WipeLocalCopies()
        {
            // Returns the number of files deleted.
            int n = 0;
            // Files first; failures are ignored, and partial downloads beside each file are
            // removed as well.
            foreach (KeyValuePair<string, Entry> kv in _state.Base.Where(x => !x.Value.IsDir).ToList())
            {
                string lp = Platform.ToLocal(_root, kv.Key);
                try
                {
                    if (File.Exists(lp))
                    { File.SetAttributes(lp, FileAttributes.Normal); File.Delete(lp); n++; }
                }
                catch (Exception) { }
                TryDelete(lp + ".fdpart");
            }
            // Folders deepest first by path length; Directory.Delete without recursion leaves any
            // folder that still holds something.
            foreach (KeyValuePair<string, Entry> kv in _state.Base.Where(x => x.Value.IsDir)
                     .OrderByDescending(x => x.Key.Length).ToList())
            {
                try { Directory.Delete(Platform.ToLocal(_root, kv.Key)); } catch (Exception) { }
            }
            // Base and journal are cleared in memory; SaveState is not called here.
            _state.Base.Clear();
            _journal.Uploads.Clear();
            _journal.Downloads.Clear();
            return n;
        }

        async Task FetchNewAsync(string p, RemoteItem r, CancellationToken ct)
        {
            // Without placeholders a new server file is downloaded in full.
            if (!_ph.Enabled) { await DownloadAsync(p, r, null, ct); return; }
            // Create only the placeholder; the bytes are not downloaded.
            string full = Platform.ToLocal(_root, p);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            _ph.CreateFile(full, r);
            var fi = new FileInfo(full);
            // An empty server file has nothing to download, so it counts as on disk.
            LocalItem l = new LocalItem { Size = fi.Length, MtimeTicks = fi.LastWriteTimeUtc.Ticks, Placeholder = true, OnDisk = r.Size == 0 };
            _local[p] = l;
            // Base takes size and hash from the server but the mtime of the placeholder just
            // created, which is what LocalChanged compares next time.
            _state.Base[p] = new Entry { NodeId = r.Id, Etag = r.Etag, Sha256 = r.Sha256, Size = r.Size, LocalMtimeTicks = l.MtimeTicks };
            _known[r.Id] = IdOf(_state.Base[p]);
            _res.Online++;
            Log.Info("Neu (nur online): " + p);
        }

        void ReplaceWithOnline(string p, LocalItem l, Entry b, RemoteItem r)
        {
            string full = Platform.ToLocal(_root, p);
            try
            {
                // A full local file is first converted into a placeholder with the old identity,
                // then updated to the server's identity and metadata, leaving it online-only; the
                // previous pin is carried over.
                if (!l.Placeholder) _ph.Convert(full, IdOf(b), false);
                _ph.Update(full, PhIdentity.Of(r), r);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            { Log.Info(p + ": gerade geöffnet – neue Fassung kommt beim nächsten Abgleich (" + e.Message + ")"); _res.Skipped++; return; }
            var fi = new FileInfo(full);
            LocalItem l2 = new LocalItem { Size = fi.Length, MtimeTicks = fi.LastWriteTimeUtc.Ticks, Placeholder = true, OnDisk = r.Size == 0, Pin = l.Pin };
            _local[p] = l2;
            _state.Base[p] = new Entry { NodeId = r.Id, Etag = r.Etag, Sha256 = r.Sha256, Size = r.Size, LocalMtimeTicks = l2.MtimeTicks };
            _known[r.Id] = IdOf(_state.Base[p]);
            _res.Online++;
            Log.Info("Neue Fassung (nur online): " + p);
        }

        void MakeLocalDir(string p, RemoteItem r)
        {
            string full = Platform.ToLocal(_root, p);
            // A server folder becomes a placeholder folder when placeholders are on, a plain
            // folder otherwise.
            if (_ph.Enabled) _ph.CreateDir(full, r); else Directory.CreateDirectory(full);
            _local[p] = new LocalItem { IsDir = true, Placeholder = _ph.Enabled };
            _state.Base[p] = new Entry { NodeId = r.Id, IsDir = true, Etag = r.Etag };
        }

        void MarkPlaceholder(string p, Entry b, LocalItem l)
        {
            if (!_ph.Enabled) return;
            string full = Platform.ToLocal(_root, p);
            try
            {
                // An existing placeholder gets its identity updated, and a plain file or folder is
                // converted. When given, l says which it is; otherwise the scanned record decides.
                if (l != null ? l.Placeholder : (_local.TryGetValue(p, out LocalItem cur) && cur.Placeholder))
                    _ph.Update(full, IdOf(b), null);
                else _ph.Convert(full, IdOf(b), b.IsDir);
                LocalItem cur2;
                if (_local.TryGetValue(p, out cur2)) cur2.Placeholder = true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            { Log.Info(p + ": Platzhalter folgt beim nächsten Abgleich (" + e.Message + ")"); }
        }

        // ---- pins -----------------------------------------------------------

        bool OnlineOnly(string p)
        {
            // A path is online-only when it equals a configured path or lies beneath one.
            foreach (string o in _cfg.OnlineOnly)
                if (Platform.PathComparer.Equals(p, o) || Platform.IsUnder(p, o)) return true;
            return false;
        }

        PinState EffectivePin(string p)
        {
            // Walks from the path itself up through its folders, and the nearest explicit Pinned
            // or Unpinned wins; for example, a pinned "a" with an unspecified "a/b" makes
            // "a/b/c.txt" pinned.
            for (string d = p; d.Length > 0; d = Platform.Parent(d))
            {
                LocalItem l;
                if (_local.TryGetValue(d, out l) && (l.Pin == PinState.Pinned || l.Pin == PinState.Unpinned))
                    return l.Pin;
            }
            // With no explicit pin: configured online-only paths first, then the keep-all setting.
            if (OnlineOnly(p)) return PinState.Unpinned;
            return _cfg.KeepAllLocal ? PinState.Pinned : PinState.Unspecified;
        }

        async Task ApplyPinsAsync(CancellationToken ct)
        {
            var resetDirs = new List<string>();
            // Folders' Unpinned marks are only collected here and reset after the loop, so every
            // file beneath still sees them through EffectivePin.
            foreach (KeyValuePair<string, LocalItem> kv in _local.OrderBy(k => k.Key, StringComparer.Ordinal).ToList())
            {
                ct.ThrowIfCancellationRequested();
                string p = kv.Key;
                LocalItem l = kv.Value;
                if (l.IsDir) { if (l.Pin == PinState.Unpinned && !OnlineOnly(p)) resetDirs.Add(p); continue; }
                Entry b;
                // Only agreed files are handled; new or skipped ones wait until a run records
                // them.
                if (!_state.Base.TryGetValue(p, out b) || b.IsDir) continue;
                PinState want = EffectivePin(p);
                string full = Platform.ToLocal(_root, p);
                if (want == PinState.Pinned && !l.OnDisk)
                {
                    try
                    {
                        Log.Info("Lade (immer auf diesem Gerät): " + p + " (" + Size(b.Size) + ")");
                        // Hydration runs on the thread pool. Being offline ends the whole run;
                        // other failures only skip this file.
                        await Task.Run(() => _ph.Hydrate(full, ct), ct);
                        l.OnDisk = true; _res.Downloaded++;
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (HydrateException e) when (e.Code == "offline") { throw new OfflineException(e.Message, e); }
                    catch (Exception e) { Log.Warn(p + ": konnte nicht geladen werden – " + e.Message); _res.Skipped++; }
                }
                else if (want == PinState.Unpinned && l.OnDisk)
                {
                    // Free space only where the bytes are unchanged locally.
                    if (l.Placeholder && !LocalChanged(p, l, b))
                    {
                        try
                        {
                            // The identity is refreshed before the bytes are dropped. Afterwards
                            // the pin returns to Unspecified unless the path is configured
                            // online-only, so the unpin acts once instead of staying set.
                            _ph.Update(full, IdOf(b), null);
                            if (_ph.Dehydrate(full)) { l.OnDisk = false; _res.Freed++; Log.Info("Speicherplatz freigegeben: " + p); }
                            if (!OnlineOnly(p)) { _ph.SetPin(full, PinState.Unspecified, false); l.Pin = PinState.Unspecified; }
                        }
                        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                        { Log.Info(p + ": gerade geöffnet – Freigeben beim nächsten Abgleich"); }
                    }
                }
                else if (l.Pin == PinState.Unpinned && !l.OnDisk && !OnlineOnly(p))
                {
                    // A file already online-only that still carries Unpinned outside the
                    // configured paths is reset the same way.
                    try { _ph.SetPin(full, PinState.Unspecified, false); l.Pin = PinState.Unspecified; }
                    catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }
                }
            }
            foreach (string p in resetDirs)
            {
                // _local[p] still exists, because the loop above only changed files.
                try { _ph.SetPin(Platform.ToLocal(_root, p), PinState.Unspecified, false); _local[p].Pin = PinState.Unspecified; }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }
            }
        }

        /// <summary>Turns placeholders whose bytes are here back into whole
        /// files and deletes the online-only ones.</summary>
        public int RemovePlaceholders()
        {
            if (!_ph.Enabled) return 0;
            int n = 0;
            // Rescans for the current placeholder state, then works deepest first so files are
            // handled before their folders.
            _local = ScanLocal();
            foreach (KeyValuePair<string, LocalItem> kv in _local.OrderByDescending(k => k.Key.Length))
            {
                string p = Platform.ToLocal(_root, kv.Key);
                try
                {
                    // Online-only files have no bytes here and are deleted; other placeholders are
                    // turned back into plain files or folders.
                    if (!kv.Value.IsDir && !kv.Value.OnDisk) { File.Delete(p); n++; }
                    else if (kv.Value.Placeholder) _ph.Revert(p);
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                { Log.Warn(kv.Key + ": " + e.Message); }
            }
            // With base and cache cleared, the next run finds no agreed state and lists the server
            // in full.
            _state.Base.Clear();
            _state.RemoteCache.Clear();
            SaveState(true);
            return n;
        }

        void CleanupJournal()
        {
            // A pending download for a path the server no longer has is dropped with its partial
            // file.
            foreach (string p in _journal.Downloads.Keys.ToList())
                if (!_remote.ContainsKey(p)) { TryDelete(Platform.ToLocal(_root, p) + ".fdpart"); _journal.Downloads.Remove(p); }
            // A pending upload for a file gone here is dropped; its server session is not aborted
            // here.
            foreach (string p in _journal.Uploads.Keys.ToList())
                if (!_local.ContainsKey(p)) _journal.Uploads.Remove(p);
            _journal.Save();
        }

        /// <summary>Set when the server reports the storage full; further
        /// uploads of this run are skipped.</summary>
        bool _quotaFull;

        DateTime _lastSave = DateTime.MinValue;

        void SaveState(bool force)
        {
            // Forced saves also refresh _known from base.
            if (force) RefreshKnown();
            // Unforced saves within five seconds of the last save are skipped.
            if (!force && (DateTime.UtcNow - _lastSave).TotalSeconds < 5) return;
            _state.Save(_statePath);
            _lastSave = DateTime.UtcNow;
        }

        static void TryDelete(string path)
        {
            // Attributes are reset first so read-only or hidden files can be deleted; failures are
            // ignored.
            try { if (File.Exists(path)) { File.SetAttributes(path, FileAttributes.Normal); File.Delete(path); } }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        public static string Size(long b)
        {
            // Binary units in the current culture's number format: 1536 gives 1.5 KB, 1048576
            // gives 1.0 MB, 15728640 gives 15 MB, and sizes beyond the last unit stay in TB.
            if (b < 1024) return b + " B";
            string[] u = { "KB", "MB", "GB", "TB" };
            double v = b; int i = -1;
            do { v /= 1024; i++; } while (v >= 1024 && i < u.Length - 1);
            return v.ToString(v < 10 ? "0.0" : "0") + " " + u[i];
        }
    }
}
