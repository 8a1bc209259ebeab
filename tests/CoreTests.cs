/*
 * Tests the launcher's core pieces without a window: Manifest.Scan over a sample game folder, the
 * manifest's JSON round trip and size check, Cdc's chunking, and Program's server list and version
 * comparison. Each test builds its own sample folder through Env.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EvmeVan.Launcher;
using Xunit;

public class CoreTests
{
    [Fact]
    public void Scan_chunks_big_files_and_hands_every_chunk_to_onChunk()
    {
        var game = Env.Game();
        var handed = new List<string>();
        // Hashing c.Length bytes from off gives each handed chunk's hash, so the list can be
        // compared with the hashes Scan records.
        var m = Manifest.Scan(game, (f, c, buf, off) => handed.Add(f.Path + " " + Cdc.Hex(Cdc.NewSha().ComputeHash(buf, off, c.Length))), null);
        Assert.Equal(new[] { "Host.bat", "Join.bat", "Play.bat", "pack.bin" }, m.Files.Select(f => f.Path));
        var pack = m.Files[3];
        Assert.True(pack.Chunks.Count > 1);
        Assert.Equal(pack.Size, pack.Chunks.Sum(c => (long)c.Length));
        Assert.Equal(pack.Chunks.Select(c => "pack.bin " + c.Hash), handed);
        // The small batch files are kept whole, so their entries carry no chunk list at all.
        Assert.Null(m.Files[0].Chunks);
    }

    [Fact]
    public void Manifest_round_trips_through_json_and_refuses_chunks_that_miss_the_size()
    {
        var m = Manifest.Scan(Env.Game(), null, null);
        m.Build = 7; m.Label = "a \"quoted\"\tlabel"; m.MinLauncher = "1.2";
        m.Launcher = new LauncherInfo { Version = "1.0.1", Path = "Launcher.exe", Sha256 = "ab", Size = 5 };
        var path = Path.Combine(Env.Dir("m"), "manifest.json");
        m.Save(path);
        m.Save(path);
        var back = Manifest.Load(path);
        Assert.Equal(m.ToJson(), back.ToJson());
        Assert.Equal("1.0.1", back.Launcher.Version);
        Assert.Equal(m.Files[3].Chunks.Select(c => c.Offset), back.Files[3].Chunks.Select(c => c.Offset));
        // A size one byte larger than the chunk lengths add up to must be refused, with the file
        // named.
        var bad = m.ToJson().Replace("\"size\": " + m.Files[3].Size, "\"size\": " + (m.Files[3].Size + 1));
        Assert.Contains("chunks of pack.bin", Assert.Throws<InvalidDataException>(() => Manifest.Parse(bad)).Message);
    }

    [Fact]
    public void Chunked_hash_is_the_whole_hash_and_one_byte_changes_one_or_two_chunks()
    {
        var a = new List<Chunk>(); var b = new List<Chunk>();
        var pa = Path.Combine(Env.Game(), "pack.bin");
        var whole = Cdc.HashFile(pa, true, a, null, null);
        Assert.Equal(Cdc.HashFile(pa, false, null, null, null), whole);
        Cdc.HashFile(Path.Combine(Env.Game(1, 3000000), "pack.bin"), true, b, null, null);
        // The 6 MiB pack differs only at byte 3000000, so the test expects one or two new chunk
        // hashes and the same chunk count.
        var changed = b.Select(c => c.Hash).Except(a.Select(c => c.Hash)).Count();
        Assert.InRange(changed, 1, 2);
        Assert.Equal(a.Count, b.Count);
    }

    [Fact]
    public void Servers_skip_blank_and_comment_lines_and_versions_compare_as_numbers()
    {
        // Blank, whitespace and '#' lines are dropped and the rest trimmed.
        Env.Reset("", "  # the old one", " http://a.example/u ", "\t", "/srv/evmevan");
        Assert.Equal(new[] { "http://a.example/u", "/srv/evmevan" }, Program.Servers());
        Assert.True(Program.CompareVersion("1.0.10", "1.0.9") > 0);
        Assert.Equal(0, Program.CompareVersion("1.0", "1.0"));
        // A version that does not parse sorts below a real one.
        Assert.True(Program.CompareVersion("junk", "0.1") < 0);
    }
}
