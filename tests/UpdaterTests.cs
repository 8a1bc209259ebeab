/*
 * Exercises Updater against folder servers laid out by Publish.Run: first installs, chunk-level
 * updates, resuming after a bad chunk, refusals, pruning old builds, and HttpSource's ranged
 * resume against a local HttpListener. Recorder wraps a FolderSource and logs each GetFile path,
 * which is how the tests show what was and was not downloaded. Every test uses fresh install and
 * server folders from Env.Dir, so none of them depends on Program's root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using EvmeVan.Launcher;
using Xunit;

public class UpdaterTests
{
    // A folder server that notes what is fetched from it.
    class Recorder : ISource
    {
        readonly ISource inner;
        public readonly List<string> Got = new List<string>();
        public Recorder(string dir) { inner = new FolderSource(dir); }
        public string Name { get { return inner.Name; } }
        public string GetText(string rel) { return inner.GetText(rel); }
        /// <summary>
        /// Only GetFile calls are recorded; manifest text read through GetText is not.
        /// </summary>
        public void GetFile(string rel, string dest, long size, Action<long> progress) { lock (Got) Got.Add(rel); inner.GetFile(rel, dest, size, progress); }
    }

    /// <summary>
    /// The server path of a chunk, in the layout Publish.Run writes: the first two hex characters
    /// as a folder, then the full hash.
    /// </summary>
    static string ChunkRel(string h) { return "chunks/" + h.Substring(0, 2) + "/" + h; }

    [Fact]
    public void First_install_builds_whole_and_chunked_files_then_an_update_fetches_only_new_chunks()
    {
        var server = Env.Dir("server");
        var up = new Updater(Env.Dir("install"));
        var m1 = Publish.Run(Env.Game(), 1, server, null, null);
        var first = new Recorder(server);
        up.Install(m1, first, CancellationToken.None);
        Assert.Equal(1, up.CurrentBuild());
        Assert.Equal("1", File.ReadAllText(Path.Combine(up.Root, "current.txt")));
        // The three batch files come whole and pack.bin one fetch per chunk, so a pack cut into 5
        // chunks gives 8 fetches.
        Assert.Equal(3 + m1.Files[3].Chunks.Count, first.Got.Count);
        foreach (var f in m1.Files) Assert.Equal(f.Sha256, Cdc.HashFile(Path.Combine(up.BuildDir(1), f.Path), false, null, null, null));
        // A finished install leaves no .partial folder beside the build.
        Assert.False(Directory.Exists(up.BuildDir(1) + ".partial"));

        var m2 = Publish.Run(Env.Game(1, 3000000), 2, server, null, null);
        var second = new Recorder(server);
        up.Install(m2, second, CancellationToken.None);
        // Build 2 alters one byte at 3000000, so only chunks whose hash build 1 lacks may be
        // fetched, and no whole files.
        var fresh = m2.Files[3].Chunks.Select(c => c.Hash).Except(m1.Files[3].Chunks.Select(c => c.Hash));
        Assert.Equal(fresh.Select(ChunkRel).OrderBy(x => x), second.Got.OrderBy(x => x));
        Assert.Equal(m2.Files[3].Sha256, Cdc.HashFile(Path.Combine(up.BuildDir(2), "pack.bin"), false, null, null, null));
        // Text appended through build 1's Host.bat shows up in build 2's, so the unchanged file is
        // linked into build 2, not copied.
        File.AppendAllText(Path.Combine(up.BuildDir(1), "Host.bat"), "rem linked\n");
        Assert.EndsWith("rem linked\n", File.ReadAllText(Path.Combine(up.BuildDir(2), "Host.bat")));
        Assert.Equal(2, up.CurrentBuild());
    }

    [Fact]
    public void An_update_fetches_chunks_of_installed_files_that_are_gone_and_each_of_several_identical_new_files()
    {
        var server = Env.Dir("server");
        var up = new Updater(Env.Dir("install"));
        var game = Env.Game(4);
        up.Install(Publish.Run(game, 1, server, null, null), new FolderSource(server), CancellationToken.None);
        up.Prune();
        // Without build 1's pack.bin its chunks cannot be read from an installed file and have to
        // be fetched again.
        File.Delete(Path.Combine(up.BuildDir(1), "pack.bin"));
        var same = new byte[3 << 20];
        new Random(5).NextBytes(same);
        // Four files of the same 3 MiB share every chunk, yet each must be written in full into
        // build 2.
        foreach (var n in new[] { "a.dat", "b.dat", "c.dat", "d.dat" }) File.WriteAllBytes(Path.Combine(game, n), same);
        var m = Publish.Run(game, 2, server, null, null);
        up.Install(m, new FolderSource(server), CancellationToken.None);
        foreach (var f in m.Files) Assert.Equal(f.Sha256, Cdc.HashFile(Path.Combine(up.BuildDir(2), f.Path), false, null, null, null));
    }

    [Fact]
    public void A_bad_chunk_fails_the_download_and_the_next_run_resumes_with_what_was_kept()
    {
        var server = Env.Dir("server");
        var m = Publish.Run(Env.Game(2), 1, server, null, null);
        // The second chunk of pack.bin is overwritten on the server so its hash check fails
        // partway through.
        var bad = Path.Combine(server, ChunkRel(m.Files[3].Chunks[1].Hash));
        var good = File.ReadAllBytes(bad);
        File.WriteAllText(bad, "not the chunk");
        var up = new Updater(Env.Dir("install"));
        var e = Assert.Throws<UpdateException>(() => up.Install(m, new FolderSource(server), CancellationToken.None));
        Assert.StartsWith("download failed (hash mismatch on chunk", e.Message);
        // A failed install leaves the current build unchanged.
        Assert.Equal(0, up.CurrentBuild());

        File.WriteAllBytes(bad, good);
        var again = new Recorder(server);
        up.Install(m, again, CancellationToken.None);
        // The rerun fetches only the chunk that failed, so the whole files and good chunks from
        // the first try were kept.
        Assert.Equal(new[] { ChunkRel(m.Files[3].Chunks[1].Hash) }, again.Got);
        Assert.Equal(1, up.CurrentBuild());
    }

    [Fact]
    public void Install_refuses_another_cdc_a_path_outside_the_folder_and_too_little_disk()
    {
        var up = new Updater(Env.Dir("install"));
        var src = new FolderSource(Env.Dir("server"));
        var m = new Manifest { Build = 1, Cdc = Cdc.CdcVersion + 1 };
        // A manifest whose chunking version is one past Cdc.CdcVersion is refused, with that
        // version named.
        Assert.Contains("cdc 2", Assert.Throws<UpdateException>(() => up.Install(m, src, CancellationToken.None)).Message);
        m.Cdc = Cdc.CdcVersion;
        // A path climbing out with .. is refused next, then a size of 2^60 bytes that no disk can
        // hold.
        m.Files.Add(new FileEntry { Path = "../../evil.txt", Size = 1, Sha256 = "00" });
        Assert.StartsWith("path outside the install folder", Assert.Throws<UpdateException>(() => up.Install(m, src, CancellationToken.None)).Message);
        m.Files[0].Path = "big.bin";
        m.Files[0].Size = 1L << 60;
        Assert.StartsWith("not enough disk space", Assert.Throws<UpdateException>(() => up.Install(m, src, CancellationToken.None)).Message);
    }

    [Fact]
    public void Prune_keeps_the_current_and_the_newest_previous_build_and_clears_staging()
    {
        var server = Env.Dir("server");
        var up = new Updater(Env.Dir("install"));
        var game = Env.Game();
        foreach (var n in new[] { 1, 2, 3 }) up.Install(Publish.Run(game, n, server, null, null), new FolderSource(server), CancellationToken.None);
        Directory.CreateDirectory(up.BuildDir(4) + ".partial");
        // Staging must exist here, holding the leftover .partial that Prune has to clear.
        Assert.True(Directory.Exists(up.Staging));
        up.Prune();
        // Of builds 1 to 3, build 3 is current and 2 the newest previous, so only 1 is removed.
        Assert.Equal(new[] { 2, 3 }, up.InstalledBuilds());
        Assert.False(Directory.Exists(up.BuildDir(4) + ".partial"));
        Assert.False(Directory.Exists(up.Staging));
    }

    [Fact]
    public void HttpSource_resumes_with_a_range_and_starts_over_when_the_server_ignores_it()
    {
        var data = new byte[300000];
        new Random(3).NextBytes(data);
        // Binding to port 0 gets a free port from the system; the listener is stopped so
        // HttpListener can take that port.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var url = "http://127.0.0.1:" + ((IPEndPoint)l.LocalEndpoint).Port + "/";
        l.Stop();
        var http = new HttpListener();
        http.Prefixes.Add(url);
        http.Start();
        bool ranges = true;
        var asked = new List<string>();
        new Thread(() =>
        {
            try
            {
                while (true)
                {
                    var c = http.GetContext();
                    var range = c.Request.Headers["Range"];
                    asked.Add(range);
                    var path = c.Request.Url.AbsolutePath;
                    // The server answers manifest.json with {}, paths ending in /empty with no
                    // bytes and anything else with the 300000 test bytes.
                    var body = path == "/manifest.json" ? Encoding.UTF8.GetBytes("{}") : path.EndsWith("/empty") ? new byte[0] : data;
                    int from = 0;
                    // A Range header reads bytes=N-; when ranges are honoured the body starts at N
                    // with status 206, otherwise the whole body goes out with the default 200.
                    if (ranges && range != null) { from = int.Parse(range.Substring(6).TrimEnd('-')); c.Response.StatusCode = 206; }
                    c.Response.OutputStream.Write(body, from, body.Length - from);
                    c.Response.Close();
                }
            }
            catch (Exception) { }
        }) { IsBackground = true }.Start();
        try
        {
            var src = new HttpSource(url);
            Assert.Equal("{}", src.GetText("manifest.json"));
            var dest = Path.Combine(Env.Dir("http"), "f.part");
            // The first 100000 bytes are already on disk, so GetFile must ask for bytes=100000-
            // and report the other 200000.
            File.WriteAllBytes(dest, data.Take(100000).ToArray());
            long reported = 0;
            src.GetFile("builds/1/f.bin", dest, data.Length, n => reported += n);
            Assert.Equal("bytes=100000-", asked.Last());
            Assert.Equal(200000, reported);
            Assert.Equal(data, File.ReadAllBytes(dest));

            // The server now ignores Range and sends all 300000 bytes with 200; GetFile must start
            // the file over instead of appending them to the 100000 it has.
            ranges = false;
            File.WriteAllBytes(dest, data.Take(100000).ToArray());
            src.GetFile("builds/1/f.bin", dest, data.Length, null);
            Assert.Equal(data, File.ReadAllBytes(dest));

            var empty = Path.Combine(Path.GetDirectoryName(dest), "empty.part");
            // A zero-size file must still be created, empty.
            src.GetFile("builds/1/empty", empty, 0, null);
            Assert.Equal(0, new FileInfo(empty).Length);
        }
        finally { http.Stop(); }
    }
}
