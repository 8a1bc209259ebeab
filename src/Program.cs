/*
 * Decides what the launcher does from its arguments and its own location. With --replace it acts
 * as a self-update copier: it waits for an old process, overwrites the target with itself and
 * starts the target. When run from anywhere other than the installed path, and without --portable,
 * it installs itself there, relaunches and exits. Otherwise it opens MainForm, guarded by a named
 * mutex. Every path below comes from Root, and the helpers cover shortcuts, the server list and
 * version comparison.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace EvmeVan.Launcher
{
    static class Program
    {
        public const string Version = "1.0.0";
        /// <summary>
        /// Read once, when the type is first used. An empty EVMEVAN_ROOT counts as unset.
        /// </summary>
        public static readonly string Root =
            !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("EVMEVAN_ROOT"))
                ? Environment.GetEnvironmentVariable("EVMEVAN_ROOT")
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvmeVan");
        public static string LauncherDir { get { return Path.Combine(Root, "launcher"); } }
        public static string InstalledExe { get { return Path.Combine(LauncherDir, "Launcher.exe"); } }

        [STAThread]
        static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            try
            {
                string me = Assembly.GetExecutingAssembly().Location;

                // --replace <target> : self-update helper
                int rep = Array.IndexOf(args, "--replace");
                // Requires a value after --replace. The --pid pair is optional and is only
                // honoured when it also has a value.
                if (rep >= 0 && rep + 1 < args.Length)
                {
                    int pidIdx = Array.IndexOf(args, "--pid");
                    if (pidIdx >= 0 && pidIdx + 1 < args.Length)
                    {
                        // A non-numeric pid throws here. The outer catch reports it and returns 1.
                        int pid = int.Parse(args[pidIdx + 1]);
                        WaitExit(pid);
                    }
                    string target = args[rep + 1];
                    // Retries while the target is still locked. Attempts 0 to 20 sleep 500 ms
                    // after an IOException, and the failure on attempt 21 is rethrown. That gives
                    // at most 22 copies and about 10.5 s of waiting.
                    for (int attempt = 0; ; attempt++)
                    {
                        try { File.Copy(me, target, true); break; }
                        catch (IOException) { if (attempt > 20) throw; Thread.Sleep(500); }
                    }
                    Process.Start(target);
                    return 0;
                }

                // First run from somewhere else: install into the fixed location.
                if (!string.Equals(Path.GetFullPath(me), Path.GetFullPath(InstalledExe), StringComparison.OrdinalIgnoreCase)
                    && Array.IndexOf(args, "--portable") < 0)
                {
                    // The path check is case-insensitive on full paths, so a relative launch of
                    // the installed exe is not reinstalled. server.txt is copied alongside so the
                    // installed copy reads the same servers.
                    Directory.CreateDirectory(LauncherDir);
                    File.Copy(me, InstalledExe, true);
                    string server = Path.Combine(Path.GetDirectoryName(me), "server.txt");
                    if (File.Exists(server))
                        File.Copy(server, Path.Combine(LauncherDir, "server.txt"), true);
                    // Shortcuts are only made for the default root. Custom roots get none.
                    if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("EVMEVAN_ROOT"))) MakeShortcuts();
                    Process.Start(InstalledExe);
                    return 0;
                }

                // stale self-update download
                string newExe = Path.Combine(LauncherDir, "Launcher.new.exe");
                // A locked leftover is ignored and is retried on a later start.
                if (File.Exists(newExe)) { try { File.Delete(newExe); } catch (IOException) { } }

                bool created;
                // The mutex is requested as initially owned. created is false when another process
                // already holds the name, and that instance keeps running alone.
                using (var mutex = new Mutex(true, "EvmeVanLauncher", out created))
                {
                    if (!created)
                    {
                        MessageBox.Show("The EvmeVan launcher is already open.");
                        return 0;
                    }
                    Application.Run(new MainForm());
                }
                return 0;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "EvmeVan launcher");
                return 1;
            }
        }

        static void WaitExit(int pid)
        {
            // Waits at most 15 s and then continues regardless. GetProcessById throws
            // ArgumentException when the pid is not running, which counts as already exited.
            try { Process.GetProcessById(pid).WaitForExit(15000); } catch (ArgumentException) { }
        }

        public static void MakeShortcuts()
        {
            // Late-bound COM call to WScript.Shell that writes EvmeVan.lnk to both the desktop and
            // the Start menu Programs folder. Existing links are overwritten by Save.
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            object shell = Activator.CreateInstance(t);
            foreach (string dir in new[] { Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                                            Environment.GetFolderPath(Environment.SpecialFolder.Programs) })
            {
                string lnk = Path.Combine(dir, "EvmeVan.lnk");
                object sc = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
                Type st = sc.GetType();
                st.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { InstalledExe });
                st.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { LauncherDir });
                st.InvokeMember("Description", BindingFlags.SetProperty, null, sc, new object[] { "EvmeVan (updates, then plays)" });
                st.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
            }
        }

        public static List<string> Servers()
        {
            // Prefers the installed server.txt and falls back to one beside the running exe. A
            // missing file gives an empty list. Blank lines and lines starting with # are dropped,
            // and file order is kept.
            string srv = Path.Combine(LauncherDir, "server.txt");
            if (!File.Exists(srv)) srv = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "server.txt");
            if (!File.Exists(srv)) return new List<string>();
            List<string> list = new List<string>();
            foreach (string line in File.ReadAllLines(srv))
            {
                string l = line.Trim();
                if (l.Length > 0 && !l.StartsWith("#")) list.Add(l);
            }
            return list;
        }

        /// <summary>
        /// Unparseable strings count as 0.0, so CompareVersion("1.2", "abc") is positive. Version
        /// treats missing parts as lower, so "1.0" sorts below "1.0.0".
        /// </summary>
        public static int CompareVersion(string a, string b)
        {
            System.Version va, vb;
            if (!System.Version.TryParse(a, out va)) va = new System.Version(0, 0);
            if (!System.Version.TryParse(b, out vb)) vb = new System.Version(0, 0);
            return va.CompareTo(vb);
        }
    }
}
