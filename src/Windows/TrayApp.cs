/*
 * The tray application: icon and menu, the sync service with its callbacks, the Explorer verbs
 * that a second start hands over through the loopback port, and the actions of the status
 * window. Service events arrive on worker threads and are moved to the UI thread through a hidden
 * control. Unpair removes the pairing and ends the message loop, so Program pairs again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Eltanix.Windows
{
    internal sealed class TrayApp : ApplicationContext
    {
        private static readonly object RecentLock = new object();
        private static readonly List<string> _recent = new List<string>();
        /// <summary>Last transfer report from the service, polled by the status window.</summary>
        public static Progress LastProgress;
        /// <summary>The newest log lines, oldest first.</summary>
        public static string[] Recent { get { lock (RecentLock) return _recent.ToArray(); } }

        private readonly Config _cfg;
        private readonly IDeviceKey _key;
        private readonly TcpListener _listener;
        private readonly Control _ui;
        private readonly NotifyIcon _icon;
        private readonly ToolStripMenuItem _pause;
        private readonly string _exe = Application.ExecutablePath;
        private SyncService _svc;
        private StatusForm _form;

        /// <summary>Set by Unpair: the device is no longer paired when the loop ends.</summary>
        public bool Unpaired { get; private set; }
        public SyncService Service => _svc;

        public TrayApp(Config cfg, IDeviceKey key, TcpListener listener)
        {
            _cfg = cfg; _key = key; _listener = listener;
            _ui = new Control();
            _ui.CreateControl();
            Log.Written += OnLog;

            var menu = new ContextMenuStrip();
            menu.Items.Add("Status …", null, (s, e) => ShowStatus());
            menu.Items.Add("Jetzt abgleichen", null, (s, e) => SyncNow());
            _pause = new ToolStripMenuItem(cfg.Paused ? "Fortsetzen" : "Pausieren", null, (s, e) => TogglePause());
            menu.Items.Add(_pause);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Beenden", null, (s, e) => ExitThread());
            _icon = new NotifyIcon { Icon = Icons.App, Text = "Eltanix", ContextMenuStrip = menu, Visible = true };
            _icon.DoubleClick += (s, e) => ShowStatus();

            StartService();
            string id = null;
            try { id = CloudFiles.SyncRootId(cfg); } catch (Exception e) { Log.Info("Sync-Ordner-Kennung: " + e.Message); }
            if (Platform.IsWindows) ShellIntegration.Register(id, cfg.LocalRoot, _exe);
            SyncRoots.RemoveStale(id);
            if (_listener != null) new Thread(Listen) { IsBackground = true, Name = "Befehle" }.Start();
        }

        private void StartService()
        {
            _svc = new SyncService(_cfg, Program.ConfigPath, Program.DataDir, _key, Program.Version, h => new CloudFiles(_cfg, h, _exe));
            _svc.OnStatus += s => Ui(() => ShowState(s));
            _svc.OnProgress += p => LastProgress = p;
            _svc.OnFatal += e => Ui(() => Fatal(e));
            _svc.Start();
        }

        private void Ui(Action a)
        {
            try { if (!_ui.IsDisposed) _ui.BeginInvoke(a); } catch (InvalidOperationException) { }
        }

        private static void OnLog(DateTime t, Level l, string m)
        {
            lock (RecentLock)
            {
                _recent.Add(t.ToString("HH:mm:ss") + (l == Level.Info ? "  " : l == Level.Warn ? "  ⚠ " : "  ✖ ") + m);
                if (_recent.Count > 500) _recent.RemoveRange(0, _recent.Count - 500);
            }
        }

        private void ShowState(ServiceStatus s)
        {
            if (s.State != ServiceState.Syncing) LastProgress = null;
            var t = "Eltanix – " + s.Message;
            _icon.Text = t.Length > 63 ? t.Substring(0, 62) + "…" : t;
            _pause.Text = _cfg.Paused ? "Fortsetzen" : "Pausieren";
            if (_form != null && !_form.IsDisposed) _form.Refresh(s);
        }

        private void Fatal(FatalSyncException e)
        {
            // The service skips further passes while its status stays Error; the user decides.
            _icon.ShowBalloonTip(10000, "Eltanix – Abgleich gestoppt", e.Message, ToolTipIcon.Error);
            ShowStatus();
        }

        public void ShowStatus()
        {
            if (_form == null || _form.IsDisposed) _form = new StatusForm(this, _cfg, _key);
            _form.Show();
            _form.Refresh(_svc.Status);
            _form.Activate();
        }

        private void TogglePause()
        {
            if (_cfg.Paused) _svc.Resume(); else _svc.Pause();
            _pause.Text = _cfg.Paused ? "Fortsetzen" : "Pausieren";
        }

        private void Listen()
        {
            while (true)
            {
                string line;
                try
                {
                    using (var c = _listener.AcceptTcpClient())
                    using (var r = new StreamReader(c.GetStream(), Encoding.UTF8))
                        line = r.ReadLine();
                }
                catch (Exception) { return; }
                if (line != null) Ui(() => Apply(line));
            }
        }

        /// <summary>Applies a handed-over command: "show", or an Explorer verb and its path
        /// separated by a tab.</summary>
        public void Apply(string line)
        {
            var parts = line.Split('\t');
            if (parts.Length < 2 || !ShellIntegration.Commands.Contains(parts[0])) { ShowStatus(); return; }
            if (parts[0] != "--web") { _svc.ShellCommand(parts[0].Substring(2), parts[1]); return; }
            string root = Path.GetFullPath(_cfg.LocalRoot).TrimEnd(Path.DirectorySeparatorChar);
            string full = Path.GetFullPath(parts[1]).TrimEnd(Path.DirectorySeparatorChar);
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return;
            string rel = full.Substring(root.Length).Replace(Path.DirectorySeparatorChar, '/');
            Open(_cfg.Server.TrimEnd('/') + "/files?path=" + Uri.EscapeDataString(rel.Length == 0 ? "/" : rel));
        }

        private static void Open(string target)
        {
            try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
            catch (Exception e) { Log.Warn("Öffnen von " + target + ": " + e.Message); }
        }

        // ---- members the status window calls ----

        public string VfsProblem => _svc.VfsError?.Message;

        public string StorageInfo => _svc.Engine.Placeholders.Enabled
            ? "Virtuelle Dateien aktiv (" + _svc.Engine.Placeholders.Description + "): Dateien werden beim Öffnen geladen."
            : "Alle Dateien werden vollständig auf diesem Gerät gehalten.";

        public bool KeepAll => _cfg.KeepAllLocal;
        public void SetKeepAll(bool on) { _svc.SetKeepAll(on); }
        public void SyncNow() { _svc.SyncNow(); }

        public void RetryVirtualFiles()
        {
            _cfg.VirtualFiles = true; _cfg.Save(Program.ConfigPath);
            _svc.Dispose();
            StartService();
            if (_form != null && !_form.IsDisposed) { _form.Close(); ShowStatus(); }
        }

        /// <summary>Writes a diagnostics file into the data folder and returns its path.</summary>
        public string SaveDiagnostics()
        {
            var s = _svc.Status;
            var sb = new StringBuilder();
            sb.AppendLine("Eltanix " + Program.Version + " – Diagnose vom " + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"));
            sb.AppendLine("System: " + Environment.OSVersion + (Environment.Is64BitProcess ? " (64 Bit)" : ""));
            sb.AppendLine("Server: " + _cfg.Server + "   Konto: " + _cfg.UserEmail + "   Gerät: " + _cfg.DeviceName);
            sb.AppendLine("Schlüssel: " + _cfg.KeyId + ", " + _key.Protection + ", Fingerabdruck " + Crypto.Fingerprint(_key.Spki));
            sb.AppendLine("TLS-Pin: " + _cfg.Pin);
            sb.AppendLine("Ordner: " + _cfg.LocalRoot + "   Wurzel: " + _cfg.RootId);
            sb.AppendLine("Status: " + s.State + " – " + s.Message + (s.ErrorCode.Length > 0 ? " [" + s.ErrorCode + "]" : ""));
            sb.AppendLine("Offene Übertragungen: " + s.Pending + "   Speicher: " + s.Used + " / " + s.Quota);
            sb.AppendLine("Virtuelle Dateien: " + (VfsProblem ?? StorageInfo));
            sb.AppendLine("Pausiert: " + _cfg.Paused + "   Alles lokal: " + _cfg.KeepAllLocal + "   Nur online: " + string.Join("; ", _cfg.OnlineOnly));
            sb.AppendLine();
            sb.AppendLine("Protokoll:");
            foreach (var l in Recent) sb.AppendLine(l);
            var path = Path.Combine(Program.DataDir, "diagnose-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt");
            File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
            Log.Info("Diagnose gespeichert: " + path);
            return path;
        }

        /// <summary>Unpairs: stops sync, removes placeholders, deletes the key and the pairing,
        /// then ends the loop so the next start pairs again.</summary>
        public void Unpair()
        {
            int n = _svc.StopAndRemovePlaceholders();
            _svc.Dispose();
            string id = null;
            try { id = CloudFiles.SyncRootId(_cfg); } catch (Exception) { }
            if (id != null) SyncRoots.Unregister(id);
            if (Platform.IsWindows) ShellIntegration.Unregister(id);
            _key.Delete();
            _cfg.KeyId = null; _cfg.Pin = ""; _cfg.RootId = 0; _cfg.UserEmail = "";
            _cfg.Save(Program.ConfigPath);
            foreach (var f in new[] { "state.json", "journal.json" })
                try { File.Delete(Path.Combine(Program.DataDir, f)); } catch (IOException) { }
            Log.Info("Gerät entkoppelt (" + n + " Platzhalter entfernt).");
            Unpaired = true;
            ExitThread();
        }

        protected override void ExitThreadCore()
        {
            Log.Written -= OnLog;
            if (!Unpaired) _svc.Dispose();
            _icon.Visible = false;
            _icon.Dispose();
            if (_form != null && !_form.IsDisposed) _form.Close();
            _ui.Dispose();
            base.ExitThreadCore();
        }
    }

    /// <summary>Icons of the program. App is a plain placeholder square until real artwork exists.</summary>
    internal static class Icons
    {
        public static readonly Icon App = Make();

        private static Icon Make()
        {
            // A 16×16, 32-bit ICO in memory: header, one directory entry, bitmap header, pixels
            // (bottom-up BGRA) and an empty AND mask.
            const int n = 16, pixels = n * n * 4, mask = n * 4, bmp = 40 + pixels + mask;
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write((short)0); w.Write((short)1); w.Write((short)1);
            w.Write((byte)n); w.Write((byte)n); w.Write((byte)0); w.Write((byte)0);
            w.Write((short)1); w.Write((short)32); w.Write(bmp); w.Write(6 + 16);
            w.Write(40); w.Write(n); w.Write(n * 2); w.Write((short)1); w.Write((short)32);
            w.Write(0); w.Write(pixels + mask); w.Write(0); w.Write(0); w.Write(0); w.Write(0);
            for (int i = 0; i < n * n; i++) { w.Write((byte)0xC0); w.Write((byte)0x6A); w.Write((byte)0x1E); w.Write((byte)0xFF); }
            w.Write(new byte[mask]);
            ms.Position = 0;
            return new Icon(ms);
        }
    }

    /// <summary>Start at logon through the per-user Run key.</summary>
    internal static class Autostart
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        public static bool Get()
        {
            using (var k = Registry.CurrentUser.OpenSubKey(RunKey)) return k?.GetValue("Eltanix") != null;
        }

        public static void Set(bool on)
        {
            using (var k = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                if (on) k.SetValue("Eltanix", "\"" + Application.ExecutablePath + "\"");
                else k.DeleteValue("Eltanix", false);
            }
        }
    }
}
