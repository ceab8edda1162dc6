/*
 * Writes per-user registry keys that add Eltanix's right-click submenu and an Explorer
 * navigation-pane folder, and deletes them again. Register first writes the two top-level verb
 * entries, then the four subcommands through Verb, then the navigation pane entry. That entry is
 * either Eltanix's own CLSID handler or, when the system already lists one for the sync root, a
 * call to RemoveNavigationPane. Unregister deletes the verb keys and, given a sync root id, the
 * same navigation entries. Both paths derive the CLSID from the sync root id through Clsid, so the
 * same id always finds the keys written earlier.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Eltanix.Windows
{
    /// <summary>
    /// What makes Eltanix part of the Windows shell: the right-click verbs for files
    /// that are not cloud files, the pin states, the Files-on-Demand actions, and the
    /// folder in the Explorer navigation pane.
    ///
    /// There is no API that adds a folder to the navigation pane; the keys below are
    /// written by hand. Deleting them removes Eltanix from the shell without touching
    /// anything on the server.
    /// </summary>
    internal static class ShellIntegration
    {
        private const string MenuKey = "Eltanix.ContextMenu";
        private const string Classes = @"Software\Classes\";
        private const string NameSpace = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Desktop\NameSpace\";
        private const string HideIcons = @"Software\Microsoft\Windows\CurrentVersion\Explorer\HideDesktopIcons\NewStartPanel";

        public static void Register(string syncRootId, string root, string exe)
        {
            try
            {
                // Trimming first makes the query below end in exactly one backslash, so
                // C:\Data\Eltanix\ and C:\Data\Eltanix produce the same rule.
                root = root.TrimEnd('\\');

                // Verbs on every file and folder outside the cloud folder.
                var applies = "System.ItemPathDisplay:~<\"" + root + "\\\"";
                // The * key covers files of every type and Directory covers folders; both point to
                // the same submenu under MenuKey.
                foreach (var s in new[] { @"*\shell\Eltanix", @"Directory\shell\Eltanix" })
                {
                    using (var k = Registry.CurrentUser.CreateSubKey(Classes + s))
                    {
                        k.SetValue("MUIVerb", "Eltanix");
                        k.SetValue("Icon", "\"" + exe + "\",0");
                        k.SetValue("ExtendedSubCommandsKey", MenuKey);
                        // AppliesTo uses the search starts-with operator on the display path: with
                        // root C:\Data\Eltanix, the item C:\Data\Eltanix\a.txt matches, but
                        // the root folder itself does not, because it lacks the trailing
                        // backslash.
                        k.SetValue("AppliesTo", applies);
                    }
                }

                // Each verb runs the executable with one of the flags in Commands, followed by the
                // selected item's path.
                Verb("1online", "Nur online verfügbar", exe, "--online");
                Verb("2keep", "Immer lokal verfügbar machen", exe, "--keep");
                Verb("3free", "Lokalen Speicherplatz freigeben", exe, "--free");
                Verb("4web", "Im Browser öffnen", exe, "--web", separatorBefore: true);

                NavigationPane(syncRootId, root, exe);
            }
            catch (Exception ex)
            {
                // Any exception ends registration at the step where it happened, so a failure
                // while writing the verbs also skips the navigation pane; it is only logged and
                // never reaches the caller.
                Log.Warn("Explorer-Einbindung: " + ex.Message);
            }
        }

        private static void Verb(string key, string label, string exe, string arg, bool separatorBefore = false)
        {
            using (var k = Registry.CurrentUser.CreateSubKey(Classes + MenuKey + @"\shell\" + key))
            {
                k.SetValue("MUIVerb", label);
                if (separatorBefore) k.SetValue("CommandFlags", 0x20, RegistryValueKind.DWord); // ECF_SEPARATORBEFORE
                // The command key's default value is the full command line; Explorer replaces %1
                // with the clicked item's path, and the quotes keep a path with spaces as one
                // argument.
                using (var c = k.CreateSubKey("command")) c.SetValue("", "\"" + exe + "\" " + arg + " \"%1\"");
            }
        }

        /// <summary>
        /// A folder only appears in the navigation pane when it is backed by a CLSID. If the
        /// system has already registered one for the sync root, Eltanix's own entry is
        /// removed; otherwise Eltanix writes its own handler.
        /// </summary>
        private static void NavigationPane(string syncRootId, string root, string exe)
        {
            var clsid = Clsid(syncRootId);
            var system = false;
            // A failure reading the machine key is treated like a missing entry, so Eltanix then
            // writes its own handler.
            try
            {
                using (var k = Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\SyncRootManager\" + syncRootId))
                    system = (k?.GetValue("NamespaceCLSID") as string) is string s && s.Length > 0;
            }
            catch (Exception) { }

            // When the system entry exists, any handler Eltanix wrote earlier is deleted rather
            // than rewritten.
            if (system)
            {
                RemoveNavigationPane(syncRootId);
                return;
            }

            // The handler is written before the NameSpace entry that points at it.
            using (var k = Registry.CurrentUser.CreateSubKey(Classes + @"CLSID\" + clsid))
            {
                k.SetValue("", "Eltanix");
                k.SetValue("System.IsPinnedToNameSpaceTree", 1, RegistryValueKind.DWord);
                k.SetValue("SortOrderIndex", 0x42, RegistryValueKind.DWord);

                using (var i = k.CreateSubKey("DefaultIcon")) i.SetValue("", "\"" + exe + "\",0");

                using (var i = k.CreateSubKey("InProcServer32"))
                    i.SetValue("", @"%SystemRoot%\system32\shell32.dll", RegistryValueKind.ExpandString);

                using (var i = k.CreateSubKey("Instance"))
                {
                    i.SetValue("CLSID", "{0E5AAE11-A475-4c5b-AB00-C66DE400274E}");
                    using (var p = i.CreateSubKey("InitPropertyBag"))
                    {
                        // FILE_ATTRIBUTE_READONLY | FILE_ATTRIBUTE_DIRECTORY
                        p.SetValue("Attributes", 0x11, RegistryValueKind.DWord);
                        // TargetFolderPath is the trimmed root, the folder this entry opens.
                        p.SetValue("TargetFolderPath", root, RegistryValueKind.ExpandString);
                    }
                }

                using (var i = k.CreateSubKey("ShellFolder"))
                {
                    i.SetValue("FolderValueFlags", 0x28, RegistryValueKind.DWord);
                    i.SetValue("Attributes", unchecked((int)0xF080004D), RegistryValueKind.DWord);
                }
            }

            using (var k = Registry.CurrentUser.CreateSubKey(NameSpace + clsid)) k.SetValue("", "Eltanix");

            // A value of 1 under NewStartPanel keeps the same CLSID off the desktop, so it shows
            // only in the navigation pane.
            using (var k = Registry.CurrentUser.CreateSubKey(HideIcons))
                k.SetValue(clsid, 1, RegistryValueKind.DWord);
        }

        private static void RemoveNavigationPane(string syncRootId)
        {
            var clsid = Clsid(syncRootId);
            // Each delete has its own try, so one failure does not stop the others, and passing
            // false keeps a missing key from throwing.
            try { Registry.CurrentUser.DeleteSubKeyTree(Classes + @"CLSID\" + clsid, false); } catch (Exception) { }
            try { Registry.CurrentUser.DeleteSubKeyTree(NameSpace + clsid, false); } catch (Exception) { }
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(HideIcons, true)) k?.DeleteValue(clsid, false);
            }
            catch (Exception) { }
        }

        public static void Unregister(string syncRootId)
        {
            foreach (var s in new[] { @"*\shell\Eltanix", @"Directory\shell\Eltanix", MenuKey })
                try { Registry.CurrentUser.DeleteSubKeyTree(Classes + s, false); } catch (Exception) { }
            // With a null id, only the context-menu keys are removed.
            if (syncRootId != null) RemoveNavigationPane(syncRootId);
        }

        private static string Clsid(string syncRootId)
        {
            // A GUID that is stable for this sync root, namespaced to Eltanix so it cannot
            // collide with anyone else's.
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                // The zero byte separates the fixed prefix from the id, and the first 16 bytes of
                // the SHA-256 digest become the GUID.
                var bytes = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes("eltanix-namespace\0" + syncRootId));
                var guid = new byte[16];
                Array.Copy(bytes, guid, 16);
                // Guid(byte[]) reads the third group little-endian, so byte 7 is that group's high
                // byte and the version digit appears first in it.
                guid[7] = (byte)((guid[7] & 0x0F) | 0x50); // version 5
                // Sets the top two bits of byte 8 to 10, the standard variant marker.
                guid[8] = (byte)((guid[8] & 0x3F) | 0x80);
                // The braced, upper-case form serves both as the CLSID key name and as the
                // HideDesktopIcons value name.
                return new Guid(guid).ToString("B").ToUpperInvariant();
            }
        }

        /// <summary>
        /// The flags the verbs pass on the command line, in the same order as the verbs.
        /// </summary>
        public static readonly string[] Commands = { "--online", "--keep", "--free", "--web" };
    }
}
