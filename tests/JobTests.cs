using System;
using System.IO;
using System.Threading;
using Xunit;

namespace Eltanix.Tests {
    public class JobTests {
        [Fact]
        public void PairingStoresKeyRootAndPin() {
            using (var srv = new TestServer()) {
                var d = new Device(srv);
                Assert.False(string.IsNullOrEmpty(d.Cfg.KeyId));
                Assert.True(d.Cfg.RootId > 0);
                Assert.False(string.IsNullOrEmpty(d.Cfg.Pin));
                // Reads the shared config path, not d.CfgPath, so this passes only if pairing
                // itself wrote the key id and pin there.
                var saved = Config.Load(Program.ConfigPath);
                Assert.Equal(d.Cfg.KeyId, saved.KeyId);
                Assert.Equal(d.Cfg.Pin, saved.Pin);
            }
        }

        [Fact]
        public void TwoDevicesSyncFilesBothWays() {
            using (var srv = new TestServer()) {
                var a = new Device(srv, "A"); var b = new Device(srv, "B");
                Directory.CreateDirectory(a.P("Ordner"));
                File.WriteAllText(a.P("Ordner/brief.txt"), "Hallo");
                a.Run();
                b.Run();
                Assert.Equal("Hallo", File.ReadAllText(b.P("Ordner/brief.txt")));
                File.WriteAllText(b.P("Ordner/brief.txt"), "Hallo zurück");
                // B uploads its edit first, then A pulls it, which closes the round trip.
                b.Run(); a.Run();
                Assert.Equal("Hallo zurück", File.ReadAllText(a.P("Ordner/brief.txt")));
            }
        }
    }
}
