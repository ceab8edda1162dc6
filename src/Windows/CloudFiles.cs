/*
 * Links a local folder to the Windows cloud-files support as a sync root, turns server items into
 * placeholders and answers the system's fetch-data requests by streaming bytes from a hydrator
 * back through CfExecute. The constructor registers the root on a task with a 30-second wait,
 * builds an unmanaged callback table and connects. With connect=false none of that happens, and
 * the instance only serves local placeholder calls. Each fetch runs on the thread pool and is
 * keyed by transfer and request key in a concurrent map, so the cancel callback can stop it and
 * Dispose can cancel them all. Convert, Update, Dehydrate, SetPin and Revert each work on a handle
 * from CfOpenFileWithOplock that is closed when the call ends.
 */
namespace Eltanix.Windows;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Cloud Files API: Windows verwaltet den Zustand (Inhalt angezeigt, angeheftet),
/// ladet fehlende Fassungen bei Bedarf.
/// </summary>
internal sealed class CloudFiles : IPlaceholders, IDisposable
{
    /// <summary>
    /// Attribute bits read from find data in List, tested on the pinned state in Update, and
    /// written by Meta.
    /// </summary>
    private const uint FA_DIRECTORY = 0x10;
    private const uint FA_NORMAL = 0x80;
    private const uint FA_REPARSE_POINT = 0x400;
    private const uint FA_PINNED = 0x80000;
    private const uint FA_UNPINNED = 0x100000;
    private const uint FA_RECALL_ON_DATA_ACCESS = 0x400000;
    /// <summary>
    /// Bits of the value CfGetPlaceholderStateFromAttributeTag returns; List checks for INVALID
    /// before it tests any bit.
    /// </summary>
    private const uint CF_PLACEHOLDER_STATE_PLACEHOLDER = 1;
    private const uint CF_PLACEHOLDER_STATE_IN_SYNC = 8;
    private const uint CF_PLACEHOLDER_STATE_PARTIAL = 16;
    private const uint CF_PLACEHOLDER_STATE_INVALID = 0xFFFFFFFF;
    /// <summary>
    /// Callback types for the registration table; the NONE entry ends the table.
    /// </summary>
    private const int CF_CALLBACK_TYPE_FETCH_DATA = 0;
    private const int CF_CALLBACK_TYPE_CANCEL_FETCH_DATA = 2;
    private const int CF_CALLBACK_TYPE_NONE = -1;
    private const int CF_CONNECT_FLAG_REQUIRE_FULL_FILE_PATH = 4;
    private const int CF_CONNECT_FLAG_BLOCK_SELF_IMPLICIT_HYDRATION = 8;
    private const int CF_OPERATION_TYPE_TRANSFER_DATA = 0;
    private const uint CF_PLACEHOLDER_CREATE_FLAG_DISABLE_ON_DEMAND_POPULATION = 1;
    private const uint CF_PLACEHOLDER_CREATE_FLAG_MARK_IN_SYNC = 2;
    private const int CF_CONVERT_FLAG_MARK_IN_SYNC = 1;
    private const int CF_UPDATE_FLAG_MARK_IN_SYNC = 2;
    private const int CF_UPDATE_FLAG_DEHYDRATE = 4;
    private const int CF_OPEN_FILE_FLAG_NONE = 0;
    private const int CF_OPEN_FILE_FLAG_EXCLUSIVE = 1;
    private const int CF_IN_SYNC_STATE_IN_SYNC = 1;
    private const int CF_SET_PIN_FLAG_RECURSE = 1;
    /// <summary>
    /// Completion statuses that Fail hands to Windows; FetchData maps each HydrateException code to
    /// one of them.
    /// </summary>
    private const uint STATUS_CLOUD_FILE_UNSUCCESSFUL = 0xC000CF12;
    private const uint STATUS_CLOUD_FILE_NETWORK_UNAVAILABLE = 0xC000CF11;
    private const uint STATUS_CLOUD_FILE_NOT_IN_SYNC = 0xC000CF08;
    private const uint STATUS_CLOUD_FILE_INVALID_REQUEST = 0xC000CF0B;
    private const uint STATUS_CLOUD_FILE_VALIDATION_FAILED = 0xC000CF0E;
    /// <summary>
    /// Mode set once for the whole process in the constructor.
    /// </summary>
    private const sbyte PHCM_EXPOSE_PLACEHOLDERS = 2;

