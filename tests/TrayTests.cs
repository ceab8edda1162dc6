/*
 * Starts the tray application on its own STA thread with a real message loop and loopback
 * listener, then drives it as the shell and the user would: handing over Explorer verbs through
 * the port file, opening the status window, saving diagnostics, unpairing and handling a server
 * wipe. The Tray helper shares Program.DataDir, Program.ConfigPath and Program.PortFile with every
 * test, so it clears old state first and removes the port file on dispose. Calls into TrayApp go
 * through On, which marshals them onto the UI thread, and waits go through Until, which polls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Eltanix.Windows;
using Xunit;

namespace Eltanix.Tests {
    /// <summary>Runs a TrayApp with its message loop on a thread of its own, as Program.Main does.</summary>
    sealed class Tray : IDisposable {
        public TrayApp App;
        public readonly TcpListener Listener = new TcpListener(IPAddress.Loopback, 0);
        private Control _ctl;
        private readonly Thread _t;

        public Tray(Device d) {
            // Clears sync state left by earlier tests in the shared data folder, then writes this
            // device's config where the app reads it.
            foreach (var f in new[] { "state.json", "journal.json" }) File.Delete(Path.Combine(Program.DataDir, f));
            d.Cfg.Save(Program.ConfigPath);
            // Port 0 lets the system pick a free port; the port file tells Program.HandOff where
            // the running instance listens.
            Listener.Start();
            File.WriteAllText(Program.PortFile, ((IPEndPoint)Listener.LocalEndpoint).Port.ToString());
            var ready = new ManualResetEventSlim();
            _t = new Thread(() => {
                // A control created on the UI thread gives On a handle for marshalling calls onto
                // this thread.
                _ctl = new Control(); _ctl.CreateControl();
                App = new TrayApp(d.Cfg, d.Key, Listener);
                // This is signalled before Application.Run, so the constructor returns once App
                // exists, and later Invoke calls wait until the loop processes them.
                ready.Set();
                Application.Run(App);
            }) { IsBackground = true };
            // The Windows Forms UI thread needs a single-threaded apartment.
            _t.SetApartmentState(ApartmentState.STA);
            _t.Start();
            ready.Wait();
        }

        public T On<T>(Func<TrayApp, T> f) => (T)_ctl.Invoke(new Func<T>(() => f(App)));

        public static void Until(Func<bool> c, string what) {
            // Polls every 100 ms for up to 30 seconds and throws TimeoutException with the given
            // text if the condition never holds.
            for (var end = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < end; Thread.Sleep(100)) if (c()) return;
            throw new TimeoutException(what);
        }

        /// <summary>
        /// LastSync must also be set, so a Synced state before any finished sync does not count.
        /// </summary>
        public void Synced() => Until(() => App.Service.Status.State == ServiceState.Synced && App.Service.Status.LastSync != DateTime.MinValue, "kein Abgleich");

        public void Dispose() {
            // ExitThread runs on the UI thread to end Application.Run; errors are ignored so the
            // listener and port file are still cleaned up.
            if (_t.IsAlive) try { On(a => { a.ExitThread(); return 0; }); } catch (Exception) { }
            _t.Join(10000);
            Listener.Stop();
            // Removing the port file is what makes a later HandOff find no running instance.
            File.Delete(Program.PortFile);
        }
    }

    public class TrayTests {
        /// <summary>
        /// Collects the Text of a control and of all its descendants, depth first.
        /// </summary>
        static IEnumerable<string> Texts(Control c) => new[] { c.Text }.Concat(c.Controls.Cast<Control>().SelectMany(Texts));

        [Fact]
        public void ExplorerVerbIsHandedToTheRunningInstance() {
            using (var srv = new TestServer()) {
                var d = new Device(srv);
                File.WriteAllText(d.P("a.txt"), "x");
                using (var t = new Tray(d)) {
                    t.Synced();
                    // The verb and path are sent tab-separated, and --online adds the relative
                    // path to OnlineOnly in the saved config.
                    Assert.True(Program.HandOff("--online\t" + d.P("a.txt")));
                    Tray.Until(() => Config.Load(Program.ConfigPath).OnlineOnly.Contains("a.txt"), "Befehl nicht angekommen");
                    Assert.True(Program.HandOff("--keep\t" + d.Root));
                    Tray.Until(() => Config.Load(Program.ConfigPath).KeepAllLocal, "Befehl nicht angekommen");
                    // Keeping the whole root local clears the per-file online-only list.
                    Assert.Empty(Config.Load(Program.ConfigPath).OnlineOnly);
                }
                // With the tray gone and its port file deleted, the hand-off fails.
                Assert.False(Program.HandOff("show"));
            }
        }

        [Fact]
        public void StatusWindowShowsAccountStorageAndSavesDiagnostics() {
            using (var srv = new TestServer("--email anna@example.org")) {
                var d = new Device(srv);
                File.WriteAllText(d.P("a.txt"), "12345");
                using (var t = new Tray(d)) {
                    t.Synced();
                    // Showing the status window and collecting its texts both run on the UI
                    // thread, where the form is created.
                    var texts = t.On(a => { a.ShowStatus(); return Texts(Application.OpenForms.OfType<StatusForm>().Single()).ToList(); });
                    Assert.Contains("anna@example.org", texts);
                    Assert.Contains(texts, x => x.EndsWith(" belegt"));
                    // SaveDiagnostics returns the path of the written file, which must name the
                    // key id and list the upload.
                    var diag = File.ReadAllText(t.On(a => a.SaveDiagnostics()));
                    Assert.Contains("Schlüssel: " + d.Cfg.KeyId, diag);
                    Assert.Contains("Hochgeladen: a.txt", diag);
                }
            }
        }

        [Fact]
        public void UnpairDeletesKeyAndPairing() {
            using (var srv = new TestServer()) {
                var d = new Device(srv);
                using (var t = new Tray(d)) {
                    t.Synced();
                    // Unpair is started on the UI thread and may finish later, so the test waits
                    // on the Unpaired flag.
                    t.On(a => { a.Unpair(); return 0; });
                    Tray.Until(() => t.App.Unpaired, "nicht entkoppelt");
                }
                // The key file in the device's own folder, the pairing fields in the shared config
                // and the shared sync state are all gone.
                Assert.False(File.Exists(Path.Combine(d.DataDir, "device.key")));
                var cfg = Config.Load(Program.ConfigPath);
                Assert.Null(cfg.KeyId);
                Assert.Equal("", cfg.Pin);
                Assert.False(File.Exists(Path.Combine(Program.DataDir, "state.json")));
            }
        }

        [Fact]
        public void ServerWipeRemovesCopiesAndKeyAndOpensTheStatusWindow() {
            using (var srv = new TestServer()) {
                var d = new Device(srv);
                File.WriteAllText(d.P("a.txt"), "geheim");
                using (var t = new Tray(d)) {
                    t.Synced();
                    // The operator marks this device for a wipe, and the sync that SyncNow starts
                    // picks it up.
                    Assert.StartsWith("OK", srv.Command("wipe " + d.Cfg.KeyId));
                    t.On(a => { a.SyncNow(); return 0; });
                    Tray.Until(() => t.App.Service.Status.ErrorCode == "wipe", "keine Fernlöschung");
                    // The wipe removes the local copy and the device key, and then the status
                    // window opens.
                    Assert.False(File.Exists(d.P("a.txt")));
                    Assert.False(File.Exists(Path.Combine(d.DataDir, "device.key")));
                    Tray.Until(() => t.On(a => Application.OpenForms.OfType<StatusForm>().Any()), "kein Statusfenster");
                }
            }
        }

        [Fact]
        public void AutostartUsesTheRunKey() {
            // Writes and reads the real autostart setting, then turns it off again.
            Autostart.Set(true);
            Assert.True(Autostart.Get());
            Autostart.Set(false);
            Assert.False(Autostart.Get());
        }
    }
}
