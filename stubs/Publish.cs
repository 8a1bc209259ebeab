// Stand-in for the publishing side, which is not in this code: lays out an update server folder
// from a game folder with the launcher's own Manifest.Scan and Manifest.Save.
//   mono Publish.exe <game folder> <build> <server folder> [<launcher exe> <launcher version>]
// writes manifest.json, builds/N/<path> for every file, chunks/<first two hex>/<sha256> for every
// chunk and, when asked, the launcher entry with its file. A folder is a FolderSource; any static
// web server over it is an HttpSource.
using System;
using System.IO;
using EvmeVan.Launcher;

public static class Publish
{
    static void Main(string[] args)
    {
        Run(args[0], int.Parse(args[1]), args[2], args.Length > 4 ? args[3] : null, args.Length > 4 ? args[4] : null);
    }

    public static Manifest Run(string game, int build, string server, string launcherExe, string launcherVersion)
    {
        Directory.CreateDirectory(server);
        var m = Manifest.Scan(game, (f, c, buf, off) =>
        {
            var p = Path.Combine(server, "chunks", c.Hash.Substring(0, 2), c.Hash);
            if (File.Exists(p)) return;
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            using (var fs = File.Create(p)) fs.Write(buf, off, c.Length);
        }, Console.Out);
        m.Build = build;
        m.Created = DateTime.UtcNow.ToString("s");
        foreach (var f in m.Files)
        {
            var dst = Path.Combine(server, "builds", build.ToString(), f.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(dst));
            File.Copy(Path.Combine(game, f.Path), dst, true);
        }
        if (launcherExe != null)
        {
            File.Copy(launcherExe, Path.Combine(server, "Launcher.exe"), true);
            m.Launcher = new LauncherInfo { Version = launcherVersion, Path = "Launcher.exe", Size = new FileInfo(launcherExe).Length,
                Sha256 = Cdc.HashFile(launcherExe, false, null, null, null) };
        }
        m.Save(Path.Combine(server, "manifest.json"));
        return m;
    }
}