    private readonly Config _cfg;
    private readonly Hydrator _hydrator;
    private readonly string _root;
    private readonly string _id;
    /// <summary>
    /// The two delegates are held in fields so they stay reachable while native code keeps the
    /// function pointers made from them.
    /// </summary>
    private readonly CfCallback _onFetch;
    private readonly CfCallback _onCancel;
    /// <summary>
    /// Unmanaged callback table; it is freed when the connect fails or in Dispose.
    /// </summary>
    private IntPtr _table;
    /// <summary>
    /// Connection key from CfConnectSyncRoot, later passed to CfDisconnectSyncRoot.
    /// </summary>
    private long _key;
    private bool _connected;
    /// <summary>
    /// Set only when the instance is built with connect=false; Dispose then skips the disconnect.
    /// </summary>
    private bool _offline;
    /// <summary>
    /// Cached size of CF_OPERATION_INFO, where zero means not yet computed; Transfer lowers it to
    /// the size without RequestKey once that smaller size has worked.
    /// </summary>
    private static int _opInfoSize;
    /// <summary>
    /// Running fetches keyed by (TransferKey, RequestKey); FetchData adds an entry, its task
    /// removes it, and OnCancelFetch and Dispose cancel through it.
    /// </summary>
    private readonly ConcurrentDictionary<(long, long), CancellationTokenSource> _transfers = new ConcurrentDictionary<(long, long), CancellationTokenSource>();

    [DllImport("cldapi.dll", EntryPoint="CfConnectSyncRoot", CharSet=CharSet.Unicode)]
    private static extern int CfConnectSyncRoot(string path, IntPtr table, IntPtr ctx, int flags, out long key);
    [DllImport("cldapi.dll", EntryPoint="CfDisconnectSyncRoot")] private static extern int CfDisconnectSyncRoot(long key);
    [DllImport("cldapi.dll", EntryPoint="CfExecute")] private static extern int CfExecute(ref CF_OPERATION_INFO info, IntPtr parameters);
    [DllImport("cldapi.dll", EntryPoint="CfCreatePlaceholders", CharSet=CharSet.Unicode)]
    private static extern int CfCreatePlaceholders(string baseDir, ref CF_PLACEHOLDER_CREATE_INFO info, uint count, int flags, out uint processed);
    [DllImport("cldapi.dll", EntryPoint="CfConvertToPlaceholder")]
    private static extern int CfConvertToPlaceholder(IntPtr h, byte[] identity, uint len, int flags, IntPtr usn, IntPtr overlapped);
    [DllImport("cldapi.dll", EntryPoint="CfUpdatePlaceholder")]
    private static extern int CfUpdatePlaceholder(IntPtr h, ref CF_FS_METADATA meta, byte[] identity, uint len, IntPtr ranges, uint rangeCount, int flags, IntPtr usn, IntPtr overlapped);
    /// <summary>
    /// Second binding of the same entry point with a pointer for the metadata, so Update can pass
    /// none.
    /// </summary>
    [DllImport("cldapi.dll", EntryPoint="CfUpdatePlaceholder")]
    private static extern int CfUpdatePlaceholderNoMeta(IntPtr h, IntPtr meta, byte[] identity, uint len, IntPtr ranges, uint rangeCount, int flags, IntPtr usn, IntPtr overlapped);
    [DllImport("cldapi.dll", EntryPoint="CfHydratePlaceholder")]
    private static extern int CfHydratePlaceholder(IntPtr h, long offset, long length, int flags, IntPtr overlapped);
    [DllImport("cldapi.dll", EntryPoint="CfDehydratePlaceholder")]
    private static extern int CfDehydratePlaceholder(IntPtr h, long offset, long length, int flags, IntPtr overlapped);
    [DllImport("cldapi.dll", EntryPoint="CfSetPinState")]
    private static extern int CfSetPinState(IntPtr h, int pin, int flags, IntPtr overlapped);
    [DllImport("cldapi.dll", EntryPoint="CfSetInSyncState")]
    private static extern int CfSetInSyncState(IntPtr h, int state, int flags, IntPtr usn);
    [DllImport("cldapi.dll", EntryPoint="CfRevertPlaceholder")]
    private static extern int CfRevertPlaceholder(IntPtr h, int flags, IntPtr overlapped);
    [DllImport("cldapi.dll", EntryPoint="CfGetPlaceholderInfo")]
    private static extern int CfGetPlaceholderInfo(IntPtr h, int infoClass, byte[] buffer, uint len, out uint returned);
    [DllImport("cldapi.dll", EntryPoint="CfGetPlaceholderStateFromAttributeTag")]
    private static extern uint CfGetPlaceholderStateFromAttributeTag(uint attributes, uint reparseTag);
    [DllImport("cldapi.dll", EntryPoint="CfOpenFileWithOplock", CharSet=CharSet.Unicode)]
    private static extern int CfOpenFileWithOplock(string path, int flags, out IntPtr protectedHandle);
    [DllImport("cldapi.dll", EntryPoint="CfCloseHandle")]
    private static extern void CfCloseHandle(IntPtr protectedHandle);
    [DllImport("ntdll.dll", EntryPoint="RtlSetProcessPlaceholderCompatibilityMode")]
    private static extern sbyte RtlSetProcessPlaceholderCompatibilityMode(sbyte mode);

