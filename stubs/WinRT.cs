/*
 * Stand-in for the Windows Runtime types that src/Windows/SyncRoots.cs calls (Windows.Storage,
 * Windows.Storage.Provider, Windows.Security.Cryptography). Their package is not served here.
 * Only the called members exist. The sync-root registry keeps its entries in a text file
 * (StorageProviderSyncRootManager.RegistryFile, one "id<TAB>path" line per root), so Register,
 * Unregister and GetCurrentSyncRoots really add, remove and list roots.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Windows.Storage.Streams {
    public interface IBuffer { uint Length { get; } }
}

namespace Windows.Security.Cryptography {
    public enum BinaryStringEncoding { Utf8 = 0, Utf16LE = 1, Utf16BE = 2 }

    public static class CryptographicBuffer {
        private sealed class Buffer : Windows.Storage.Streams.IBuffer {
            public byte[] Data;
            public uint Length => (uint)Data.Length;
        }
        public static Windows.Storage.Streams.IBuffer ConvertStringToBinary(string value, BinaryStringEncoding encoding) {
            var enc = encoding == BinaryStringEncoding.Utf8 ? Encoding.UTF8
                : encoding == BinaryStringEncoding.Utf16LE ? Encoding.Unicode : Encoding.BigEndianUnicode;
            return new Buffer { Data = enc.GetBytes(value) };
        }
    }
}

namespace Windows.Storage {
    public sealed class StorageFolder {
        public string Path { get; }
        internal StorageFolder(string path) { Path = path; }

        public sealed class Operation {
            private readonly Task<StorageFolder> _t;
            internal Operation(Task<StorageFolder> t) { _t = t; }
            public Task<StorageFolder> AsTask() { return _t; }
        }

        public static Operation GetFolderFromPathAsync(string path) {
            return new Operation(Task.Run(() => {
                if (!Directory.Exists(path)) throw new FileNotFoundException("Ordner nicht gefunden", path);
                // Here a relative path is resolved against the current directory, whereas the
                // Windows call rejects a relative path with an ArgumentException.
                return new StorageFolder(System.IO.Path.GetFullPath(path));
            }));
        }
    }
}

namespace Windows.Storage.Provider {
    public enum StorageProviderHydrationPolicy { Partial = 0, Progressive = 1, Full = 2, AlwaysFull = 3 }
    [Flags] public enum StorageProviderHydrationPolicyModifier { None = 0, ValidationRequired = 1, StreamingAllowed = 2, AutoDehydrationAllowed = 4 }
    public enum StorageProviderPopulationPolicy { Full = 1, AlwaysFull = 2 }
    [Flags] public enum StorageProviderHardlinkPolicy { None = 0, Allowed = 1 }
    [Flags] public enum StorageProviderInSyncPolicy {
        Default = 0, FileCreationTime = 1, FileReadOnlyAttribute = 2, FileHiddenAttribute = 4, FileSystemAttribute = 8,
        DirectoryCreationTime = 16, DirectoryReadOnlyAttribute = 32, DirectoryHiddenAttribute = 64,
        DirectorySystemAttribute = 128, FileLastWriteTime = 256, DirectoryLastWriteTime = 512
    }

    public sealed class StorageProviderSyncRootInfo {
        public string Id { get; set; }
        public StorageFolder Path { get; set; }
        public string DisplayNameResource { get; set; }
        public string IconResource { get; set; }
        public StorageProviderHydrationPolicy HydrationPolicy { get; set; }
        public StorageProviderHydrationPolicyModifier HydrationPolicyModifier { get; set; }
        public StorageProviderPopulationPolicy PopulationPolicy { get; set; }
        public StorageProviderHardlinkPolicy HardlinkPolicy { get; set; }
        public StorageProviderInSyncPolicy InSyncPolicy { get; set; }
        public bool ShowSiblingsAsGroup { get; set; }
        public string Version { get; set; }
        public Windows.Storage.Streams.IBuffer Context { get; set; }
        public Uri RecycleBinUri { get; set; }
    }

    public static class StorageProviderSyncRootManager {
        /// <summary>File that stands in for the system's list of sync roots.</summary>
        public static string RegistryFile = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WinRT-Stand-in", "syncroots.txt");
        private static readonly object Lock = new object();

        private static List<string[]> Read() {
            if (!File.Exists(RegistryFile)) return new List<string[]>();
            return File.ReadAllLines(RegistryFile).Where(l => l.Length > 0).Select(l => l.Split('\t')).ToList();
        }
        private static void Write(List<string[]> rows) {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(RegistryFile));
            File.WriteAllLines(RegistryFile, rows.Select(r => string.Join("\t", r)));
        }

        public static void Register(StorageProviderSyncRootInfo info) {
            if (string.IsNullOrEmpty(info.Id) || info.Path == null) throw new ArgumentException("Id und Path sind nötig");
            lock (Lock) {
                var rows = Read().Where(r => r[0] != info.Id).ToList();
                // Only the id and the folder path are stored here, so every other property of the
                // info is lost: display name, icon, policies, version, context and recycle-bin
                // URI. The real manager keeps these with the registration.
                rows.Add(new[] { info.Id, info.Path.Path });
                Write(rows);
            }
        }

        public static void Unregister(string id) {
            lock (Lock) {
                var rows = Read();
                if (rows.RemoveAll(r => r[0] == id) == 0) throw new ArgumentException("Kein Sync-Ordner mit der Kennung " + id);
                Write(rows);
            }
        }

        public static IReadOnlyList<StorageProviderSyncRootInfo> GetCurrentSyncRoots() {
            // The returned infos carry only Id and Path, so the other properties read as null or
            // their default. The real GetCurrentSyncRoots gives back what was registered.
            lock (Lock)
                return Read().Select(r => new StorageProviderSyncRootInfo {
                    Id = r[0], Path = new StorageFolder(r.Length > 1 ? r[1] : "")
                }).ToList();
        }
    }
}
