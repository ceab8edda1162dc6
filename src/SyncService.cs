/*
 * Keeps a local folder in step with the server by running a single background loop that sleeps on
 * a semaphore and runs one engine pass each time it wakes. Folder watcher events, network changes,
 * shell commands and SyncNow all set a dirty flag and release that semaphore. Local events are
 * first debounced for three seconds. Each pass ends in a status of Synced, Offline with growing
 * retry waits, Paused, or Error. A fatal error, including a remote wipe, stops further passes
 * until the status leaves Error, and every status change is reported to subscribers through
 * OnStatus.
 */
using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;

namespace Eltanix
{
    public sealed class ServiceStatus
    {
        public ServiceState State;
        /// <summary>
        /// DateTime.MinValue means no pass has finished yet; later values are local time.
        /// </summary>
        public DateTime LastSync = DateTime.MinValue;
        public int Pending;
        public string Message = "";
        /// <summary>
        /// Both stay -1 until the first successful pass copies them from the engine result.
        /// </summary>
        public long Quota = -1, Used = -1;
        /// <summary>
        /// An empty string means no blocking error; any other value makes the loop skip passes.
        /// </summary>
        public string ErrorCode = "";
    }

    public sealed class SyncService : IDisposable
    {
        private readonly Config _cfg;
        private readonly string _cfgPath, _dataDir;
        private readonly IDeviceKey _key;
        private readonly EltanixApi _api;
        private readonly SyncEngine _engine;
        private readonly Hydrator _hydrator;
        /// <summary>
        /// Starts at zero, so the loop sleeps until something calls Wake or the idle time runs out.
        /// </summary>
        private readonly SemaphoreSlim _wake = new SemaphoreSlim(0);
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private CancellationTokenSource _run; // laufender Abgleich
        private FileSystemWatcher _watcher;
        private Task _loop;
        /// <summary>
        /// Starts true so the first pass treats the local folder as changed.
        /// </summary>
        private volatile bool _localDirty = true;
        private int _backoff;
        /// <summary>
        /// The loop holds each pass back until this time has passed; MinValue means no wait.
        /// </summary>
        private DateTime _debounceUntil;
        private readonly ServiceStatus _status = new ServiceStatus();

        public TimeSpan PollInterval { get; set; } = TimeSpan.FromSeconds(60);
        public event Action<ServiceStatus> OnStatus;
        public event Action<Progress> OnProgress;
        public event Action<FatalSyncException> OnFatal;

        public EltanixApi Api => _api;
        public SyncEngine Engine => _engine;
        public Hydrator Hydrator => _hydrator;
        public ServiceStatus Status => _status;
        public Exception VfsError { get; private set; }

        public SyncService(Config cfg, string cfgPath, string dataDir, IDeviceKey key, string appVersion,
                           Func<Hydrator, IPlaceholders> placeholders = null)
        {
            _cfg = cfg; _cfgPath = cfgPath; _dataDir = dataDir; _key = key;
            _api = new EltanixApi(cfg.Server, key, cfg.KeyId, cfg.Pin, cfg.InsecureForTests) { AppVersion = appVersion };
            _engine = new SyncEngine(cfg, _api, dataDir);
            _hydrator = new Hydrator(() => _api, _engine.Known);
            _hydrator.OnProgress += p => OnProgress?.Invoke(p);
            _hydrator.OnOutdated += () => SyncNow();
            // The placeholder factory is used only when one is supplied and virtual files are
            // turned on; if it throws, the error is kept in VfsError and the engine falls back to
            // NoPlaceholders, so files are loaded in full.
            if (placeholders != null && cfg.VirtualFiles)
                try { _engine.Placeholders = placeholders(_hydrator); }
                catch (Exception e)
                {
                    VfsError = e;
                    Log.Error("Virtuelle Dateien nicht verfügbar (" + e.GetType().Name + " 0x" + e.HResult.ToString("X8") + ": " + e.Message + ") – alle Dateien werden vollständig geladen.");
                    Log.Info("Einzelheiten: " + e);
                    _engine.Placeholders = new NoPlaceholders("virtuelle Dateien hier nicht möglich: " + e.Message);
                }
            if (_engine.Placeholders.Enabled) Log.Info("Virtuelle Dateien aktiv: " + _engine.Placeholders.Description);
            _engine.OnProgress += p => OnProgress?.Invoke(p);
            // Engine messages replace the status text only during a pass, so they never overwrite
            // a Paused, Offline or Error status.
            _engine.OnStatus += s => { if (_status.State == ServiceState.Syncing) Set(ServiceState.Syncing, s); };
            _status.Pending = _engine.PendingTransfers;
        }