    [DllImport("kernel32.dll", EntryPoint="CreateFileW", CharSet=CharSet.Unicode, SetLastError=true)]
    private static extern SafeFileHandle CreateFileW(string name, uint access, uint share, IntPtr sec, uint disposition, uint flags, IntPtr template);
    [DllImport("kernel32.dll", EntryPoint="FindFirstFileExW", CharSet=CharSet.Unicode, SetLastError=true)]
    private static extern IntPtr FindFirstFileExW(string name, int infoLevel, IntPtr findData, int searchOp, IntPtr filter, int flags);
    [DllImport("kernel32.dll", EntryPoint="FindNextFileW", CharSet=CharSet.Unicode, SetLastError=true)]
    private static extern bool FindNextFileW(IntPtr h, IntPtr findData);
    [DllImport("kernel32.dll", EntryPoint="FindClose")] private static extern bool FindClose(IntPtr h);

    /// <summary>
    /// Also true in the offline mode, because the constructor sets _connected there too.
    /// </summary>
    public bool Enabled => _connected;

    /// <summary>
    /// Build 17763 is the version named in the constructor's error message.
    /// </summary>
    public static bool Supported =>
        Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major >= 10
        && Environment.OSVersion.Version.Build >= 17763;

    /// <summary>
    /// The id is the server host without '!' (the character IdPrefix puts between its parts), a
    /// dash, then RootId. For a 20-character host and RootId 42 the id is 23 characters and stays
    /// as is. Past 60 characters it becomes the first 32 hex characters of the SHA-256 of its UTF-8
    /// bytes.
    /// </summary>
    public static string SyncRootId(Config cfg) {
        string id = new Uri(cfg.Server).Host.Replace("!", "") + "-" + cfg.RootId.ToString();
        if (id.Length > 60) id = Crypto.Sha256Hex(System.Text.Encoding.UTF8.GetBytes(id)).Substring(0, 32);
        return IdPrefix + id;
    }

    /// <summary>
    /// Holds the current Windows user's SID, so each user on the machine gets their own ids.
    /// </summary>
    public static string IdPrefix => "Eltanix!" + WindowsIdentity.GetCurrent().User.Value + "!";

    public string Description { get; private set; } = "Cloud Files API";

    public CloudFiles(Config cfg, Hydrator hydrator, string exePath, bool connect = true) {
        if (!Supported) throw new NotSupportedException("Windows 10 Version 1809 oder neuer nötig");
        _cfg = cfg;
        _hydrator = hydrator;
        _root = Path.GetFullPath(cfg.LocalRoot).TrimEnd('\\');
        _id = SyncRootId(cfg);
        // Any exception from this call is ignored, so construction goes on without the mode.
        try { RtlSetProcessPlaceholderCompatibilityMode(PHCM_EXPOSE_PLACEHOLDERS); } catch (Exception) { }
        // The offline instance registers nothing, creates no folder and has no callbacks.
        if (!connect) {
            _connected = true; _offline = true;
            Description = "nur Aufräumen";
            return;
        }
        Directory.CreateDirectory(_root);
        // Registration runs on a task so that the wait can be bounded; on a timeout the task is
        // not stopped.
        Task reg = Task.Run(() => {
            SyncRoots.Register(_id, _root, exePath, "1.3.0", cfg.Server.TrimEnd('/') + "/files?view=trash");
        });
        try {
            if (!reg.Wait(TimeSpan.FromSeconds(30)))
                throw new TimeoutException("Windows hat die Anmeldung des Sync-Ordners nicht innerhalb von 30 s bestätigt");
        } catch (AggregateException ae) {
            Exception inner = ae.InnerException ?? ae;
            throw new IOException("Sync-Ordner bei Windows anmelden: " + inner.GetType().Name + " 0x" + inner.HResult.ToString("X8") + " " + inner.Message, inner);
        }
        Log.Info("Sync-Ordner bei Windows registriert (" + _id + ")");

        _onFetch = OnFetchData;
        _onCancel = OnCancelFetch;
        // The entry with the NONE type and a zero pointer marks the end of the table.
        var regs = new[] {
            new CF_CALLBACK_REGISTRATION { Type = CF_CALLBACK_TYPE_FETCH_DATA, Callback = Marshal.GetFunctionPointerForDelegate(_onFetch) },
            new CF_CALLBACK_REGISTRATION { Type = CF_CALLBACK_TYPE_CANCEL_FETCH_DATA, Callback = Marshal.GetFunctionPointerForDelegate(_onCancel) },
            new CF_CALLBACK_REGISTRATION { Type = CF_CALLBACK_TYPE_NONE, Callback = IntPtr.Zero },
        };
        // The entries are copied one after another into a single HGlobal block of three entries.
        // The block has to stay allocated for as long as the root is connected.
        int size = Marshal.SizeOf(typeof(CF_CALLBACK_REGISTRATION));
        _table = Marshal.AllocHGlobal(size * regs.Length);
        for (int i = 0; i < regs.Length; i++) Marshal.StructureToPtr(regs[i], _table + i * size, false);

        // Connects first with the flag that blocks self-triggered hydration. If that returns a
        // negative HRESULT, it tries once more with only the full-path flag.
        int hr = CfConnectSyncRoot(_root, _table, IntPtr.Zero,
            CF_CONNECT_FLAG_REQUIRE_FULL_FILE_PATH | CF_CONNECT_FLAG_BLOCK_SELF_IMPLICIT_HYDRATION, out _key);
        if (hr < 0) hr = CfConnectSyncRoot(_root, _table, IntPtr.Zero, CF_CONNECT_FLAG_REQUIRE_FULL_FILE_PATH, out _key);
        // When both tries fail, the table is freed before Check throws, because Dispose will not
        // see a connected instance.
        if (hr < 0) { Marshal.FreeHGlobal(_table); _table = IntPtr.Zero; }
        Check(hr, "Sync-Ordner verbinden");
        _connected = true;
        Log.Info("Sync-Ordner bei Windows angemeldet: " + _root);
    }

