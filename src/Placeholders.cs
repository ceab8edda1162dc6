/*
 * The engine's view of the local folder. IPlaceholders lists a folder and, where the system
 * supports placeholders (Windows Cloud Files), creates and converts them, hydrates and dehydrates
 * their bytes and sets pins. NoPlaceholders is the plain folder used when placeholders are off or
 * unavailable: it lists the disk as it is, and every file counts as fully present.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Eltanix {
    public interface IPlaceholders : IDisposable {
        bool Enabled { get; }
        string Description { get; }
        List<ScanEntry> List(string dir);
        PhIdentity ReadIdentity(string full);
        void CreateFile(string full, RemoteItem r);
        void CreateDir(string full, RemoteItem r);
        void Convert(string full, PhIdentity id, bool isDir);
        void Update(string full, PhIdentity id, RemoteItem newContent);
        void Hydrate(string full, CancellationToken ct);
        bool Dehydrate(string full);
        void SetPin(string full, PinState pin, bool recurse);
        void Revert(string full);
    }

    public sealed class NoPlaceholders : IPlaceholders {
        public NoPlaceholders(string description) { Description = description; }
        public bool Enabled => false;
        public string Description { get; }

        public List<ScanEntry> List(string dir) {
            var result = new List<ScanEntry>();
            foreach (var i in new DirectoryInfo(dir).EnumerateFileSystemInfos()) {
                bool isDir = (i.Attributes & FileAttributes.Directory) != 0;
                result.Add(new ScanEntry {
                    Name = i.Name, Attributes = i.Attributes, IsDir = isDir,
                    Size = isDir ? 0 : ((FileInfo)i).Length, MtimeTicks = i.LastWriteTimeUtc.Ticks,
                    // Links to elsewhere (junctions, symbolic links) are not followed.
                    ForeignLink = (i.Attributes & FileAttributes.ReparsePoint) != 0
                });
            }
            return result;
        }

        private static InvalidOperationException Off() { return new InvalidOperationException("Platzhalter sind aus"); }
        public PhIdentity ReadIdentity(string full) { throw Off(); }
        public void CreateFile(string full, RemoteItem r) { throw Off(); }
        public void CreateDir(string full, RemoteItem r) { throw Off(); }
        public void Convert(string full, PhIdentity id, bool isDir) { throw Off(); }
        public void Update(string full, PhIdentity id, RemoteItem newContent) { throw Off(); }
        public void Hydrate(string full, CancellationToken ct) { throw Off(); }
        public bool Dehydrate(string full) { throw Off(); }
        public void SetPin(string full, PinState pin, bool recurse) { throw Off(); }
        public void Revert(string full) { throw Off(); }
        public void Dispose() { }
    }
}
