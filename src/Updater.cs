/*
 * Installs a game build described by a Manifest into Root/builds/<n>, reusing as much as it can
 * from builds already on disk. Install indexes every intact installed file by whole-file hash and
 * every chunk by chunk hash. It then sorts the new manifest's files into three groups: linked or
 * copied from disk, downloaded whole, or rebuilt from chunks. Downloads run on a few threads into
 * the staging folder and are checked by SHA-256 before moving into a .partial build folder, whose
 * .done list lets an interrupted install resume. The folder is renamed into place and current.txt
 * switched only after every file is present at its size; Prune later trims old builds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;

namespace EvmeVan.Launcher
{
    public class Updater
    {
        public readonly string Root;               // the install dir: builds + current.txt live here
        /// <summary>
        /// Log and Progress start as empty delegates, so callers that never set them need no null
        /// checks.
        /// </summary>
        public Action<string> Log = delegate { };
        public Action<long, long, string> Progress = delegate { };    // done so far, total, what is happening
        /// <summary>
        /// RunAll uses Math.Max(1, Parallel), so zero or a negative value still gives one thread.
        /// </summary>
        public int Parallel = 4;                   // fetch threads

        public Updater(string root) { Root = root; }

        public string BuildsDir { get { return Path.Combine(Root, "builds"); } }
        public string Staging { get { return Path.Combine(Root, "staging"); } }
        public string BuildDir(int n) { return Path.Combine(BuildsDir, n.ToString(CultureInfo.InvariantCulture)); }
        /// <summary>
        /// Manifest paths use forward slashes; this turns them into Windows separators before they
        /// are joined to a folder.
        /// </summary>
        private static string Win(string rel) { return rel.Replace('/', '\\'); }

        /// <summary>
        /// Joins rel to dir and throws unless the full result lies inside dir. The separator
        /// appended to baseFull stops a sibling such as "12.partialX" from passing as inside
        /// "12.partial". A rel of "..\\x" resolves above dir and throws. The comparison ignores
        /// case, matching Windows paths.
        /// </summary>
        private static string Under(string dir, string rel)
        {
            var p = Path.Combine(dir, rel);
            var baseFull = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!Path.GetFullPath(p).StartsWith(baseFull, StringComparison.OrdinalIgnoreCase))
                throw new UpdateException("path outside the install folder: " + rel);
            return p;
        }

        /// <summary>
        /// Returns 0 when current.txt is missing or unparsable, or when it names a build without
        /// manifest.json, so 0 means no usable build.
        /// </summary>
        public int CurrentBuild()
        {
            var f = Path.Combine(Root, "current.txt");
            int n;
            return File.Exists(f) && int.TryParse(File.ReadAllText(f).Trim(), out n)
                && File.Exists(Path.Combine(BuildDir(n), "manifest.json")) ? n : 0;
        }

        /// <summary>
        /// Only folders with a numeric name and a manifest.json count, so "12.partial" fails
        /// int.TryParse and is skipped; the list is ascending.
        /// </summary>
        public List<int> InstalledBuilds()
        {
            var r = new List<int>();
            if (!Directory.Exists(BuildsDir)) return r;
            foreach (var d in Directory.GetDirectories(BuildsDir))
            {
                int n;
                if (int.TryParse(Path.GetFileName(d), out n) && File.Exists(Path.Combine(d, "manifest.json"))) r.Add(n);
            }
            r.Sort();
            return r;
        }

        public Manifest InstalledManifest(int n) { return Manifest.Load(Path.Combine(BuildDir(n), "manifest.json")); }

        /// <summary>
        /// Writes a .tmp beside the target, then renames it over the target with MoveFileEx. The
        /// target is swapped in one step rather than rewritten in place. A failed rename throws
        /// with the Win32 error code.
        /// </summary>
        private static void AtomicWrite(string path, string text)
        {
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, text);
            if (!MoveFileEx(tmp, path, MOVEFILE_REPLACE_EXISTING | MOVEFILE_WRITE_THROUGH))
                throw new IOException("could not replace " + path + " (" + Marshal.GetLastWin32Error() + ")");
        }

        public void SetCurrent(int n)
        {
            AtomicWrite(Path.Combine(Root, "current.txt"), n.ToString(CultureInfo.InvariantCulture));
        }

        public void Install(Manifest m, ISource src, CancellationToken ct)
        {
            // Chunk hashes made under another cut rule would never match local chunks or staged
            // ones, so a mismatch is refused before any work.
            if (m.Cdc != Cdc.CdcVersion)
                throw new UpdateException("this launcher cannot read the server's chunks (cdc " + m.Cdc + "); update the launcher");

            Directory.CreateDirectory(BuildsDir);
            Directory.CreateDirectory(Path.Combine(Staging, "chunks"));
            var final = BuildDir(m.Build);
            // A build whose folder already holds a manifest is complete, so only the current
            // pointer moves.
            if (File.Exists(Path.Combine(final, "manifest.json"))) { SetCurrent(m.Build); return; }
            var part = final + ".partial";            // built here; only complete by the end
            // CreateDirectory leaves an existing .partial folder and its files as they are, which
            // is what lets a second run resume.
            Directory.CreateDirectory(part);

            var local = new Dictionary<string, string>();                  // whole-file hash -> path
            var localChunks = new Dictionary<string, LocalChunk>();        // chunk hash -> place in a local file
            var builds = new List<KeyValuePair<string, Manifest>>();
            // newest first, so a shared block is taken from the most recent install
            foreach (var b in InstalledBuilds().OrderByDescending(x => x)) builds.Add(new KeyValuePair<string, Manifest>(BuildDir(b), InstalledManifest(b)));
            foreach (var b in builds)
                foreach (var f in b.Value.Files)
                {
                    var p = Path.Combine(b.Key, Win(f.Path));
                    if (!File.Exists(p) || new FileInfo(p).Length != f.Size) continue;     // gone or changed here: neither it nor its chunks are used
                    // The first location found for a hash is kept; each chunk's offset inside its
                    // file is recorded so ReadChunk can seek straight to it.
                    if (!local.ContainsKey(f.Sha256)) local[f.Sha256] = p;
                    if (f.Chunks != null) foreach (var c in f.Chunks)
                        if (!localChunks.ContainsKey(c.Hash)) localChunks[c.Hash] = new LocalChunk { File = p, Offset = c.Offset, Length = c.Length };
                }

            var doneList = Path.Combine(part, ".done");
            // Paths listed in .done were placed in the partial folder by an earlier run; they are
            // skipped below only if the file is still there.
            var done = new HashSet<string>(File.Exists(doneList) ? File.ReadAllLines(doneList) : new string[0]);

            var unchanged = new List<KeyValuePair<FileEntry, string>>();
            var toFetch = new List<FileEntry>();                // new whole files
            var toAssemble = new List<FileEntry>();             // new files made of chunks
            // Keyed by hash, so a chunk shared by several files, or repeated inside one, is
            // downloaded once. A chunk already staged at the right length is not fetched again;
            // staged chunks were hash-checked before being moved in.
            var wanted = new Dictionary<string, int>();        // chunks to download: hash -> length
            long fetchBytes = 0, newBytes = 0;
            foreach (var f in m.Files)
            {
                var tmp = Under(part, Win(f.Path));
                if (done.Contains(f.Path) && File.Exists(tmp)) continue;
                string existing;
                if (local.TryGetValue(f.Sha256, out existing)) { unchanged.Add(new KeyValuePair<FileEntry, string>(f, existing)); continue; }
                newBytes += f.Size;
                if (f.Chunks == null) { toFetch.Add(f); fetchBytes += f.Size; continue; }
                toAssemble.Add(f);
                foreach (var c in f.Chunks)
                    if (!localChunks.ContainsKey(c.Hash) && !wanted.ContainsKey(c.Hash) && !StagedOk(c.Hash, c.Length))
                    { wanted[c.Hash] = c.Length; fetchBytes += c.Length; }
            }
            Log("build " + m.Build + ": " + unchanged.Count + " files unchanged, "
                + toFetch.Count + " to download whole, " + toAssemble.Count + " to assemble; " + Mb(fetchBytes) + " to download");

            // Room is reserved for both the downloads and the new files written, plus ten percent:
            // 100 MB to fetch and 300 MB of new files need 440 MB free.
            var need = (long)((fetchBytes + newBytes) * 1.1);
            var di = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(Root)));
            if (di.AvailableFreeSpace < need)
                throw new UpdateException("not enough disk space on " + di.Name + ": need " + Mb(need) + ", free " + Mb(di.AvailableFreeSpace));

            // Unchanged files are hard-linked to the older build's copy, or copied if linking
            // fails. The target is deleted first because CreateHardLink fails on an existing file.
            foreach (var u in unchanged)
            {
                ct.ThrowIfCancellationRequested();
                var tmp = Under(part, Win(u.Key.Path));
                Directory.CreateDirectory(Path.GetDirectoryName(tmp));
                if (File.Exists(tmp)) File.Delete(tmp);
                if (!CreateHardLink(tmp, u.Value, IntPtr.Zero)) File.Copy(u.Value, tmp);
                MarkDone(doneList, done, u.Key.Path);
            }

            // Shared by every download thread and only changed through Interlocked in Report.
            long got = 0;
            var jobs = new List<Action>();
            foreach (var f in toFetch)
            {
                jobs.Add(delegate
                {
                    var tmp = Under(Staging, f.Sha256 + "." + m.Files.IndexOf(f) + ".part");   // identical files each get their own
                    // On a hash mismatch the download is deleted and an IOException thrown, which
                    // Retry treats as worth another try.
                    Retry(delegate
                    {
                        src.GetFile("builds/" + m.Build + "/" + f.Path, tmp, f.Size,
                            delegate(long n) { Report(ref got, n, fetchBytes, "Downloading"); });
                        if (Sha(tmp) != f.Sha256) { File.Delete(tmp); throw new IOException("hash mismatch on " + f.Path); }
                    });
                    var dst = Under(part, Win(f.Path));
                    Directory.CreateDirectory(Path.GetDirectoryName(dst));
                    // File.Move fails if the destination exists, hence the delete first; the move
                    // happens only after the hash check.
                    if (File.Exists(dst)) File.Delete(dst);
                    File.Move(tmp, dst);
                    // Several job threads append to the same list and set, so access is serialized
                    // here. The other MarkDone calls run on one thread.
                    lock (done) MarkDone(doneList, done, f.Path);
                });
            }
            foreach (var kv in wanted)
            {
                var h = kv.Key; var len = kv.Value;
                jobs.Add(delegate
                {
                    // Each chunk is stored under its own hash name; Under rejects a hash that
                    // would lead outside the chunks folder. The remote path groups chunks by their
                    // first two hex characters.
                    var dst = Under(Path.Combine(Staging, "chunks"), h);
                    var tmp = dst + ".part";
                    Retry(delegate
                    {
                        src.GetFile("chunks/" + h.Substring(0, 2) + "/" + h, tmp, len,
                            delegate(long n) { Report(ref got, n, fetchBytes, "Downloading"); });
                        if (Sha(tmp) != h) { File.Delete(tmp); throw new IOException("hash mismatch on chunk " + h); }
                    });
                    if (File.Exists(dst)) File.Delete(dst);
                    File.Move(tmp, dst);
                });
            }
            // Blocks until every job has finished or a failure or cancellation stops it; files
            // already finished stay on disk for the next run.
            RunAll(jobs, ct);

            // build each new file from chunks: some already on disk here, the rest just downloaded
            long applied = 0;
            long assembleBytes = toAssemble.Sum(f => f.Size);
            foreach (var f in toAssemble)
            {
                ct.ThrowIfCancellationRequested();
                var dst = Under(part, Win(f.Path));
                var tmp = dst + ".asm";
                Directory.CreateDirectory(Path.GetDirectoryName(dst));
                // One open stream per local source file, reused for every chunk of this file and
                // closed in the finally block.
                var readers = new Dictionary<string, FileStream>();     // at most a couple of chunk-files
                try
                {
                    using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
                    using (var whole = Cdc.NewSha())
                    {
                        // Chunks cut by Cdc.Cut are never longer than MaxSize, so one buffer holds
                        // any chunk and is reused for each.
                        var buf = new byte[Cdc.MaxSize];
                        foreach (var c in f.Chunks)
                        {
                            ct.ThrowIfCancellationRequested();
                            ReadChunk(c, localChunks, readers, buf);
                            whole.TransformBlock(buf, 0, c.Length, null, 0);
                            fs.Write(buf, 0, c.Length);
                            Report(ref applied, c.Length, assembleBytes, "Applying update");
                        }
                        whole.TransformFinalBlock(new byte[0], 0, 0);
                        // The index checks local files only by size, so a source file edited in
                        // place shows up here. Because output goes to .asm, a failure leaves dst
                        // untouched.
                        if (Cdc.Hex(whole.Hash) != f.Sha256) throw new UpdateException("assembled " + f.Path + " does not match its hash");
                    }
                }
                finally { foreach (var r in readers.Values) r.Dispose(); }
                if (File.Exists(dst)) File.Delete(dst);
                File.Move(tmp, dst);
                MarkDone(doneList, done, f.Path);
            }

            // Files skipped through .done are included, so anything lost since an earlier run
            // stops the install here.
            foreach (var f in m.Files)
            {
                var fi = new FileInfo(Path.Combine(part, Win(f.Path)));
                if (!fi.Exists || fi.Length != f.Size) throw new UpdateException("missing after update: " + f.Path);
            }
            // The manifest is written last, so the renamed folder is recognised as a build only
            // once everything else is in it.
            m.Save(Path.Combine(part, "manifest.json"));
            File.Delete(doneList);
            // An existing final folder can only lack manifest.json here, since one with it
            // returned early; it is removed so the move can succeed.
            if (Directory.Exists(final)) Directory.Delete(final, true);
            Directory.Move(part, final);
            // The pointer moves after the rename, so current.txt never names a folder that is not
            // yet in place.
            SetCurrent(m.Build);
            Log("now on build " + m.Build);
        }

        /// <summary>
        /// Where a chunk sits inside a file of an installed build.
        /// </summary>
        private class LocalChunk { public string File; public long Offset; public int Length; }

        /// <summary>
        /// Fills buf[0..c.Length) from a local build file when the chunk is indexed, seeking on a
        /// cached stream. Otherwise it reads the staged download, which must exist because every
        /// other chunk was put in wanted.
        /// </summary>
        private void ReadChunk(Chunk c, Dictionary<string, LocalChunk> local, Dictionary<string, FileStream> readers, byte[] buf)
        {
            var staged = Path.Combine(Staging, "chunks", c.Hash);
            LocalChunk lc;
            if (local.TryGetValue(c.Hash, out lc))
            {
                FileStream fs;
                if (!readers.TryGetValue(lc.File, out fs)) readers[lc.File] = fs = new FileStream(lc.File, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20);
                fs.Position = lc.Offset;
                ReadExactly(fs, buf, c.Length);
            }
            else
            {
                using (var fs = new FileStream(staged, FileMode.Open, FileAccess.Read))
                    ReadExactly(fs, buf, c.Length);
            }
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than asked, so it loops. It throws if the stream ends
        /// first, for example when a local file has shrunk.
        /// </summary>
        private static void ReadExactly(Stream s, byte[] buf, int len)
        {
            int got = 0;
            while (got < len)
            {
                var n = s.Read(buf, got, len - got);
                if (n <= 0) throw new UpdateException("a chunk ended early");
                got += n;
            }
        }

        /// <summary>
        /// Only the length is checked; the hash was verified before the staged file was moved into
        /// place.
        /// </summary>
        private bool StagedOk(string hash, int len)
        {
            var p = Path.Combine(Staging, "chunks", hash);
            var fi = new FileInfo(p);
            return fi.Exists && fi.Length == len;
        }

        /// <summary>
        /// HashSet.Add returns false for a path already recorded, so each path is appended once.
        /// Appending per file means a crash loses at most the file in progress.
        /// </summary>
        private static void MarkDone(string list, HashSet<string> done, string path)
        {
            if (done.Add(path)) File.AppendAllText(list, path + "\n");
        }

        /// <summary>
        /// Interlocked.Add returns the new sum, so concurrent downloads each report a consistent
        /// running total.
        /// </summary>
        private void Report(ref long acc, long n, long total, string what)
        {
            var now = Interlocked.Add(ref acc, n);
            Progress(now, total, what);
        }

        /// <summary>
        /// Up to three attempts: a failure with tries 0 sleeps 1 s, with tries 1 sleeps 2 s, and a
        /// third failure fails the filter and propagates. Exceptions other than IOException and
        /// WebException propagate at once.
        /// </summary>
        private static void Retry(Action a)
        {
            int tries = 0;
            while (true)
            {
                try { a(); return; }
                catch (IOException) when (tries < 2) { }
                catch (System.Net.WebException) when (tries < 2) { }
                Thread.Sleep(1000 * (tries + 1));
                tries++;
            }
        }

        /// <summary>
        /// Each worker takes the next job index with Interlocked.Increment from -1, so the first
        /// job taken is 0. The first exception is kept via CompareExchange; workers then stop
        /// taking jobs, but running ones finish before Join returns. Cancellation is reported ahead
        /// of a job failure.
        /// </summary>
        private void RunAll(List<Action> jobs, CancellationToken ct)
        {
            Exception first = null;
            int next = -1;
            var threads = new List<Thread>();
            for (int i = 0; i < Math.Max(1, Parallel); i++)
            {
                var t = new Thread(delegate()
                {
                    while (first == null && !ct.IsCancellationRequested)
                    {
                        var j = Interlocked.Increment(ref next);
                        if (j >= jobs.Count) return;
                        try { jobs[j](); }
                        catch (Exception e) { Interlocked.CompareExchange(ref first, e, null); }
                    }
                }) { IsBackground = true };
                t.Start();
                threads.Add(t);
            }
            foreach (var t in threads) t.Join();
            ct.ThrowIfCancellationRequested();
            if (first != null) throw new UpdateException("download failed (" + first.Message + "). Finished parts are kept; try again.");
        }

        /// <summary>
        /// Hashes the whole file with chunking off.
        /// </summary>
        private static string Sha(string path) { return Cdc.HashFile(path, false, null, null, null); }

        /// <summary>
        /// 1,572,864 bytes gives "1.5 MB".
        /// </summary>
        public static string Mb(long b) { return (b / (1024.0 * 1024.0)).ToString("N1", CultureInfo.InvariantCulture) + " MB"; }

        /// <summary>
        /// Keeps the current build and the newest other installed one, and deletes every other
        /// build, every .partial folder and all of staging. An interrupted install therefore starts
        /// over after a prune.
        /// </summary>
        public void Prune()
        {
            var cur = CurrentBuild();
            var keep = new HashSet<int> { cur };
            var prev = InstalledBuilds().Where(b => b != cur).OrderByDescending(b => b).ToList();
            if (prev.Count > 0) keep.Add(prev[0]);
            foreach (var b in InstalledBuilds())
                if (!keep.Contains(b)) TryDelete(BuildDir(b));
            if (Directory.Exists(BuildsDir))
                foreach (var d in Directory.GetDirectories(BuildsDir, "*.partial")) TryDelete(d);
            if (Directory.Exists(Staging)) TryDelete(Staging);
        }

        /// <summary>
        /// Failures, such as a file still in use, are logged rather than thrown, so one folder
        /// cannot stop the rest.
        /// </summary>
        private void TryDelete(string dir)
        {
            try { Directory.Delete(dir, true); Log("removed " + dir); }
            catch (Exception e) { Log("could not remove " + dir + ": " + e.Message); }
        }

        /// <summary>
        /// Returns false on failure rather than throwing; Install then falls back to File.Copy.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateHardLink(string newFile, string existing, IntPtr sec);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool MoveFileEx(string from, string to, int flags);
        private const int MOVEFILE_REPLACE_EXISTING = 1;
        private const int MOVEFILE_WRITE_THROUGH = 8;
    }
}
