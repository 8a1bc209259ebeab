/*
 * Drives MainForm end to end. Each test lays out a server folder with Publish.Run, points
 * Program's root at it through Env.Reset, opens the window and waits on its status with Env.Open
 * or Env.Pump. Buttons are pressed through private fields read by reflection, and results are read
 * back from files the launcher writes: started.txt in a build folder, settings.txt and
 * logs/launcher.log. The self-update and self-install tests start real launcher processes, so they
 * kill everything under the root in finally.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using EvmeVan.Launcher;
using Xunit;

// The window as Program opens it, under Xvfb, pressing its own buttons.
public class MainFormTests
{
    /// <summary>
    /// Returns what was recorded in started.txt of a build's folder, or an empty string before
    /// anything ran; the tests expect one line per batch file started, in order.
    /// </summary>
    static string Started(int build)
    {
        var f = Path.Combine(new Updater(Program.Root).BuildDir(build), "started.txt");
        return File.Exists(f) ? File.ReadAllText(f).Trim() : "";
    }

    [Fact]
    public void Check_reports_each_status()
    {
        var server = Env.Dir("server");
        // Only a folder that does not exist is listed, and nothing is installed yet, so the check
        // fails outright.
        Env.Reset(Path.Combine(server, "missing"));
        Env.Open("Could not reach the update server. Is Tailscale").Close();

        Publish.Run(Env.Game(), 1, server, null, null);
        // The missing folder comes first, so the check must move past an unreachable server to the
        // next one.
        Env.Reset(Path.Combine(server, "missing"), server);
        Env.Open("Ready: build 1.").Close();
        Assert.Equal(1, new Updater(Program.Root).CurrentBuild());
        // A second open finds build 1 already current.
        Env.Open("Up to date: build 1.").Close();

        var m = Manifest.Load(Path.Combine(server, "manifest.json"));
        // A minimum launcher version above this one must stop the check before anything is
        // installed.
        m.MinLauncher = "9.0";
        m.Save(Path.Combine(server, "manifest.json"));
        Env.Open("This launcher is too old for the server (needs 9.0)").Close();

        // With only a missing server left but build 1 installed, the window falls back to playing
        // that build.
        File.WriteAllText(Path.Combine(Program.LauncherDir, "server.txt"), Path.Combine(server, "missing"));
        Env.Open("Could not reach the update server: playing build 1.").Close();

        var game = Path.Combine(Env.Dir("bin"), "evmevan");
        // A process named evmevan, made from a copy of sleep, must be found as the running game,
        // with its pid in the status.
        File.Copy("/bin/sleep", game);
        using (var p = Process.Start(game, "30"))
            try { Env.Open("The game is running (evmevan (pid " + p.Id + ")").Close(); }
            finally { p.Kill(); }
    }

    [Fact]
    public void Play_Host_Join_and_Play_previous_build_start_the_right_batch_file()
    {
        var server = Env.Dir("server");
        Env.Reset(server);
        var up = new Updater(Program.Root);
        // Builds 1 and 2 are installed directly through Updater so build 1 stays as the previous
        // build; build 2 differs by one byte at offset 100.
        up.Install(Publish.Run(Env.Game(), 1, server, null, null), new FolderSource(server), CancellationToken.None);
        up.Install(Publish.Run(Env.Game(1, 100), 2, server, null, null), new FolderSource(server), CancellationToken.None);
        var f = Env.Open("Up to date: build 2.");
        // Env.Open waits on the retry button, not play, so play is waited on separately.
        Env.Pump(() => Env.Field<GiltButton>(f, "play").Enabled);

        Env.Field<GiltButton>(f, "play").PerformClick();
        Assert.True(Env.Pump(() => Started(2) == "Play"));
        Env.Field<GiltButton>(f, "host").PerformClick();
        Assert.True(Env.Pump(() => Started(2) == "Play\nHost"));

        var ip = Env.Field<TextBox>(f, "ip");
        // The spaces around the address must be trimmed before Join gets it and before it is
        // saved.
        ip.Text = " 100.64.0.7 ";
        // OnKeyDown is protected, so reflection calls it to press Return in the address box.
        typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(ip, new object[] { new KeyEventArgs(Keys.Return) });
        Assert.True(Env.Pump(() => Started(2) == "Play\nHost\nJoin 100.64.0.7"));
        Assert.Contains("last_ip=100.64.0.7", File.ReadAllLines(Path.Combine(Program.LauncherDir, "settings.txt")));

        Env.Field<GiltButton>(f, "prev").PerformClick();
        Assert.True(Env.Pump(() => Started(1) == "Play"));
        Assert.Contains("started Play.bat from build 1", File.ReadAllText(Path.Combine(Program.Root, "logs", "launcher.log")));
        f.Close();

        // A new window must load the saved address back from settings.txt.
        f = Env.Open("Up to date: build 2.");
        Assert.Equal("100.64.0.7", Env.Field<TextBox>(f, "ip").Text);
        f.Close();
    }

    [Fact]
    public void The_log_shows_and_hides_and_the_window_closes()
    {
        Env.Reset();
        // No servers are listed, so the check fails and the log has that failure to show.
        var f = Env.Open("Could not reach");
        var log = Env.Field<TextBox>(f, "log");
        var logBtn = Env.Field<GiltButton>(f, "logBtn");
        Assert.False(log.Visible);
        logBtn.PerformClick();
        Assert.True(log.Visible);
        Assert.Equal("Hide log", logBtn.Text);
        Assert.Contains("Could not reach", log.Text);
        Assert.Contains("Could not reach", File.ReadAllText(Path.Combine(Program.Root, "logs", "launcher.log")));
        logBtn.PerformClick();
        Assert.Equal("Show log", logBtn.Text);
        Env.Field<GiltButton>(f, "closeBtn").PerformClick();
        Assert.True(f.IsDisposed);
    }

    [Fact]
    public void Self_update_refuses_a_bad_hash_then_hands_over_to_the_new_launcher()
    {
        var server = Env.Dir("server");
        Env.Reset(server);
        var exe = typeof(Program).Assembly.Location;
        // The test assembly itself is published as launcher 1.0.1, so the check offers it as an
        // update.
        var m = Publish.Run(Env.Game(), 1, server, exe, "1.0.1");
        var good = m.Launcher.Sha256;
        // With a wrong recorded hash the launcher must keep itself and leave no Launcher.new.exe
        // behind.
        m.Launcher.Sha256 = new string('0', 64);
        m.Save(Path.Combine(server, "manifest.json"));
        var newExe = Path.Combine(Program.LauncherDir, "Launcher.new.exe");
        Env.Open("The new launcher did not match its hash; keeping this one.").Close();
        Assert.False(File.Exists(newExe));

        m.Launcher.Sha256 = good;
        m.Save(Path.Combine(server, "manifest.json"));
        try
        {
            var f = new MainForm();
            f.Show();
            // With the right hash the window hands over and closes itself.
            Assert.True(Env.Pump(() => f.IsDisposed));
            // The new copy replaces the installed one and starts it; that one finds no newer launcher.
            m.Launcher = null;
            m.Save(Path.Combine(server, "manifest.json"));
            // Handover is done when the installed exe exists, the staged copy is gone and the new
            // process has logged a finished check; this waits 60 seconds because a new mono
            // process has to start.
            Assert.True(Env.Pump(() => File.Exists(Program.InstalledExe) && !File.Exists(newExe)
                && File.ReadAllText(Path.Combine(Program.Root, "logs", "launcher.log")).Contains("Ready: build 1."), 60));
            Assert.Equal(good, Cdc.HashFile(Program.InstalledExe, false, null, null, null));
        }
        finally { Env.KillUnder(Program.Root); }
    }

    [Fact]
    public void Started_from_elsewhere_it_installs_itself_and_starts_the_installed_copy()
    {
        var root = Env.Dir("root");
        var dl = Env.Dir("downloads");
        // The launcher is started from a downloads folder holding its own server.txt, while a
        // stale Launcher.new.exe waits in the root's launcher folder.
        File.Copy(typeof(Program).Assembly.Location, Path.Combine(dl, "Launcher.exe"));
        File.WriteAllText(Path.Combine(dl, "server.txt"), Path.Combine(dl, "no-server"));
        Directory.CreateDirectory(Path.Combine(root, "launcher"));
        File.WriteAllText(Path.Combine(root, "launcher", "Launcher.new.exe"), "stale");
        var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(dl, "Launcher.exe") + "\"") { UseShellExecute = false };
        // EVMEVAN_ROOT points the child process at this fresh root instead of the tests' own.
        psi.EnvironmentVariables["EVMEVAN_ROOT"] = root;
        var log = Path.Combine(root, "logs", "launcher.log");
        try
        {
            // The copy in downloads must exit with 0; the installed copy's failed check is then
            // awaited in the log.
            using (var p = Process.Start(psi)) { p.WaitForExit(); Assert.Equal(0, p.ExitCode); }
            Assert.True(Env.Pump(() => File.Exists(log) && File.ReadAllText(log).Contains("Could not reach the update server")));
            // server.txt must be carried into the install, the launcher copied there and the stale
            // staged exe removed.
            Assert.Equal(Path.Combine(dl, "no-server"), File.ReadAllText(Path.Combine(root, "launcher", "server.txt")));
            Assert.True(File.Exists(Path.Combine(root, "launcher", "Launcher.exe")));
            Assert.False(File.Exists(Path.Combine(root, "launcher", "Launcher.new.exe")));
        }
        finally { Env.KillUnder(root); }
    }
}
