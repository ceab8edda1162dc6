// Test helpers: starts the server stand-in (stubs/Server) as a child process, pairs a device
// through Program.PairAsync and builds a SyncService on a folder of its own.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// Program.DataDir, Log.Written and the WinRT registry file are shared by all tests.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Eltanix.Tests {
    public sealed class TestServer : IDisposable {
        /// <summary>
        /// Found once per test run by walking up from the test binaries, so every server start uses
        /// the same repository root.
        /// </summary>
        public static readonly string Repo = FindRepo();
        public readonly string Url, Code, Data;
        private readonly Process _p;

        /// <summary>
        /// Setting the variable here ties it to the first use of TestServer, so it takes effect
        /// only if that comes before anything reads Program.DataDir; the process id keeps
        /// concurrent test processes apart.
        /// </summary>
        static TestServer() {
            // Program.DataDir is read once; every test shares this data folder for the config.
            Environment.SetEnvironmentVariable("ELTANIX_DATA", Path.Combine(Path.GetTempPath(), "eltanix-tests-" + Process.GetCurrentProcess().Id));
        }

        public TestServer(string extra = "") {
            Data = NewDir("server");
            // The stub is started from its Release build output; the constructor does not build
            // it, so a missing build ends in a failed start.
            var dll = Path.Combine(Repo, "stubs", "Server", "bin", "Release", "net10.0", "Server.dll");
            _p = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" --data \"" + Data + "\" " + extra) {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
            });
            // Standard error is read and thrown away so the child never stalls on a full error
            // pipe; only standard output carries the protocol.
            _p.ErrorDataReceived += (s, e) => { };
            _p.BeginErrorReadLine();
            var line = Read();
            // The first output line must announce readiness, e.g. "READY u code=1234" gives Url
            // "u" and Code "1234"; a timeout, an early exit or any other first line aborts the
            // test.
            if (line == null || !line.StartsWith("READY ")) throw new InvalidOperationException("Server-Stand-in startet nicht: " + line);
            var w = line.Split(' ');
            Url = w[1]; Code = w[2].Substring("code=".Length);
        }

        /// <summary>Sends an operator command and returns the answer line (OK …/ERR …).</summary>
        public string Command(string cmd) {
            _p.StandardInput.WriteLine(cmd); _p.StandardInput.Flush();
            string l;
            // Skips any other output lines and returns null if a read times out or the stream ends
            // before an answer arrives.
            while ((l = Read()) != null && !l.StartsWith("OK") && !l.StartsWith("ERR")) { }
            return l;
        }

        private string Read() {
            var t = _p.StandardOutput.ReadLineAsync();
            // Waits at most 60 seconds for a line; null stands for both a timeout and the end of
            // the stream.
            return t.Wait(TimeSpan.FromSeconds(60)) ? t.Result : null;
        }

        public static string NewDir(string name) {
            // Each call yields a fresh folder under a random eight-character prefix, so servers
            // and devices in one test never share files; the name only labels the leaf folder.
            var d = Path.Combine(Path.GetTempPath(), "eltanix-t-" + Guid.NewGuid().ToString("N").Substring(0, 8), name);
            Directory.CreateDirectory(d);
            return d;
        }

        private static string FindRepo() {
            var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (d != null && !Directory.Exists(Path.Combine(d.FullName, "stubs", "Server"))) d = d.Parent;
            return d?.FullName ?? throw new InvalidOperationException("stubs/Server nicht gefunden");
        }

        /// <summary>
        /// Kill may throw when the server has already exited; that is ignored so the process handle
        /// is still released.
        /// </summary>
        public void Dispose() { try { _p.Kill(); } catch (Exception) { } _p.Dispose(); }
    }

    /// <summary>One paired device with its own data folder and sync folder.</summary>
    public sealed class Device {
        public readonly Config Cfg;
        public readonly IDeviceKey Key;
        public readonly string DataDir, CfgPath;
        public string Root => Cfg.LocalRoot;

        /// <summary>
        /// Order matters: the key must exist before pairing, pairing fills in the server, key id,
        /// root and pin on Cfg, and only then is the config saved and the sync root created.
        /// </summary>
        public Device(TestServer srv, string name = "Testgerät") {
            DataDir = TestServer.NewDir("data");
            CfgPath = Path.Combine(DataDir, "config.json");
            Key = SoftwareDeviceKey.OpenOrCreate(Path.Combine(DataDir, "device.key"), true);
            Cfg = new Config { InsecureForTests = true, DeviceName = name, LocalRoot = Path.Combine(DataDir, "Eltanix") };
            Program.PairAsync(Cfg, Key, srv.Url, srv.Code, CancellationToken.None).GetAwaiter().GetResult();
            Cfg.Save(CfgPath);
            Directory.CreateDirectory(Cfg.LocalRoot);
        }

        /// <summary>
        /// The engine keeps its state files in the device's data folder, so each new engine
        /// continues from what earlier runs stored there.
        /// </summary>
        public SyncEngine Engine(EltanixApi api = null) =>
            new SyncEngine(Cfg, api ?? Api(), DataDir);

        public EltanixApi Api() => new EltanixApi(Cfg.Server, Key, Cfg.KeyId, Cfg.Pin, Cfg.InsecureForTests);

        /// <summary>
        /// Each run builds a new client and engine and disposes the client afterwards; anything
        /// carried between runs lives in files under DataDir.
        /// </summary>
        public RunResult Run() {
            using (var api = Api()) return Engine(api).RunOnceAsync(CancellationToken.None).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Tests write paths with forward slashes; e.g. "Ordner/brief.txt" becomes Root, Ordner and
        /// brief.txt joined with the platform separator.
        /// </summary>
        public string P(string rel) => Path.Combine(Root, rel.Replace('/', Path.DirectorySeparatorChar));
    }
}
