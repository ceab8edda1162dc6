/*
 * The settings of this device: the pairing (server, key id, TLS pin, root, account), the local
 * folder and the user's choices. Load reads the JSON file in the data folder, or gives defaults
 * when there is none; Save writes it through a temporary file so a crash leaves the old one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Eltanix {
    public sealed class Config {
        public string Server = "";
        public string KeyId;
        public string Pin = "";
        /// <summary>Accepts a self-signed server certificate; the pin check still applies.</summary>
        public bool InsecureForTests;
        public long RootId;
        public string LocalRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Eltanix");
        public bool VirtualFiles = true;
        public bool Paused;
        public bool KeepAllLocal;
        public List<string> OnlineOnly = new List<string>();
        public string UserEmail = "";
        public string DeviceName = Environment.MachineName;
        public bool Autostart;

        public bool Paired => !string.IsNullOrEmpty(KeyId) && !string.IsNullOrEmpty(Server);

        public static Config Load(string path) {
            var c = new Config();
            if (!File.Exists(path)) return c;
            var j = Json.Obj(File.ReadAllText(path, Encoding.UTF8));
            if (j == null) return c;
            c.Server = Json.S(j, "server", c.Server);
            c.KeyId = Json.S(j, "key_id", null);
            c.Pin = Json.S(j, "pin", "");
            c.InsecureForTests = Json.B(j, "insecure_for_tests");
            c.RootId = Json.L(j, "root_id", 0);
            c.LocalRoot = Json.S(j, "local_root", c.LocalRoot);
            c.VirtualFiles = Json.B(j, "virtual_files", true);
            c.Paused = Json.B(j, "paused");
            c.KeepAllLocal = Json.B(j, "keep_all_local");
            c.OnlineOnly = Json.A(j, "online_only").OfType<string>().ToList();
            c.UserEmail = Json.S(j, "user_email", "");
            c.DeviceName = Json.S(j, "device_name", c.DeviceName);
            c.Autostart = Json.B(j, "autostart");
            return c;
        }

        public void Save(string path) {
            var text = Json.Write(Json.D(
                "server", Server, "key_id", KeyId, "pin", Pin, "insecure_for_tests", InsecureForTests,
                "root_id", RootId, "local_root", LocalRoot, "virtual_files", VirtualFiles, "paused", Paused,
                "keep_all_local", KeepAllLocal, "online_only", OnlineOnly, "user_email", UserEmail,
                "device_name", DeviceName, "autostart", Autostart));
            Write(path, text);
        }

        private static readonly object WriteLock = new object();
        /// <summary>Writes the file through a temporary file beside it, so a crash keeps the old one.</summary>
        internal static void Write(string path, string text) {
            lock (WriteLock) {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                var tmp = path + ".tmp";
                File.WriteAllText(tmp, text, new UTF8Encoding(false));
                if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
            }
        }
    }
}