    /// <summary>
    /// Negative HRESULTs become an IOException with the code in hex and the system text; zero and
    /// positive values pass.
    /// </summary>
    private static void Check(int hr, string what) {
        if (hr >= 0) return;
        string msg = Marshal.GetExceptionForHR(hr)?.Message ?? "";
        throw new IOException(what + ": 0x" + hr.ToString("X8") + " " + msg, hr);
    }

    /// <summary>
    /// Paths of 240 or more characters get the \\?\ prefix unless they already have it; shorter
    /// paths are left as they are.
    /// </summary>
    private static string Long(string p) =>
        p.Length < 240 || p.StartsWith("\\\\?\\") ? p : "\\\\?\\" + p;

    // WIN32_FIND_DATAW: dwFileAttributes 0, ftCreationTime 4, ftLastWriteTime 20,
    // nFileSizeHigh 28, nFileSizeLow 32, dwReserved0 36. cFileName 44.
    public System.Collections.Generic.List<ScanEntry> List(string dir) {
        // Every entry of dir is read through one 1024-byte unmanaged buffer that each
        // FindNextFileW call overwrites; the field offsets are in the comment above.
        var e = new System.Collections.Generic.List<ScanEntry>();
        IntPtr d = Marshal.AllocHGlobal(1024);
        try {
            IntPtr h = FindFirstFileExW(Long(Path.Combine(dir, "*")), 1 /*FindExInfoBasic*/, d, 0, IntPtr.Zero, 2 /*LargeFetch*/);
            // Two error codes give an empty list; any other failure throws.
            if (h == (IntPtr)(-1)) { int err = Marshal.GetLastWin32Error(); if (err==2||err==18) return e; throw new IOException(dir+": Fehler "+err); }
            try { do {
                uint attrs = (uint)Marshal.ReadInt32(d, 0);
                // ftLastWriteTime is rebuilt from its two 32-bit halves. The low half is cast to
                // uint so it is not sign-extended: 0xFFFFFFFF stays 4294967295 instead of becoming
                // -1.
                long mtime = (uint)Marshal.ReadInt32(d, 20) | ((long)Marshal.ReadInt32(d, 24) << 32);
                // The high size word sits at 28 and the low one at 32; they are joined below. The
                // reparse tag is read from dwReserved0.
                long size = (uint)Marshal.ReadInt32(d, 28); long lo = (uint)Marshal.ReadInt32(d, 32); uint tag = (uint)Marshal.ReadInt32(d, 36);
                string name = Marshal.PtrToStringUni(d+44);
                // Inside do-while, continue jumps to the loop condition, so FindNextFileW still
                // moves to the next entry.
                if (name=="."||name=="..") continue;
                var f = new ScanEntry { Name=name, Attributes=(FileAttributes)attrs, IsDir=(attrs&FA_DIRECTORY)!=0,
                    Size=(size<<32)|lo, MtimeTicks=DateTime.FromFileTimeUtc(mtime).Ticks };
                bool reparse = (attrs & FA_REPARSE_POINT) != 0;
                // The mask clears bits 12 to 15 of the tag, so tags that differ only there match
                // the same value.
                bool projection = (tag & 0xFFFF0FFF) == 0x9000001A;
                // Reparse points with any other tag count as foreign links and get no placeholder
                // state and no pin state.
                f.ForeignLink = reparse && !projection;
                if (!f.ForeignLink) {
                    // Entries that are not reparse points are looked up with tag 0.
                    uint st = CfGetPlaceholderStateFromAttributeTag(attrs, reparse ? tag : 0);
                    if (st != CF_PLACEHOLDER_STATE_INVALID && (st & CF_PLACEHOLDER_STATE_PLACEHOLDER) != 0) {
                        f.Placeholder = true;
                        f.InSync = (st & CF_PLACEHOLDER_STATE_IN_SYNC) != 0;
                        // A placeholder folder always counts as on disk. A file counts only when
                        // it is not partial and does not have the recall-on-data-access attribute.
                        f.OnDisk = f.IsDir || ((st&CF_PLACEHOLDER_STATE_PARTIAL)==0 && (attrs & FA_RECALL_ON_DATA_ACCESS)==0);
                    }
                    // When both pin bits are set, Pinned wins.
                    f.Pin = (attrs & FA_PINNED) != 0 ? PinState.Pinned : (attrs & FA_UNPINNED) != 0 ? PinState.Unpinned : PinState.Unspecified;
                }
                e.Add(f);
            } while (FindNextFileW(h, d)); }
            finally { FindClose(h); }
        } finally { Marshal.FreeHGlobal(d); }
        return e;
    }