        public void Start()
        {
            // The folder is created first because FileSystemWatcher throws on a folder that does
            // not exist.
            Directory.CreateDirectory(_cfg.LocalRoot);
            try
            {
                _watcher = new FileSystemWatcher(_cfg.LocalRoot)
                {
                    IncludeSubdirectories = true,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Attributes | NotifyFilters.Size | NotifyFilters.LastWrite,
                    InternalBufferSize = 64 * 1024
                };
                // Changed, Created and Deleted events skip names that Platform.Ignored matches;
                // Renamed and Error events are not filtered.
                FileSystemEventHandler h = (s, e) => { if (!Platform.Ignored(Path.GetFileName(e.FullPath))) LocalChange(); };
                _watcher.Changed += h; _watcher.Created += h; _watcher.Deleted += h;
                _watcher.Renamed += (s, e) => LocalChange();
                // A buffer overflow reaches this handler, and the dirty flag then forces a full
                // check instead of relying on the lost events.
                _watcher.Error += (s, e) => LocalChange(); // Ereignisse verpasst → einmal prüfen
                _watcher.EnableRaisingEvents = true;
            }
            catch (Exception e) { Log.Warn("Ordnerüberwachung nicht verfügbar: " + e.Message + " – prüfe regelmäßig."); }
            NetworkChange.NetworkAvailabilityChanged += NetChanged;
            NetworkChange.NetworkAddressChanged += NetAddr;
            _loop = Task.Run(LoopAsync);
            // Releases the semaphore so the loop starts its first pass right away.
            SyncNow();
        }

        /// <summary>
        /// Only a network that becomes available resets the backoff; a network going down is left
        /// to the failing pass.
        /// </summary>
        private void NetChanged(object s, NetworkAvailabilityEventArgs e) { if (e.IsAvailable) { _backoff = 0; SyncNow(); } }
        private void NetAddr(object s, EventArgs e) { _backoff = 0; SyncNow(); }

        /// <summary>
        /// Every event pushes the deadline another 3 s forward, so a burst of saves ends in one
        /// pass 3 s after the last event.
        /// </summary>
        private void LocalChange() { _localDirty = true; _debounceUntil = DateTime.UtcNow.AddSeconds(3); Wake(); }
        /// <summary>
        /// Clearing the deadline makes a requested pass start without the debounce wait.
        /// </summary>
        public void SyncNow() { _debounceUntil = DateTime.MinValue; _localDirty = true; Wake(); }
        /// <summary>
        /// Releases only when the count is zero, so many calls before the loop wakes lead to a
        /// single pass.
        /// </summary>
        private void Wake() { if (_wake.CurrentCount == 0) _wake.Release(); }

        public void Pause()
        {
            // The paused flag is saved to the config so it lasts across restarts; cancelling _run
            // stops the current pass.
            _cfg.Paused = true; _cfg.Save(_cfgPath);
            try { _run?.Cancel(); } catch (ObjectDisposedException) { }
            Set(ServiceState.Paused, "Pausiert – angefangene Übertragungen gehen später an derselben Stelle weiter");
        }
        public void Resume()
        {
            _cfg.Paused = false; _cfg.Save(_cfgPath);
            _backoff = 0; SyncNow();
        }

        private async Task LoopAsync()
        {
            var ct = _stop.Token;
            while (!ct.IsCancellationRequested)
            {
                // While offline the wait grows with _backoff, as GoOffline announces it: the first
                // failure gives 5 s, then 10, 20 and 40 s, and from the fifth on 5<<4 = 80 is
                // capped to 60 s.
                var idle = _status.State == ServiceState.Offline
                    ? TimeSpan.FromSeconds(Math.Min(60, 5 << Math.Min(Math.Max(_backoff - 1, 0), 4)))
                    : PollInterval;
                try { await _wake.WaitAsync(idle, ct); } catch (OperationCanceledException) { break; }
                // Polls in 500 ms steps because LocalChange can move the deadline again during the
                // wait.
                while (DateTime.UtcNow < _debounceUntil && !ct.IsCancellationRequested)
                    try { await Task.Delay(500, ct); } catch (OperationCanceledException) { break; }
                if (ct.IsCancellationRequested) break;
                if (_cfg.Paused) { Set(ServiceState.Paused, "Pausiert"); continue; }
                // The skip lasts until some Set call with a non-Error state clears ErrorCode, for
                // example Pause.
                if (_status.State == ServiceState.Error && _status.ErrorCode != "") continue; // muss behoben werden
                await RunAsync(ct);
            }
        }

