using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Eltanix.Tests {
    /// <summary>The rules the jobs rest on: TLS pin, signatures, placeholder fetches and names.</summary>
    public class RuleTests {
        [Fact]
        public void PinMismatchStopsTheServiceAsFatal() {
            using (var srv = new TestServer()) {
                var d = new Device(srv);
                // With a pin that cannot match the server, the started service must fail fatally
                // with code tls_pin and leave its state at Error.
                d.Cfg.Pin = "falscher-pin";
                FatalSyncException fatal = null;
                using (var svc = new SyncService(d.Cfg, d.CfgPath, d.DataDir, d.Key, "1.0.0")) {
                    svc.OnFatal += e => fatal = e;
                    svc.Start();
                    Tray.Until(() => fatal != null, "kein Abbruch");
                    Assert.Equal("tls_pin", fatal.Code);
                    Assert.Equal(ServiceState.Error, svc.Status.State);
                }
            }
        }

        [Fact]
        public void ServerRefusesAnotherDevicesKeyAndRevokedDevices() {
            using (var srv = new TestServer()) {
                var d = new Device(srv);
                // A new key that was never paired is used with the paired key id, so its
                // signatures do not match and the server answers 401.
                var other = SoftwareDeviceKey.OpenOrCreate(Path.Combine(TestServer.NewDir("k"), "k"), true);
                using (var api = new EltanixApi(d.Cfg.Server, other, d.Cfg.KeyId, d.Cfg.Pin, true)) {
                    var e = Assert.Throws<ApiException>(() => api.CallAsync("GET", "/api/sync/v1/status", null, CancellationToken.None).GetAwaiter().GetResult());
                    Assert.Equal(401, e.Status);
                }
                // Revocation goes through the operator command, and afterwards a normal run throws
                // instead of returning a result.
                Assert.StartsWith("OK", srv.Command("revoke " + d.Cfg.KeyId));
                var f = Assert.Throws<FatalSyncException>(() => d.Run());
                Assert.Equal("device_revoked", f.Code);
            }
        }

        [Fact]
        public void HydratorChecksContentAndVersion() {
            using (var srv = new TestServer()) {
                var d = new Device(srv);
                File.WriteAllText(d.P("f.txt"), "Platzhalterinhalt");
                d.Run();
                // The base entry written by the first run supplies the node id, etag, hash and
                // size that identify the uploaded file.
                var b = SyncState.Load(Path.Combine(d.DataDir, "state.json")).Base["f.txt"];
                var id = new PhIdentity { NodeId = b.NodeId, Etag = b.Etag, Sha256 = b.Sha256, Size = b.Size };
                using (var api = d.Api()) {
                    bool outdated = false;
                    var h = new Hydrator(() => api, n => null);
                    h.OnOutdated += () => outdated = true;
                    var ms = new MemoryStream();
                    // Offset 0 and length -1 fetch the whole file here; the callback gets each
                    // buffer with its byte count and position.
                    h.FetchAsync("f.txt", id, 0, -1, (buf, n, at) => ms.Write(buf, 0, (int)n), CancellationToken.None).Wait();
                    Assert.Equal("Platzhalterinhalt", System.Text.Encoding.UTF8.GetString(ms.ToArray()));
                    // Wait wraps failures in AggregateException, so the helper unwraps it and
                    // requires a HydrateException inside.
                    HydrateException Fails(PhIdentity x) => Assert.IsType<HydrateException>(Assert.Throws<AggregateException>(
                        () => h.FetchAsync("f.txt", x, 0, -1, (buf, n, at) => { }, CancellationToken.None).Wait()).InnerException);
                    // A wrong hash with the right etag fails as checksum and must not raise
                    // OnOutdated.
                    Assert.Equal("checksum", Fails(new PhIdentity { NodeId = b.NodeId, Etag = b.Etag, Sha256 = Crypto.EmptySha, Size = b.Size }).Code);
                    Assert.False(outdated);
                    // A stale etag fails as changed and does raise OnOutdated, which is why
                    // outdated is checked between the two cases.
                    Assert.Equal("changed", Fails(new PhIdentity { NodeId = b.NodeId, Etag = "alt", Sha256 = b.Sha256, Size = b.Size }).Code);
                    Assert.True(outdated);
                }
            }
        }

        [Fact]
        public void NameRules() {
            // Office lock files and .fdpart files are ignored; reserved device names, colons and a
            // trailing dot are not valid local names.
            Assert.True(Platform.Ignored("~$brief.docx"));
            Assert.True(Platform.Ignored("teil.fdpart"));
            Assert.False(Platform.Ignored("brief.docx"));
            Assert.False(Platform.ValidLocalName("CON"));
            Assert.False(Platform.ValidLocalName("a:b"));
            Assert.False(Platform.ValidLocalName("punkt."));
            Assert.True(Platform.ValidLocalName("Grüße.txt"));
            // A u followed by a combining diaeresis composes to the single character ü.
            Assert.Equal("\u00fc", Platform.Nfc("u\u0308"));
            Assert.True(Platform.IsUnder("A/b/c.txt", "A"));
            // IsUnder compares whole path components, so Ab is not under A.
            Assert.False(Platform.IsUnder("Ab/c.txt", "A"));
        }

        [Fact]
        public void JsonRejectsMalformedInput() {
            // Round-trips a string with a non-ASCII letter, a quote and a newline to check
            // escaping, then feeds truncated JSON and a three-byte identity.
            var o = Json.Obj(Json.Write(Json.D("a", 1L, "s", "ä\"\n", "l", new[] { "x" })));
            Assert.Equal("ä\"\n", Json.S(o, "s"));
            Assert.Equal(1L, Json.L(o, "a"));
            Assert.Throws<FormatException>(() => Json.Obj("{\"a\":"));
            Assert.Throws<FormatException>(() => PhIdentity.Decode(new byte[] { 1, 2, 3 }));
        }
    }
}