    /// <summary>
    /// An Mtime of zero or less is replaced by the current time. The Unix seconds are turned into a
    /// FILETIME that is used for all four times. With keepAttributes the attributes are passed as
    /// 0, and folders always get size 0.
    /// </summary>
    private static CF_FS_METADATA Meta(RemoteItem r, bool dir, bool keepAttributes = false) {
        long secs = r.Mtime <= 0 ? DateTimeOffset.UtcNow.ToUnixTimeSeconds() : r.Mtime;
        long ft = DateTimeOffset.FromUnixTimeSeconds(secs).UtcDateTime.ToFileTimeUtc();
        return new CF_FS_METADATA {
            CreationTime = ft, LastAccessTime = ft, LastWriteTime = ft, ChangeTime = ft,
            FileAttributes = keepAttributes ? 0 : dir ? FA_DIRECTORY : FA_NORMAL,
            FileSize = dir ? 0 : r.Size,
        };
    }

    private void Create(string full, RemoteItem r, bool dir) {
        // The identity bytes are pinned so the pointer in the create info stays valid during the
        // native call.
        byte[] identity = PhIdentity.Of(r).Encode();
        GCHandle pin = GCHandle.Alloc(identity, GCHandleType.Pinned);
        try {
            var info = new CF_PLACEHOLDER_CREATE_INFO {
                RelativeFileName = Path.GetFileName(full),
                FsMetadata = Meta(r, dir),
                FileIdentity = pin.AddrOfPinnedObject(),
                FileIdentityLength = (uint)identity.Length,
                Flags = CF_PLACEHOLDER_CREATE_FLAG_MARK_IN_SYNC | (dir ? CF_PLACEHOLDER_CREATE_FLAG_DISABLE_ON_DEMAND_POPULATION : 0),
            };
            // The placeholder is created in the parent folder with just the file name. Both the
            // call's HRESULT and the per-entry Result are checked, because either can report the
            // failure.
            Check(CfCreatePlaceholders(Long(Path.GetDirectoryName(full)), ref info, 1, 0, out _), "Platzhalter anlegen");
            Check(info.Result, "Platzhalter anlegen");
        } finally { pin.Free(); }
    }

    public void CreateFile(string full, RemoteItem r) => Create(full, r, false);
    public void CreateDir(string full, RemoteItem r) => Create(full, r, true);

    /// <summary>
    /// Folders are never opened exclusively, whatever the caller asks. The protected handle is
    /// closed even when f throws.
    /// </summary>
    private static T WithOplock<T>(string full, bool exclusive, Func<IntPtr, T> f) {
        bool isDir = Directory.Exists(full);
        int flags = exclusive && !isDir ? CF_OPEN_FILE_FLAG_EXCLUSIVE : CF_OPEN_FILE_FLAG_NONE;
        Check(CfOpenFileWithOplock(Long(full), flags, out IntPtr h), "Öffnen");
        try { return f(h); }
        finally { CfCloseHandle(h); }
    }

    /// <summary>
    /// Files are converted under an exclusive open, folders under a shared one; the result is
    /// marked in sync.
    /// </summary>
    public void Convert(string full, PhIdentity id, bool isDir) {
        byte[] b = id.Encode();
        WithOplock(full, !isDir, h => {
            Check(CfConvertToPlaceholder(h, b, (uint)b.Length, CF_CONVERT_FLAG_MARK_IN_SYNC, IntPtr.Zero, IntPtr.Zero), "In Platzhalter umwandeln");
            return 0;
        });
    }

    public void Update(string full, PhIdentity id, RemoteItem newContent) {
        byte[] b = id.Encode();
        // With no new content, only the identity is replaced and the item is marked in sync;
        // metadata and data stay as they are.
        if (newContent == null) {
            WithOplock(full, true, h => {
                Check(CfUpdatePlaceholderNoMeta(h, IntPtr.Zero, b, (uint)b.Length, IntPtr.Zero, 0, CF_UPDATE_FLAG_MARK_IN_SYNC, IntPtr.Zero, IntPtr.Zero), "Platzhalter aktualisieren");
                return 0;
            });
            return;
        }
        // Angeheftete Dateien lassen sich nicht entladen: kurz lösen, danach wieder anheften.
        bool pinned = (File.GetAttributes(Long(full)) & (FileAttributes)FA_PINNED) != 0;
        // Pinning is lifted before the dehydrating update, and the finally block pins again even
        // if the update throws.
        if (pinned) SetPin(full, PinState.Unspecified, false);
        try {
            WithOplock(full, true, h => {
                // The in-sync state is set before the update; the result of this call is not
                // checked.
                CfSetInSyncState(h, CF_IN_SYNC_STATE_IN_SYNC, 0, IntPtr.Zero);
                CF_FS_METADATA meta = Meta(newContent, false, true);
                // Writes the new size and times, keeps the attributes, marks the file in sync and
                // drops its local data in the same call.
                Check(CfUpdatePlaceholder(h, ref meta, b, (uint)b.Length, IntPtr.Zero, 0,
                    CF_UPDATE_FLAG_MARK_IN_SYNC | CF_UPDATE_FLAG_DEHYDRATE, IntPtr.Zero, IntPtr.Zero), "Neue Fassung eintragen");
                return 0;
            });
        } finally {
            if (pinned) SetPin(full, PinState.Pinned, false);
        }
    }