        private async Task RunAsync(CancellationToken stop)
        {
            // The linked source lets Pause cancel just this pass, while stopping the service
            // cancels it through the parent token.
            _run = CancellationTokenSource.CreateLinkedTokenSource(stop);
            // A Pause that came after the loop's check found no _run to cancel.
            if (_cfg.Paused) _run.Cancel();
            // Cleared before the pass, so any local event during the pass sets it again.
            _localDirty = false;
            Set(ServiceState.Syncing, _engine.PendingTransfers > 0 ? "Setze angefangene Übertragungen fort …" : "Gleiche ab …");
            try
            {
                var r = await _engine.RunOnceAsync(_run.Token);
                _backoff = 0;
                _status.LastSync = DateTime.Now;
                _status.Quota = r.Quota; _status.Used = r.Used;
                // A local event during the pass has already woken the loop; when none came but
                // this pass changed something, one more pass is queued to pick up its effects.
                if (r.Changed && !_localDirty) Wake(); // Änderungen, die während des Laufs passierten
                Set(ServiceState.Synced, r.Changed || r.Skipped > 0 ? "Abgeglichen: " + r : "Alles aktuell");
            }
            catch (OperationCanceledException) when (_cfg.Paused) { Set(ServiceState.Paused, "Pausiert"); }
            catch (OperationCanceledException) { }
            catch (OfflineException e) { GoOffline(e.Message); }
            catch (ApiException e) when (e.Retryable) { GoOffline(e.Status == 429 ? "Server bremst kurz" : "Server gerade nicht erreichbar (" + e.Status + ")"); }
            catch (FatalSyncException e) when (e.Code == "wipe") { await WipeAsync(); }
            catch (FatalSyncException e) { _status.ErrorCode = e.Code; Log.Error(e.Message); Set(ServiceState.Error, e.Message); OnFatal?.Invoke(e); }
            catch (Exception e) { Log.Error("Abgleich abgebrochen: " + e.Message); GoOffline("Fehler: " + e.Message); }
            finally { _status.Pending = _engine.PendingTransfers; _run.Dispose(); _run = null; }
        }

        private void GoOffline(string why)
        {
            _backoff++;
            // Gives the wait shown in the message: the first failure shows 5 s, then 10, 20 and 40
            // s, and 60 s from the fifth failure on.
            var delay = Math.Min(60, 5 << Math.Min(_backoff - 1, 4));
            // The warning is logged only on the change into Offline, not on each retry.
            if (_status.State != ServiceState.Offline) Log.Warn(why + " – angefangene Übertragungen werden fortgesetzt, sobald die Verbindung wieder steht.");
            Set(ServiceState.Offline, why + " – neuer Versuch in " + delay + " s");
        }

        private async Task WipeAsync()
        {
            Log.Error("Fernlöschung angefordert: abgeglichene Kopien und Geräteschlüssel werden gelöscht.");
            int n = _engine.WipeLocalCopies();
            // Reporting the wipe to the server is best effort; a failure does not stop the local
            // deletion.
            try { await _api.CallAsync("POST", "/api/sync/v1/wiped", Json.D(), CancellationToken.None); } catch (Exception) { }
            _key.Delete();
            foreach (var f in new[] { "state.json", "journal.json" })
                try { File.Delete(Path.Combine(_dataDir, f)); } catch (Exception) { }
            try { File.Delete(_cfgPath); } catch (Exception) { }
            // This code keeps the loop skipping passes because the status stays Error.
            _status.ErrorCode = "wipe";
            Set(ServiceState.Error, "Fernlöschung ausgeführt: " + n + " Dateien und der Geräteschlüssel wurden entfernt.");
            OnFatal?.Invoke(new FatalSyncException("wipe", _status.Message));
        }

