using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Eltanix.Tests {
    /// <summary>The sync jobs of SyncEngine against the server stand-in, with two devices.</summary>
    public class SyncTests {
        [Fact]
        public void MovesAndRenamesTravelBothWays() {
            using (var srv = new TestServer()) {
                var a = new Device(srv, "A"); var b = new Device(srv, "B");
                Directory.CreateDirectory(a.P("X"));
                File.WriteAllText(a.P("X/f.txt"), "inhalt");
                a.Run(); b.Run();
                Directory.CreateDirectory(a.P("Y"));
                File.Move(a.P("X/f.txt"), a.P("Y/g.txt"));
                // A file moved and renamed into another folder counts as one move, not as a delete
                // plus an upload.
                Assert.Equal(1, a.Run().Moved);
                b.Run();
                Assert.False(File.Exists(b.P("X/f.txt")));
                Assert.Equal("inhalt", File.ReadAllText(b.P("Y/g.txt")));
                // Renaming the whole folder on B must leave A with the file under Z and no Y
                // folder.
                Directory.Move(b.P("Y"), b.P("Z"));
                b.Run(); a.Run();
                Assert.Equal("inhalt", File.ReadAllText(a.P("Z/g.txt")));
                Assert.False(Directory.Exists(a.P("Y")));
            }
        }

        [Fact]
        public void DeletesTravelBothWaysAndLocalCopiesGoToTheRecycleFolder() {
            using (var srv = new TestServer()) {
                var a = new Device(srv, "A"); var b = new Device(srv, "B");
                File.WriteAllText(a.P("weg.txt"), "1");
                File.WriteAllText(a.P("bleibt.txt"), "2");
                a.Run(); b.Run();
                File.Delete(a.P("weg.txt"));
                // Only weg.txt counts as deleted; bleibt.txt stays as it is.
                Assert.Equal(1, a.Run().Deleted);
                b.Run();
                Assert.False(File.Exists(b.P("weg.txt")));
                // B does not lose the file outright: the remote delete moves its copy into the
                // recycle folder under the sync root.
                Assert.Equal("1", File.ReadAllText(Path.Combine(b.Root, Platform.RecycleFolder, "weg.txt")));
                File.Delete(b.P("bleibt.txt"));
                // In the reverse direction B deletes, its run sends the delete, and A's next run
                // removes its copy.
                b.Run(); a.Run();
                Assert.False(File.Exists(a.P("bleibt.txt")));
            }
        }

        [Fact]
        public void FolderThatCannotBeReadIsNotDeletedOnTheServer() {
            using (var srv = new TestServer()) {
                var a = new Device(srv, "A"); var b = new Device(srv, "B");
                Directory.CreateDirectory(a.P("X"));
                File.WriteAllText(a.P("X/f.txt"), "bleibt");
                a.Run();
                using (var api = a.Api()) {
                    var e = a.Engine(api);
                    // Listing X now throws UnauthorizedAccessException; the engine must not read
                    // the missing entries as local deletes, so zero deletions are reported.
                    e.Placeholders = new LockedFolder(a.P("X"));
                    Assert.Equal(0, e.RunOnceAsync(CancellationToken.None).GetAwaiter().GetResult().Deleted);
                }
                b.Run();
                // B still receives the file, which shows the server copy survived A's failed
                // listing.
                Assert.Equal("bleibt", File.ReadAllText(b.P("X/f.txt")));
            }
        }

        /// <summary>Lists the disk as NoPlaceholders does, but one folder is locked.</summary>
        sealed class LockedFolder : IPlaceholders {
            /// <summary>
            /// Every call goes to a disk-only NoPlaceholders; only List behaves differently.
            /// </summary>
            readonly IPlaceholders _disk = new NoPlaceholders("aus");
            readonly string _locked;
            public LockedFolder(string locked) { _locked = locked; }
            public bool Enabled => false;
            public string Description => "gesperrt";
            public List<ScanEntry> List(string dir) =>
                dir == _locked ? throw new UnauthorizedAccessException("gesperrt") : _disk.List(dir);
            public PhIdentity ReadIdentity(string full) => _disk.ReadIdentity(full);
            public void CreateFile(string full, RemoteItem r) => _disk.CreateFile(full, r);
            public void CreateDir(string full, RemoteItem r) => _disk.CreateDir(full, r);
            public void Convert(string full, PhIdentity id, bool isDir) => _disk.Convert(full, id, isDir);
            public void Update(string full, PhIdentity id, RemoteItem n) => _disk.Update(full, id, n);
            public void Hydrate(string full, CancellationToken ct) => _disk.Hydrate(full, ct);
            public bool Dehydrate(string full) => _disk.Dehydrate(full);
            public void SetPin(string full, PinState pin, bool recurse) => _disk.SetPin(full, pin, recurse);
            public void Revert(string full) => _disk.Revert(full);
            public void Dispose() { }
        }

        [Fact]
        public void ConflictKeepsBothVersions() {
            using (var srv = new TestServer()) {
                var a = new Device(srv, "A"); var b = new Device(srv, "B");
                File.WriteAllText(a.P("doc.txt"), "alt");
                a.Run(); b.Run();
                File.WriteAllText(a.P("doc.txt"), "von A");
                File.WriteAllText(b.P("doc.txt"), "von B");
                // A uploads first, so B's run finds both its own edit and a newer server version
                // of the same file.
                a.Run();
                // Exactly one conflict is reported, for doc.txt.
                Assert.Equal(1, b.Run().Conflicts);
                // B's next run uploads its renamed copy and A's run downloads it.
                b.Run(); a.Run();
                var names = Directory.GetFiles(b.Root).Select(Path.GetFileName).OrderBy(n => n).ToArray();
                // Only top-level files are listed; B keeps the server version under the old name
                // and its own edit as the first numbered conflict copy.
                Assert.Equal(new[] { "doc (Konflikt 1).txt", "doc.txt" }, names);
                Assert.Equal("von A", File.ReadAllText(b.P("doc.txt")));
                Assert.Equal("von B", File.ReadAllText(b.P("doc (Konflikt 1).txt")));
                Assert.Equal("von B", File.ReadAllText(a.P("doc (Konflikt 1).txt")));
            }
        }

        [Fact]
        public void IgnoredNamesStayLocal() {
            using (var srv = new TestServer()) {
                var a = new Device(srv, "A"); var b = new Device(srv, "B");
                // A lock file and a temporary file sit beside a normal file, and only the normal
                // file may reach B.
                File.WriteAllText(a.P("~$brief.docx"), "sperre");
                File.WriteAllText(a.P("x.tmp"), "tmp");
                File.WriteAllText(a.P("echt.txt"), "ja");
                a.Run(); b.Run();
                Assert.Equal(new[] { "echt.txt" }, Directory.GetFiles(b.Root).Select(Path.GetFileName).ToArray());
                // Renamed on the server to an ignored name: it stays there.
                using (var api = a.Api()) {
                    // Fetches the root listing through the signed API and picks the single item
                    // whose name begins with echt.; SingleOrDefault throws if two match.
                    Func<Dictionary<string, object>> echt = () => Json.A(api.CallAsync("GET", "/api/sync/v1/list?dir=" + a.Cfg.RootId, null, CancellationToken.None)
                        .GetAwaiter().GetResult(), "items").Cast<Dictionary<string, object>>().SingleOrDefault(i => Json.S(i, "name").StartsWith("echt."));
                    var n = echt();
                    // Renames the item on the server directly, with the current etag as
                    // precondition, to a name the client ignores.
                    api.CallAsync("POST", "/api/sync/v1/move", Json.D("id", Json.L(n, "id"), "if_match", Json.S(n, "etag"), "name", "echt.tmp"), CancellationToken.None).GetAwaiter().GetResult();
                    // Two runs on B must neither restore nor delete the server item, so it keeps
                    // the ignored name.
                    b.Run(); b.Run();
                    Assert.Equal("echt.tmp", Json.S(echt(), "name"));
                }
            }
        }

        [Fact]
        public void FullStorageStopsUploadsAndKeepsTheFile() {
            // The server starts with a quota of 10, far below the size of the 100-byte file.
            using (var srv = new TestServer("--quota 10")) {
                var a = new Device(srv, "A");
                File.WriteAllText(a.P("gross.txt"), new string('x', 100));
                var r = a.Run();
                // The upload is skipped, not failed: nothing is uploaded, one file is skipped, the
                // quota is reported and the local file is kept.
                Assert.Equal(0, r.Uploaded);
                Assert.Equal(1, r.Skipped);
                Assert.Equal(10, r.Quota);
                Assert.True(File.Exists(a.P("gross.txt")));
                // Raising the quota through an operator command lets the very next run upload the
                // same file.
                Assert.Equal("OK quota 1000", srv.Command("quota 1000"));
                Assert.Equal(1, a.Run().Uploaded);
            }
        }

        [Fact]
        public void InterruptedUploadResumesFromTheJournalAfterRestart() {
            // A chunk size of 65536 splits the 300000-byte file into five chunks, four of 65536
            // bytes and one of 37856.
            using (var srv = new TestServer("--chunk-size 65536")) {
                var a = new Device(srv, "A"); var b = new Device(srv, "B");
                var data = new byte[300000];
                // Seed 7 makes the content the same on every test run.
                new Random(7).NextBytes(data);
                File.WriteAllBytes(a.P("gross.bin"), data);
                using (var api = a.Api())
                using (var cts = new CancellationTokenSource()) {
                    var e = a.Engine(api);
                    // Cancels as soon as upload progress passes the first chunk, so the run stops
                    // partway through the file.
                    e.OnProgress += p => { if (p.Upload && p.Done > 65536) cts.Cancel(); };
                    Assert.ThrowsAny<OperationCanceledException>(() => e.RunOnceAsync(cts.Token).GetAwaiter().GetResult());
                }
                // The interrupted upload must leave exactly one journal entry for the next run to
                // resume from.
                Assert.Single(Journal.Load(Path.Combine(a.DataDir, "journal.json")).Uploads);
                var log = new List<string>();
                // The lock guards the list in case messages arrive from more than one thread.
                Action<DateTime, Level, string> h = (t, l, m) => { lock (log) log.Add(m); };
                Log.Written += h;
                // Log.Written is shared by all tests, so the handler is removed even if the run
                // fails.
                try { Assert.Equal(1, a.Run().Uploaded); } finally { Log.Written -= h; }
                // The log line shows that the run resumed from a block rather than starting over.
                Assert.Contains(log, m => m.StartsWith("Fortgesetzt: gross.bin ab Block "));
                // A finished upload clears its journal entry.
                Assert.Empty(Journal.Load(Path.Combine(a.DataDir, "journal.json")).Uploads);
                b.Run();
                // B's copy must match byte for byte, so the resumed chunks have to join up
                // correctly.
                Assert.Equal(data, File.ReadAllBytes(b.P("gross.bin")));
            }
        }
    }
}