    // CF_PLACEHOLDER_BASIC_INFO: FileIdentityLength 24, FileIdentity 28.
    public PhIdentity ReadIdentity(string full) {
        // Opens with read-attributes access and share mode 7 (read, write and delete), without
        // asking for data access.
        using (SafeFileHandle h = CreateFileW(Long(full), 0x80 /*FILE_READ_ATTRIBUTES*/, 7, IntPtr.Zero, 3 /*OPEN_EXISTING*/,
                   0x02200000 /*BACKUP_SEMANTICS|OPEN_REPARSE_POINT*/, IntPtr.Zero)) {
            if (h.IsInvalid) throw new IOException(full + ": Fehler " + Marshal.GetLastWin32Error());
            byte[] buf = new byte[4124];
            // Info class 0 asks for basic info; on a negative result the item is treated as having
            // no identity and null is returned.
            if (CfGetPlaceholderInfo(h.DangerousGetHandle(), 0, buf, (uint)buf.Length, out _) < 0) return null;
            int len = BitConverter.ToInt32(buf, 24);
            // The length must be positive and fit in the buffer after offset 28: a length of 100
            // needs 128 bytes, which fits in 4124.
            if (len <= 0 || 28 + len > buf.Length) return null;
            byte[] identity = new byte[len];
            Buffer.BlockCopy(buf, 28, identity, 0, len);
            return PhIdentity.Decode(identity);
        }
    }

    /// <summary>
    /// Cancellation is checked only before the call; once CfHydratePlaceholder is running, the
    /// token has no effect.
    /// </summary>
    public void Hydrate(string full, CancellationToken ct) {
        ct.ThrowIfCancellationRequested();
        using (SafeFileHandle h = CreateFileW(Long(full), 0x80000000 /*GENERIC_READ*/, 7, IntPtr.Zero, 3 /*OPEN_EXISTING*/, 0, IntPtr.Zero)) {
            if (h.IsInvalid) throw new IOException(full + ": Fehler " + Marshal.GetLastWin32Error());
            // Offset 0 and length -1 are passed for the whole file.
            Check(CfHydratePlaceholder(h.DangerousGetHandle(), 0, -1, 0, IntPtr.Zero), "Laden");
        }
    }

    /// <summary>
    /// Returns false when the open throws an IOException or the dehydrate returns a negative
    /// HRESULT; the in-sync call's result is ignored.
    /// </summary>
    public bool Dehydrate(string full) {
        try {
            return WithOplock(full, true, h => {
                CfSetInSyncState(h, CF_IN_SYNC_STATE_IN_SYNC, 0, IntPtr.Zero);
                return CfDehydratePlaceholder(h, 0, -1, 0, IntPtr.Zero) >= 0;
            });
        } catch (IOException) { return false; }
    }

    /// <summary>
    /// PinState is cast to int unchanged, so its values must match the native pin-state numbers. A
    /// shared open is used, so pinning works on folders and on files in use.
    /// </summary>
    public void SetPin(string full, PinState pin, bool recurse) {
        WithOplock(full, false, h => {
            Check(CfSetPinState(h, (int)pin, recurse ? CF_SET_PIN_FLAG_RECURSE : 0, IntPtr.Zero), "Anheften");
            return 0;
        });
    }

    public void Revert(string full) {
        WithOplock(full, false, h => {
            Check(CfRevertPlaceholder(h, 0, IntPtr.Zero), "Zurückwandeln");
            return 0;
        });
    }

    /// <summary>
    /// Native code calls this, so every exception is caught and logged here; a logging failure is
    /// swallowed too.
    /// </summary>
    private void OnFetchData(IntPtr infoPtr, IntPtr paramsPtr) {
        try { FetchData(infoPtr, paramsPtr); }
        catch (Exception ex) {
            try { Log.Error("Anfrage von Windows: " + ex.Message); } catch (Exception) { }
        }
    }

