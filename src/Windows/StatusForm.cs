/*
 * Builds Eltanix's status window in code and keeps it current from three sources. Refresh is
 * called from outside with a ServiceStatus, a one-second timer polls TrayApp.LastProgress, and the
 * Log.Written event triggers a rebuild of the log list from TrayApp.Recent. Buttons and checkboxes
 * hand their actions to the TrayApp passed in, except autostart, which also saves the config.
 * Closing the form unsubscribes from the log and disposes the timer, and each update method
 * returns early once the form is disposed.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Eltanix.Windows
{
    /// <summary>
    /// Eltanix's status window: account, storage, current transfer and log.
    /// </summary>
    internal sealed class StatusForm : Form
    {
        private readonly TrayApp _app;
        private readonly Label _state, _quotaText, _transfer;
        private readonly ProgressBar _quota, _progress;
        private readonly ListBox _log;
        private readonly System.Windows.Forms.Timer _timer;

        public StatusForm(TrayApp app, Config cfg, IDeviceKey key)
        {
            _app = app;
            Text = "Eltanix";
            Font = new Font("Segoe UI", 9.75f);
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(680, 600);
            MinimumSize = new Size(520, 480);
            if (Icons.App != null) Icon = Icons.App;

            var who = new Label { Text = cfg.UserEmail, Font = new Font(Font.FontFamily, 13, FontStyle.Bold), Location = new Point(16, 12), AutoSize = true };
            var server = new Label
            {
                Text = cfg.Server + " · Gerät „" + cfg.DeviceName + "“ · Schlüssel: " + (key?.Protection ?? "–"),
                Location = new Point(16, 40), Size = new Size(590, 20), ForeColor = SystemColors.GrayText,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            var folder = new LinkLabel { Text = cfg.LocalRoot, Location = new Point(16, 62), Size = new Size(590, 20), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            // Creating the folder first lets the link open even if the sync folder was deleted;
            // CreateDirectory leaves an existing folder alone.
            folder.LinkClicked += (s, e) => { Directory.CreateDirectory(cfg.LocalRoot); Process.Start(new ProcessStartInfo(cfg.LocalRoot) { UseShellExecute = true }); };

            _state = new Label { Location = new Point(16, 92), Size = new Size(590, 40), Font = new Font(Font, FontStyle.Bold), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            _quotaText = new Label { Location = new Point(16, 136), Size = new Size(590, 20), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            _quota = new ProgressBar { Location = new Point(16, 158), Size = new Size(588, 12), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            _transfer = new Label { Location = new Point(16, 182), Size = new Size(590, 20), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            _progress = new ProgressBar { Location = new Point(16, 204), Size = new Size(588, 12), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            // Read once, so the label, the retry link and the keep-all box reflect the state when
            // the window opened, not later changes.
            var vfsProblem = app.VfsProblem;
            var vfs = new Label
            {
                Text = vfsProblem == null
                    ? app.StorageInfo
                    : "Virtuelle Dateien nicht aktiv – ohne sie fehlen Status-Spalte und „Speicherplatz freigeben“ im Explorer. Grund: " + vfsProblem,
                Location = new Point(16, 226), Size = new Size(650, 36),
                ForeColor = vfsProblem == null ? SystemColors.GrayText : Color.FromArgb(185, 28, 28),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
            };
            // Visible only while a virtual-file problem is reported.
            var retry = new LinkLabel { Text = "Erneut versuchen", Location = new Point(420, 266), AutoSize = true, Visible = vfsProblem != null };
            retry.LinkClicked += (s, e) => _app.RetryVirtualFiles();

            // Enabled only when no virtual-file problem was reported; each change goes straight to
            // TrayApp.SetKeepAll.
            var keep = new CheckBox { Text = "Alle Dateien immer auf diesem Gerät behalten", Checked = app.KeepAll, Location = new Point(16, 264), AutoSize = true, Enabled = vfsProblem == null };
            keep.CheckedChanged += (s, e) => _app.SetKeepAll(keep.Checked);

            var logt = new Label { Text = "Protokoll", Location = new Point(16, 292), AutoSize = true, ForeColor = SystemColors.GrayText };
            _log = new ListBox
            {
                Location = new Point(16, 312), Size = new Size(648, 204), IntegralHeight = false, HorizontalScrollbar = true,
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
            };

            var auto = new CheckBox { Text = "Beim Anmelden starten", Checked = Autostart.Get(), Location = new Point(16, 524), AutoSize = true, Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
            var diag = new Button { Text = "Diagnose speichern", Location = new Point(16, 552), Size = new Size(150, 32), Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
            diag.Click += (s, e) => _app.SaveDiagnostics();
            // Toggling autostart changes the system setting, copies it into the config and saves
            // the config at once.
            auto.CheckedChanged += (s, e) => { Autostart.Set(auto.Checked); cfg.Autostart = auto.Checked; cfg.Save(Program.ConfigPath); };
            var sync = new Button { Text = "Jetzt abgleichen", Location = new Point(280, 552), Size = new Size(130, 32), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            sync.Click += (s, e) => _app.SyncNow();
            var logFile = new Button { Text = "Protokolldatei", Location = new Point(416, 552), Size = new Size(120, 32), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            logFile.Click += (s, e) => { if (File.Exists(Log.FilePath)) Process.Start(new ProcessStartInfo(Log.FilePath) { UseShellExecute = true }); };
            var detach = new Button { Text = "Entkoppeln …", Location = new Point(542, 552), Size = new Size(122, 32), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            detach.Click += (s, e) =>
            {
                // Any answer but OK, including closing the box, leaves the device coupled.
                if (MessageBox.Show(this,
                        "Dieses Gerät von Eltanix trennen? Der Geräteschlüssel wird gelöscht. Geladene Dateien bleiben im Ordner; Dateien „nur online“ werden hier entfernt – auf dem Server bleiben sie natürlich.\n\nDanach kannst du neu koppeln.",
                        "Entkoppeln", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
                // The window closes before Unpair runs.
                Close();
                _app.Unpair();
            };

            Controls.AddRange(new Control[] { who, server, folder, _state, _quotaText, _quota, _transfer, _progress, vfs, keep, retry, logt, _log, auto, diag, sync, logFile, detach });

            // The list is filled once before subscribing; each later log entry triggers a full
            // rebuild through OnLog.
            FillLog();
            Log.Written += OnLog;
            // Log.Written is a static event, so without this unsubscribe it would keep a reference
            // to the closed form and keep calling OnLog.
            FormClosed += (s, e) => { Log.Written -= OnLog; _timer.Dispose(); };

            // A Windows Forms timer ticks on the UI thread, so ShowProgress can touch controls
            // directly; because it polls, the display can lag a transfer by up to a second.
            _timer = new System.Windows.Forms.Timer { Interval = 1000 };
            _timer.Tick += (s, e) => ShowProgress(TrayApp.LastProgress);
            _timer.Start();
        }

        private void OnLog(DateTime t, Level l, string m)
        {
            if (IsDisposed) return;
            // BeginInvoke runs FillLog on the form's UI thread, whatever thread raised the event,
            // without the caller waiting for it; before the window handle exists or while it is
            // torn down, BeginInvoke throws and the entry waits for the next rebuild.
            try { BeginInvoke(new Action(FillLog)); } catch (InvalidOperationException) { }
        }

        private void FillLog()
        {
            // Rebuilds the whole list from TrayApp.Recent rather than appending, so the list
            // always matches that collection; BeginUpdate and EndUpdate stop the list from
            // redrawing for each added item.
            _log.BeginUpdate();
            _log.Items.Clear();
            foreach (var line in TrayApp.Recent) _log.Items.Add(line);
            _log.EndUpdate();
        }

        public void Refresh(ServiceStatus s)
        {
            if (IsDisposed) return;
            // A LastSync equal to default counts as never synced and adds no time.
            _state.Text = s.Message + (s.LastSync == default ? "" : "   (zuletzt " + s.LastSync.ToString("HH:mm") + ")");
            // Errors show in red, offline in amber, and every other state in the normal text
            // colour.
            _state.ForeColor = s.State == ServiceState.Error ? Color.FromArgb(185, 28, 28)
                             : s.State == ServiceState.Offline ? Color.FromArgb(180, 83, 9) : SystemColors.ControlText;
            // Example: Used 3000 of Quota 12000 gives 25 percent, and use above the quota clamps
            // to 100. With no positive quota, only usage is shown and the bar empties; a negative
            // Used leaves both controls as they were.
            if (s.Quota > 0 && s.Used >= 0)
            {
                _quotaText.Text = SyncEngine.Size(s.Used) + " von " + SyncEngine.Size(s.Quota) + " belegt";
                _quota.Value = (int)Math.Max(0, Math.Min(100, s.Used * 100 / s.Quota));
            }
            else if (s.Used >= 0)
            {
                _quotaText.Text = SyncEngine.Size(s.Used) + " belegt";
                _quota.Value = 0;
            }
        }

        public void ShowProgress(Progress p)
        {
            if (IsDisposed) return;
            // A missing progress or a non-positive Total means nothing is transferring; this check
            // also prevents a division by zero below.
            if (p == null || p.Total <= 0)
            {
                _transfer.Text = "Keine laufende Übertragung";
                _progress.Value = 0;
                return;
            }
            // The resume offset is shown only when the transfer continued from a byte position
            // above zero.
            var resumed = p.ResumedAt > 0 ? " · fortgesetzt bei " + SyncEngine.Size(p.ResumedAt) : "";
            _transfer.Text = (p.Upload ? "Hochladen: " : "Herunterladen: ") + p.Path + " – " + SyncEngine.Size(p.Done) + " von " + SyncEngine.Size(p.Total) + resumed;
            // Example: Done 512 of Total 2048 gives 25; the clamp keeps the value within the bar's
            // 0 to 100 range even if Done exceeds Total.
            _progress.Value = (int)Math.Max(0, Math.Min(100, p.Done * 100 / p.Total));
        }
    }
}