        private void Set(ServiceState s, string msg)
        {
            _status.State = s; _status.Message = msg; _status.Pending = _engine.PendingTransfers;
            if (s != ServiceState.Error) _status.ErrorCode = "";
            // Exceptions from subscribers are swallowed so a broken handler cannot stop the loop.
            try { OnStatus?.Invoke(_status); } catch (Exception) { }
        }

        public void SetKeepAll(bool on)
        {
            _cfg.KeepAllLocal = on; _cfg.Save(_cfgPath);
            if (_engine.Placeholders.Enabled)
                try { _engine.Placeholders.SetPin(_cfg.LocalRoot, on ? PinState.Pinned : PinState.Unspecified, true); }
                catch (Exception e) { Log.Warn("Anheften des Ordners: " + e.Message); }
            SyncNow();
        }

        // Aufrufe aus dem Explorer-Menü (getrennter Prozess)
        public void ShellCommand(string cmd, string fullPath)
        {
            string root = Path.GetFullPath(_cfg.LocalRoot).TrimEnd(Path.DirectorySeparatorChar);
            string full = Path.GetFullPath(fullPath).TrimEnd(Path.DirectorySeparatorChar);
            // Paths outside the synced root are ignored without any action; the case-insensitive
            // check also accepts the root itself.
            if (!full.Equals(root, StringComparison.OrdinalIgnoreCase)
                && !full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return;
            // For root C:\Sync and path C:\Sync\A\b.txt this gives "A/b.txt", and for the root
            // itself it gives "".
            string rel = full.Length == root.Length ? "" : full.Substring(root.Length + 1).Replace(Path.DirectorySeparatorChar, '/');
            rel = Platform.Nfc(rel);
            // Drops entries equal to rel or matched by Platform.IsUnder; for the root, every entry
            // is dropped.
            _cfg.OnlineOnly.RemoveAll(o => rel.Length == 0 || Platform.PathComparer.Equals(o, rel) || Platform.IsUnder(o, rel));
            // Only "online" adds a new entry, so "keep" and any other command leave the path
            // without one.
            if (cmd == "online") _cfg.OnlineOnly.Add(rel);
            // Only "keep" on the root turns on KeepAllLocal; any other command on the root turns
            // it off.
            if (rel.Length == 0) _cfg.KeepAllLocal = cmd == "keep";
            _cfg.Save(_cfgPath);
            if (_engine.Placeholders.Enabled)
            {
                bool dir = Directory.Exists(full);
                // "keep" pins the item locally; any other command, including freeing space, pins
                // it as online-only.
                try { _engine.Placeholders.SetPin(full, cmd == "keep" ? PinState.Pinned : PinState.Unpinned, dir); }
                catch (Exception e) { Log.Warn(rel + ": " + e.Message); }
            }
            Log.Info((cmd == "online" ? "Nur online verfügbar: " : cmd == "keep" ? "Immer lokal verfügbar: " : "Speicherplatz freigeben: ") + (rel.Length == 0 ? "ganzer Ordner" : rel));
            SyncNow();
        }

        public int StopAndRemovePlaceholders()
        {
            // The loop is stopped first so no pass runs while placeholders are removed; the wait
            // is limited to 10 s.
            _stop.Cancel();
            try { _run?.Cancel(); } catch (ObjectDisposedException) { }
            try { _loop?.Wait(TimeSpan.FromSeconds(10)); } catch (Exception) { }
            // Returns the engine's count, or 0 if removal fails.
            try { return _engine.RemovePlaceholders(); }
            catch (Exception e) { Log.Warn("Platzhalter entfernen: " + e.Message); return 0; }
        }

        public void Dispose()
        {
            // NetworkChange events are static, so without these removals they would keep this
            // object referenced and keep calling it.
            NetworkChange.NetworkAvailabilityChanged -= NetChanged;
            NetworkChange.NetworkAddressChanged -= NetAddr;
            // The loop is stopped and given up to 10 s to finish before the watcher, placeholders
            // and API client are released.
            _stop.Cancel();
            try { _run?.Cancel(); } catch (ObjectDisposedException) { }
            try { _loop?.Wait(TimeSpan.FromSeconds(10)); } catch (Exception) { }
            _watcher?.Dispose();
            try { _engine.Placeholders.Dispose(); } catch (Exception) { }
            _api.Dispose();
        }
    }
}