    // CF_CALLBACK_PARAMETERS.FetchData: RequiredFileOffset 16, RequiredLength 24.
    private void FetchData(IntPtr infoPtr, IntPtr paramsPtr) {
        // The request offset and length are read from the parameter block at the offsets given
        // above.
        var info = (CF_CALLBACK_INFO)Marshal.PtrToStructure(infoPtr, typeof(CF_CALLBACK_INFO));
        long reqOffset = Marshal.ReadInt64(paramsPtr, 16);
        long reqLength = Marshal.ReadInt64(paramsPtr, 24);
        // A length of zero gives an empty array, which then fails to decode and is answered as an
        // invalid request.
        byte[] raw = new byte[(int)info.FileIdentityLength];
        if (info.FileIdentityLength > 0) Marshal.Copy(info.FileIdentity, raw, 0, raw.Length);
        string display = info.NormalizedPath != IntPtr.Zero ? Path.GetFileName(Marshal.PtrToStringUni(info.NormalizedPath)) : "?";
        var req = new Req { Conn = info.ConnectionKey, Transfer = info.TransferKey, Request = info.RequestKey, Offset = reqOffset, Length = reqLength };
        PhIdentity id = null;
        try { id = PhIdentity.Decode(raw); } catch (Exception) { }
        if (id == null) { Fail(req, STATUS_CLOUD_FILE_INVALID_REQUEST); return; }
        // When the size in the identity differs from the size Windows reports for the placeholder,
        // the request fails as not in sync instead of serving data of the wrong length.
        if (id.Size != info.FileSize) {
            Log.Warn(display + ": Größe im Platzhalter weicht ab – Abgleich folgt, dann bitte erneut öffnen.");
            Fail(req, STATUS_CLOUD_FILE_NOT_IN_SYNC);
            return;
        }
        // The token source is stored before the task starts, so a cancel that arrives at once can
        // still find it. FetchData returns to Windows right away, and the data follows through
        // Transfer.
        var cts = new CancellationTokenSource();
        var key = (req.Transfer, req.Request);
        _transfers[key] = cts;
        Task.Run(async () => {
            try {
                // The logged size is capped at what is left in the file: size 1000, offset 800 and
                // length 4096 log 200 bytes.
                Log.Info("Öffnen: lade " + display + " (" + SyncEngine.Size(Math.Min(reqLength, id.Size - reqOffset)) + ")");
                // Each chunk is sent with status 0 through Transfer, which throws if CfExecute
                // fails. That exception ends up in the general catch and fails the request.
                await _hydrator.FetchAsync(display, id, reqOffset, reqLength,
                    (buf, n, at) => Transfer(req, buf, n, at, 0), cts.Token).ConfigureAwait(false);
            } catch (HydrateException ex) {
                Log.Warn(display + ": " + ex.Message);
                Fail(req, ex.Code == "offline" ? STATUS_CLOUD_FILE_NETWORK_UNAVAILABLE
                        : ex.Code == "changed" ? STATUS_CLOUD_FILE_NOT_IN_SYNC
                        : ex.Code == "checksum" ? STATUS_CLOUD_FILE_VALIDATION_FAILED
                        : STATUS_CLOUD_FILE_UNSUCCESSFUL);
            } catch (OperationCanceledException) {
                Log.Info(display + ": Laden abgebrochen");
            } catch (Exception ex) {
                Log.Warn(display + ": Laden fehlgeschlagen – " + ex.Message);
                Fail(req, STATUS_CLOUD_FILE_UNSUCCESSFUL);
            } finally {
                // The map entry is removed before the token source is disposed.
                _transfers.TryRemove(key, out _);
                cts.Dispose();
            }
        });
    }

    /// <summary>
    /// Requests that are not in the map are ignored, and all exceptions are swallowed, because
    /// native code is the caller.
    /// </summary>
    private void OnCancelFetch(IntPtr infoPtr, IntPtr paramsPtr) {
        try {
            var info = (CF_CALLBACK_INFO)Marshal.PtrToStructure(infoPtr, typeof(CF_CALLBACK_INFO));
            if (_transfers.TryGetValue((info.TransferKey, info.RequestKey), out CancellationTokenSource cts)) cts.Cancel();
        } catch (Exception) { }
    }

    private static int OpInfoSize {
        get {
            // Computed on first use; Transfer may later replace the cached value with the smaller
            // size.
            if (_opInfoSize == 0) _opInfoSize = Marshal.SizeOf(typeof(CF_OPERATION_INFO));
            return _opInfoSize;
        }
    }

