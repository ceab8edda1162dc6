/*
 * Starts the tray client. Only one instance runs per data folder: it listens on a loopback port
 * whose number it writes into the data folder, and a second start (for example an Explorer verb
 * such as --keep "<path>") hands its command to that port and ends. Without a pairing, a small
 * dialog asks for the server address and a pairing code, shows the fingerprint of this device's
 * key and pairs through one signed call; the answer is stored in the config.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Eltanix.Windows;

namespace Eltanix {
    public static class Program {
        public static readonly string DataDir = Environment.GetEnvironmentVariable("ELTANIX_DATA") is string d && d.Length > 0
            ? d : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Eltanix");
        public static string ConfigPath => Path.Combine(DataDir, "config.json");
        internal static string PortFile => Path.Combine(DataDir, "instance.port");
        public static string Version => typeof(Program).Assembly.GetName().Version.ToString(3);

        [STAThread]
        public static int Main(string[] args) {
            Directory.CreateDirectory(DataDir);
            Log.FilePath = Path.Combine(DataDir, "eltanix.log");
            // A verb from the Explorer menu arrives as "--keep <path>"; anything else only starts.
            string cmd = args.Length >= 2 && ShellIntegration.Commands.Contains(args[0]) ? args[0] + "\t" + args[1] : "show";
            if (HandOff(cmd)) return 0;
            var listener = new TcpListener(IPAddress.Loopback, 0);

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try {
                while (true) {
                    listener.Start();
                    File.WriteAllText(PortFile, ((IPEndPoint)listener.LocalEndpoint).Port.ToString());
                    var cfg = Config.Load(ConfigPath);
                    IDeviceKey key = string.IsNullOrEmpty(cfg.KeyId) ? null : OpenKey(false);
                    if (key == null) {
                        using (var f = new PairForm(cfg)) if (f.ShowDialog() != DialogResult.OK) return 1;
                        key = OpenKey(false);
                    }
                    var app = new TrayApp(cfg, key, listener);
                    if (cmd != "show") app.Apply(cmd);
                    cmd = "show";
                    Application.Run(app);
                    if (!app.Unpaired) return 0;
                    // The old app's command thread still waits on the listener; stopping it ends
                    // that thread, and the next round starts the listener again.
                    listener.Stop();
                }
            } finally {
                listener.Stop();
                try { File.Delete(PortFile); } catch (IOException) { }
            }
        }

        /// <summary>Hands a command line to the instance already running; false when none answers.</summary>
        internal static bool HandOff(string line) {
            int port;
            try { if (!int.TryParse(File.ReadAllText(PortFile).Trim(), out port)) return false; } catch (IOException) { return false; }
            try {
                using (var c = new TcpClient()) {
                    c.Connect(IPAddress.Loopback, port);
                    var b = Encoding.UTF8.GetBytes(line + "\n");
                    c.GetStream().Write(b, 0, b.Length);
                    return true;
                }
            } catch (SocketException) { return false; }
        }

        /// <summary>The device key: CNG (TPM or software store) on Windows, a key file elsewhere.</summary>
        internal static IDeviceKey OpenKey(bool create) {
            if (Platform.IsWindows) return CngDeviceKey.OpenOrCreate("Eltanix Geraeteschluessel", create);
            return SoftwareDeviceKey.OpenOrCreate(Path.Combine(DataDir, "device.key"), create);
        }

        /// <summary>Pairs this device: one call signed with the new key under the pairing code,
        /// whose answer names the device's key id, root, account and device; stored with the
        /// certificate pin seen on this first contact.</summary>
        public static async Task PairAsync(Config cfg, IDeviceKey key, string server, string code, CancellationToken ct) {
            using (var api = new EltanixApi(server, key, null, "", cfg.InsecureForTests)) {
                var r = await api.CallAsync("POST", "/api/sync/v1/pair",
                    Json.D("code", code, "public_key", Crypto.B64u(key.Spki), "device_name", cfg.DeviceName), ct, code);
                cfg.Server = api.BaseUrl;
                cfg.KeyId = Json.S(r, "key_id");
                cfg.RootId = Json.L(r, "root_id");
                cfg.UserEmail = Json.S(r, "email");
                cfg.DeviceName = Json.S(r, "device_name", cfg.DeviceName);
                cfg.Pin = api.SeenPin;
                cfg.Save(ConfigPath);
                Log.Info("Gekoppelt mit " + cfg.Server + " als „" + cfg.DeviceName + "“ (" + cfg.UserEmail + ")");
            }
        }

        private sealed class PairForm : Form {
            public PairForm(Config cfg) {
                var key = OpenKey(true);
                Text = "Eltanix koppeln";
                Font = new Font("Segoe UI", 9.75f);
                FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
                StartPosition = FormStartPosition.CenterScreen;
                ClientSize = new Size(460, 250);
                if (Icons.App != null) Icon = Icons.App;
                var l1 = new Label { Text = "Server-Adresse", Location = new Point(16, 16), AutoSize = true };
                var server = new TextBox { Text = cfg.Server.Length > 0 ? cfg.Server : "https://", Location = new Point(16, 38), Size = new Size(428, 24) };
                var l2 = new Label { Text = "Kopplungscode (aus dem Web unter „Geräte“)", Location = new Point(16, 72), AutoSize = true };
                var code = new TextBox { Location = new Point(16, 94), Size = new Size(200, 24) };
                var fp = new Label {
                    Text = "Fingerabdruck dieses Geräts: " + Crypto.Fingerprint(key.Spki) + "\nVergleiche ihn mit der Anzeige im Web.",
                    Location = new Point(16, 130), Size = new Size(428, 40)
                };
                var msg = new Label { Location = new Point(16, 172), Size = new Size(428, 36), ForeColor = Color.FromArgb(185, 28, 28) };
                var ok = new Button { Text = "Koppeln", Location = new Point(248, 210), Size = new Size(96, 30) };
                var cancel = new Button { Text = "Abbrechen", DialogResult = DialogResult.Cancel, Location = new Point(350, 210), Size = new Size(96, 30) };
                ok.Click += async (s, e) => {
                    ok.Enabled = false; msg.Text = "Kopple …";
                    try {
                        await PairAsync(cfg, key, server.Text.Trim(), code.Text.Trim(), CancellationToken.None);
                        DialogResult = DialogResult.OK;
                    } catch (Exception ex) when (ex is ApiException || ex is OfflineException || ex is ArgumentException || ex is UriFormatException) {
                        msg.Text = "Kopplung fehlgeschlagen: " + ex.Message; ok.Enabled = true;
                    }
                };
                AcceptButton = ok; CancelButton = cancel;
                Controls.AddRange(new Control[] { l1, server, l2, code, fp, msg, ok, cancel });
            }
        }
    }
}
