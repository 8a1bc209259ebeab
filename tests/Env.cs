using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using EvmeVan.Launcher;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// What the tests share: sample game folders, Program's root (EVMEVAN_ROOT, a folder of the tests'
// own that test.sh gives), and a way to open MainForm and wait on it.
static class Env
{
    public static readonly string Temp = Path.Combine(Path.GetTempPath(), "evmevan-tests-" + Process.GetCurrentProcess().Id);
    public static readonly string Repo;

    static Env()
    {
        Repo = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(Repo, "stubs"))) Repo = Path.GetDirectoryName(Repo.TrimEnd('/'));
    }

    // Program's root, emptied; server.txt in it names the given servers.
    public static void Reset(params string[] servers)
    {
        Assert.StartsWith(Path.GetTempPath(), Program.Root);
        KillUnder(Program.Root);
        if (Directory.Exists(Program.Root)) Directory.Delete(Program.Root, true);
        Directory.CreateDirectory(Program.LauncherDir);
        File.WriteAllLines(Path.Combine(Program.LauncherDir, "server.txt"), servers);
    }

    public static string Dir(string name)
    {
        var d = Path.Combine(Temp, name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(d);
        return d;
    }

    // The sample build from stubs/sample, with a 6 MiB pack that is chunked; changeAt alters one byte.
    public static string Game(int seed = 1, int changeAt = -1)
    {
        var d = Dir("game");
        foreach (var bat in Directory.GetFiles(Path.Combine(Repo, "stubs", "sample"))) File.Copy(bat, Path.Combine(d, Path.GetFileName(bat)));
        var pack = new byte[6 << 20];
        new Random(seed).NextBytes(pack);
        if (changeAt >= 0) pack[changeAt] ^= 0xFF;
        File.WriteAllBytes(Path.Combine(d, "pack.bin"), pack);
        return d;
    }

    public static T Field<T>(object o, string name)
    {
        return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
    }

    public static bool Pump(Func<bool> until, int seconds = 30)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!until())
        {
            if (DateTime.UtcNow > end) return false;
            Application.DoEvents();
            Thread.Sleep(20);
        }
        return true;
    }

    public static string Status(MainForm f) { return Field<Slot>(f, "status").Text; }

    // Opens the window as Program does and waits for its check to end with a status starting so.
    public static MainForm Open(string expected)
    {
        var f = new MainForm();
        f.Show();
        Pump(() => Status(f).StartsWith(expected) && Field<GiltButton>(f, "retry").Enabled);
        Assert.StartsWith(expected, Status(f));
        return f;
    }

    public static void KillUnder(string dir)
    {
        foreach (var p in Directory.GetDirectories("/proc"))
            try { if (File.ReadAllText(p + "/cmdline").Contains(dir)) Process.GetProcessById(int.Parse(Path.GetFileName(p))).Kill(); }
            catch (Exception) { }
    }
}
