using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace EvmeVan.Launcher
{
    // Content-defined chunking (FastCDC). The game's big files are mostly packs that
    // change a little between versions; cutting them where the bytes say is what lets
    // one changed byte cost one block instead of the whole file.
    //
    // Every launcher version has to cut and hash exactly the same way: the gear table
    // comes from a fixed seed, and the moment the cut rule changes, CdcVersion changes
    // and the launcher refuses the server's content.
    public static class Cdc
    {
        public const int CdcVersion = 1;             // must match the manifest's "cdc"

        public const int MinSize = 256 << 10;        // chunk sizes; part of the encoding
        public const int AvgSize = 1 << 20;
        public const int MaxSize = 4 << 20;

        public const long ChunkFilesFrom = 4L << 20; // a file uses chunks if it is at least this big

        // FastCDC's masks: a harder one (more bits) before AvgSize and an easier one
        // after it, so chunk sizes gather around the average.
        const ulong MaskS = 0xFFFFFC0000000000UL;
        const ulong MaskL = 0xFFFFC00000000000UL;

        // gear[256], generated once by splitmix64 from this fixed state. Do not change
        // the sequence or the seed: every built version was cut with it.
        static readonly ulong[] Gear = MakeGear();

        static ulong[] MakeGear()
        {
            var g = new ulong[256];
            ulong state = 0xC96535FD2B183950UL;
            for (int i = 0; i < 256; i++)
            {
                state += 0x9E3779B97F4A7C15UL;
                ulong z = state;
                z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
                z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
                g[i] = z ^ (z >> 31);
            }
            return g;
        }

        // How long the next chunk is, for the bytes buf[start .. start+avail]. There
        // must be at least MaxSize readable past `start`, except at the very end of a
        // file, or the cut points come out differently than anywhere else.
        public static int Cut(byte[] buf, int start, int avail)
        {
            if (avail <= MinSize) return avail;
            int n = avail < MaxSize ? avail : MaxSize;
            int c = AvgSize < n ? AvgSize : n;
            ulong fp = 0;
            int i = MinSize;
            for (int j = MinSize - 64; j < MinSize; j++)     // prime the hash on the last 64 bytes
                fp = (fp << 1) + Gear[buf[start + j]];
            for (; i < c; i++)
            {
                fp = (fp << 1) + Gear[buf[start + i]];
                if ((fp & MaskS) == 0) return i + 1;
            }
            for (; i < n; i++)
            {
                fp = (fp << 1) + Gear[buf[start + i]];
                if ((fp & MaskL) == 0) return i + 1;
            }
            return n;
        }

        public static string Hex(byte[] h)
        {
            var sb = new StringBuilder(h.Length * 2);
            foreach (var b in h) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        public static HashAlgorithm NewSha() { return new SHA256Cng(); }

        // Hash a file while walking it. Reads in 32 MB steps and cuts across step
        // boundaries, so the answer never depends on how big a step is.
        // onChunk (may be null) is handed each cut, with the buffer and where it starts.
        public static string HashFile(string path, bool chunk, List<Chunk> chunks, Action<Chunk, byte[], int> onChunk, Action<long> progress)
        {
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16))
            using (var whole = NewSha())
            using (var piece = NewSha())
            {
                var buf = new byte[MaxSize << 3];
                int len = 0, pos = 0;
                long offset = 0;
                bool eof = false;
                while (true)
                {
                    if (!eof && len - pos < MaxSize)
                    {
                        if (pos > 0) { Buffer.BlockCopy(buf, pos, buf, 0, len - pos); len -= pos; pos = 0; }
                        while (len < buf.Length)
                        {
                            var r = fs.Read(buf, len, buf.Length - len);
                            if (r <= 0) { eof = true; break; }
                            len += r;
                        }
                    }
                    int avail = len - pos;
                    if (avail <= 0) break;
                    int c = chunk ? Cut(buf, pos, avail) : avail;
                    whole.TransformBlock(buf, pos, c, null, 0);
                    if (chunk)
                    {
                        var ch = new Chunk { Offset = offset, Length = c,
                            Hash = Hex(piece.ComputeHash(buf, pos, c)) };
                        chunks.Add(ch);
                        if (onChunk != null) onChunk(ch, buf, pos);
                    }
                    pos += c;
                    offset += c;
                    if (progress != null) progress(offset);
                }
                whole.TransformFinalBlock(new byte[0], 0, 0);
                return Hex(whole.Hash);
            }
        }
    }

    public class FileEntry
    {
        public string Path;
        public long Size;
        public string Sha256;
        public List<Chunk> Chunks;       // only large files carry them
    }

    public class LauncherInfo
    {
        public string Version;
        public string Path;
        public string Sha256;
        public long Size;
    }
}
