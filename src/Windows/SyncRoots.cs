/*
 * Registers and removes Cloud Files sync roots through StorageProviderSyncRootManager. Register
 * describes the folder and its policies and hands them to the system. Unregister removes one root
 * by id. RemoveStale keeps one id and removes every other root whose id starts with
 * CloudFiles.IdPrefix.
 */
using System;
using System.Linq;
using Windows.Security.Cryptography;
using Windows.Storage;
using Windows.Storage.Provider;

namespace Eltanix.Windows
{
    /// <summary>
    /// The sync root: registers the local folder with the Cloud Files API so Explorer
    /// treats it as a cloud storage location.
    /// </summary>
    internal static class SyncRoots
    {
        public static void Register(string id, string path, string exePath, string version, string trashUrl)
        {
            // Blocks until the async lookup completes; the folder must already exist, and any
            // failure here or in the Register call below propagates to the caller.
            var folder = StorageFolder.GetFolderFromPathAsync(path).AsTask().GetAwaiter().GetResult();

            // Context carries the id as UTF-8 bytes, and constructing RecycleBinUri throws if
            // trashUrl is null or not an absolute URI.
            var info = new StorageProviderSyncRootInfo
            {
                Id = id,
                Path = folder,
                // Explorer shows this as the folder's name.
                DisplayNameResource = "Eltanix",
                IconResource = exePath + ",0",

                HydrationPolicy = StorageProviderHydrationPolicy.Full,
                HydrationPolicyModifier = StorageProviderHydrationPolicyModifier.None,
                PopulationPolicy = StorageProviderPopulationPolicy.AlwaysFull,
                HardlinkPolicy = StorageProviderHardlinkPolicy.None,
                InSyncPolicy = StorageProviderInSyncPolicy.FileLastWriteTime | StorageProviderInSyncPolicy.DirectoryLastWriteTime,
                ShowSiblingsAsGroup = false,
                Version = version,

                Context = CryptographicBuffer.ConvertStringToBinary(id, BinaryStringEncoding.Utf8),
                RecycleBinUri = new Uri(trashUrl),
            };

            StorageProviderSyncRootManager.Register(info);
        }

        public static void Unregister(string id)
        {
            // Failures are logged at info level and swallowed, so the caller never gets an
            // exception for an unknown id.
            try { StorageProviderSyncRootManager.Unregister(id); }
            catch (Exception ex) { Log.Info("Sync-Ordner abmelden: " + ex.Message); }
        }

        /// <summary>
        /// Unregisters every sync root of this app except the one to keep.
        /// </summary>
        public static void RemoveStale(string keepId)
        {
            try
            {
                var mine = CloudFiles.IdPrefix;
                // Unregister catches errors for each root, so one failing root does not stop the
                // rest; only an error while listing the roots ends the loop early, without any log
                // entry.
                foreach (var old in StorageProviderSyncRootManager.GetCurrentSyncRoots().Where(x =>
                             x.Id.StartsWith(mine) && x.Id != keepId))
                    Unregister(old.Id);
            }
            catch (Exception) { }
        }
    }
}