    // CF_OPERATION_PARAMETERS.TransferData: ParamSize 0, CompletionStatus 12, Buffer 16, Offset 24, Length 32.
    private void Transfer(Req r, byte[] buf, long n, long at, uint status) {
        // A null buffer means a status-only reply from Fail, so nothing is pinned and a zero
        // pointer is written.
        GCHandle pin = buf == null ? default(GCHandle) : GCHandle.Alloc(buf, GCHandleType.Pinned);
        IntPtr p = Marshal.AllocHGlobal(48);
        try {
            // The 48-byte block is zeroed, then ParamSize 40, the status, the buffer, the offset
            // and the length are written at the offsets above.
            for (int i = 0; i < 48; i += 8) Marshal.WriteInt64(p, i, 0);
            Marshal.WriteInt32(p, 0, 40);
            Marshal.WriteInt32(p, 12, (int)status);
            Marshal.WriteIntPtr(p, 16, buf != null ? pin.AddrOfPinnedObject() : IntPtr.Zero);
            Marshal.WriteInt64(p, 24, at);
            Marshal.WriteInt64(p, 32, n);
            var op = new CF_OPERATION_INFO { StructSize = OpInfoSize, Type = CF_OPERATION_TYPE_TRANSFER_DATA,
                ConnectionKey = r.Conn, TransferKey = r.Transfer, RequestKey = r.Request };
            int hr = CfExecute(ref op, p);
            // Ältere Windows-Fassungen kennen RequestKey nicht und lehnen die größere Struktur ab.
            if (hr == unchecked((int)0x80070057) && OpInfoSize > OpInfoSizeWithoutRequestKey && r.Request == 0) {
                op.StructSize = OpInfoSizeWithoutRequestKey;
                hr = CfExecute(ref op, p);
                if (hr >= 0) _opInfoSize = OpInfoSizeWithoutRequestKey;
            }
            // Only data transfers (status 0) throw on failure; failure replies return silently.
            if (status == 0) Check(hr, "Daten übergeben");
        } finally {
            Marshal.FreeHGlobal(p);
            if (buf != null) pin.Free();
        }
    }

    private void Fail(Req r, uint status) {
        // A negative requested length is sent as 0, and any exception is swallowed so that a
        // failure reply cannot throw out of a catch block.
        try { Transfer(r, null, Math.Max(0, r.Length), r.Offset, status); } catch (Exception) { }
    }

    public void Dispose() {
        // Offline or already disposed instances only clear the flag; a second Dispose does
        // nothing.
        if (!_connected || _offline) { _connected = false; return; }
        // Running fetches are cancelled before disconnecting. The table is freed only after the
        // disconnect call.
        foreach (var cts in _transfers.Values) {
            try { cts.Cancel(); } catch (Exception) { }
        }
        try { CfDisconnectSyncRoot(_key); } catch (Exception) { }
        if (_table != IntPtr.Zero) { Marshal.FreeHGlobal(_table); _table = IntPtr.Zero; }
        _connected = false;
    }

    /// <summary>
    /// RequestKey's byte offset, which is the struct size without that field; Transfer uses it as
    /// the fallback size.
    /// </summary>
    private static readonly int OpInfoSizeWithoutRequestKey = (int)Marshal.OffsetOf(typeof(CF_OPERATION_INFO), "RequestKey");

    /// <summary>
    /// Keys and the requested range copied out of the callback info, so the fetch task does not
    /// depend on the native pointers after the callback returns.
    /// </summary>
    private sealed class Req {
        public long Conn;
        public long Transfer;
        public long Request;
        public long Offset;
        public long Length;
    }

    /// <summary>
    /// Read with PtrToStructure in sequential layout, so field order and types must follow the
    /// native struct exactly.
    /// </summary>
    private struct CF_CALLBACK_INFO {
        public int StructSize;
        public long ConnectionKey;
        public IntPtr CallbackContext;
        public IntPtr VolumeGuidName;
        public IntPtr VolumeDosName;
        public uint VolumeSerialNumber;
        public long SyncRootFileId;
        public IntPtr SyncRootIdentity;
        public uint SyncRootIdentityLength;
        public long FileId;
        public long FileSize;
        public IntPtr FileIdentity;
        public uint FileIdentityLength;
        public IntPtr NormalizedPath;
        public long TransferKey;
        public byte PriorityHint;
        public IntPtr CorrelationVector;
        public IntPtr ProcessInfo;
        public long RequestKey;
    }

    private struct CF_CALLBACK_REGISTRATION {
        public int Type;
        public IntPtr Callback;
    }

    private struct CF_FS_METADATA {
        public long CreationTime;
        public long LastAccessTime;
        public long LastWriteTime;
        public long ChangeTime;
        public uint FileAttributes;
        public long FileSize;
    }

    /// <summary>
    /// RequestKey has to stay the last field, because the fallback size is taken from its offset.
    /// </summary>
    private struct CF_OPERATION_INFO {
        public int StructSize;
        public int Type;
        public long ConnectionKey;
        public long TransferKey;
        public IntPtr CorrelationVector;
        public IntPtr SyncStatus;
        public long RequestKey;
    }

    /// <summary>
    /// The name is marshaled as a UTF-16 pointer, and Result is read back after
    /// CfCreatePlaceholders returns.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
    private struct CF_PLACEHOLDER_CREATE_INFO {
        [MarshalAs(UnmanagedType.LPWStr)] public string RelativeFileName;
        public CF_FS_METADATA FsMetadata;
        public IntPtr FileIdentity;
        public uint FileIdentityLength;
        public uint Flags;
        public int Result;
        public long CreateUsn;
    }

    /// <summary>
    /// Callbacks use StdCall to match the function pointers handed to CfConnectSyncRoot.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void CfCallback(IntPtr callbackInfo, IntPtr callbackParameters);
}
