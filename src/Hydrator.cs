/*
 * Supplies the bytes of a placeholder when the system asks for them. FetchAsync downloads the
 * requested range of the node through the API and hands it on in blocks whose length is a
 * multiple of 4 KiB, as Cloud Files requires except at the end of the file. A version that no
 * longer matches the placeholder's identity fails with code "changed" and asks for a sync; a
 * whole-file fetch is checked against the SHA-256 before its last block is handed on.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Eltanix {
    public sealed class Hydrator {
        private const int Block = 1024 * 1024; // multiple of 4 KiB
        private readonly Func<EltanixApi> _api;
        private readonly Func<long, PhIdentity> _known;

        public event Action<Progress> OnProgress;
        /// <summary>The placeholder belongs to an older version: a sync should update it.</summary>
        public event Action OnOutdated;

        public Hydrator(Func<EltanixApi> api, Func<long, PhIdentity> known) { _api = api; _known = known; }

        /// <summary>Fetches [offset, offset+length) of the node, clipped to its size, and calls
        /// sink(buffer, count, fileOffset) for each block in order.</summary>
        public async Task FetchAsync(string display, PhIdentity id, long offset, long length,
                Action<byte[], long, long> sink, CancellationToken ct) {
            var k = _known(id.NodeId);
            if (k != null && k.Etag != id.Etag) Outdated("Platzhalter ist nicht mehr aktuell");
            long end = length < 0 ? id.Size : Math.Min(id.Size, offset + length);
            if (offset >= end) return;
            bool whole = offset == 0 && end == id.Size && id.Sha256.Length > 0;
            using (var sha = SHA256.Create())
            using (var outp = new Sink(sink, offset, whole ? sha : null)) {
                DownloadInfo info;
                try {
                    info = await _api().DownloadAsync(id.NodeId, offset, outp, i => {
                        if (i.Status == 416 || (i.Etag.Length > 0 && i.Etag != id.Etag)) return false;
                        return i.Status == 206 ? i.Start == offset : offset == 0;
                    }, done => OnProgress?.Invoke(new Progress { Path = display, Done = offset + done, Total = id.Size, ResumedAt = offset }),
                    ct, end).ConfigureAwait(false);
                } catch (OfflineException e) { throw new HydrateException("offline", "Keine Verbindung zum Server", e); }
                catch (ApiException e) when (e.Status == 404 || e.Status == 410) { Outdated("Datei gibt es auf dem Server nicht mehr"); throw; }
                catch (ApiException e) { throw new HydrateException("server", "Server: " + e.Message, e); }
                if (info.Status == 416 || (info.Etag.Length > 0 && info.Etag != id.Etag)) Outdated("Datei wurde auf dem Server geändert");
                if (info.Status != 206 && !(info.Status == 200 && offset == 0)) throw new HydrateException("server", "Unerwartete Antwort (" + info.Status + ")");
                if (outp.Position != end) throw new HydrateException("offline", "Übertragung unvollständig");
                if (whole) {
                    sha.TransformFinalBlock(new byte[0], 0, 0);
                    if (Crypto.Hex(sha.Hash) != id.Sha256.ToLowerInvariant())
                        throw new HydrateException("checksum", "Prüfsumme stimmt nicht");
                }
                outp.Finish();
            }
        }

        private void Outdated(string why) {
            try { OnOutdated?.Invoke(); } catch (Exception) { }
            throw new HydrateException("changed", why);
        }

        /// <summary>Collects written bytes into blocks; the last full block is held back until
        /// Finish, so a failed checksum hands on nothing of the file's end.</summary>
        private sealed class Sink : Stream {
            private readonly Action<byte[], long, long> _sink;
            private readonly HashAlgorithm _sha;
            private byte[] _buf = new byte[Block], _held;
            private int _n, _heldN;
            private long _at, _heldAt;
            private long _position;
            public Sink(Action<byte[], long, long> sink, long at, HashAlgorithm sha) { _sink = sink; _at = at; _sha = sha; _position = at; }

            public override void Write(byte[] b, int off, int count) {
                _sha?.TransformBlock(b, off, count, null, 0);
                _position += count;
                while (count > 0) {
                    int c = Math.Min(count, Block - _n);
                    Buffer.BlockCopy(b, off, _buf, _n, c);
                    _n += c; off += c; count -= c;
                    if (_n == Block) Push();
                }
            }
            private void Push() {
                if (_held != null) _sink(_held, _heldN, _heldAt);
                var spare = _held ?? new byte[Block];
                _held = _buf; _heldN = _n; _heldAt = _at;
                _at += _n; _buf = spare; _n = 0;
            }
            public void Finish() { if (_n > 0) Push(); if (_held != null) _sink(_held, _heldN, _heldAt); _held = null; }

            public override bool CanRead => false;
            public override bool CanSeek => false;
            public override bool CanWrite => true;
            public override long Length => _position;
            public override long Position { get => _position; set => throw new NotSupportedException(); }
            public override void Flush() { }
            public override int Read(byte[] b, int o, int c) { throw new NotSupportedException(); }
            public override long Seek(long o, SeekOrigin s) { throw new NotSupportedException(); }
            public override void SetLength(long v) { throw new NotSupportedException(); }
        }
    }
}
