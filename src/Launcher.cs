/*
 * Entry point that sorts the command line into one of three paths: the copy uninstaller, the
 * launcher uninstaller, or the launcher window. Before choosing, it applies any test folder given
 * on the command line, refuses to run if that folder isn't in use, and loads the settings and
 * language. The window path takes a named mutex so only one launcher runs per kind of copy, and
 * hands over to the installed copy when it isn't that copy. It then unpacks the embedded ui and
 * bin files into a per-build folder, loads WebView2 from there and runs the GUI, restarting
 * afterwards if asked. runtimeDir is set during unpacking and read by ForgetRuntime, so a loading
 * failure can force the next start to unpack again.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;

static class Launcher
{
    public const string Version = "1.0.0";
    public const string Title = "Pokédex Launcher";
    public const string UserAgent = "PokedexLauncher/" + Version + " (Windows)";
    public const string ShortcutName = "Pokédex Launcher.lnk";
    public static readonly string Site =
        (Environment.GetEnvironmentVariable("POKEDEX_UPDATE_SITE") ?? "https://pokedex.example/").TrimEnd('/') + "/";

    public static readonly string Exe = Assembly.GetExecutingAssembly().Location;
    public static LauncherSettings Settings = new LauncherSettings();

    /// <summary>
    /// A starting value from the UI culture only; SetLanguage replaces it once the settings are
    /// loaded.
    /// </summary>
    static bool spanish = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "es";

    public static readonly string LogFile = Path.Combine(Path.GetTempPath(), "PokedexLauncher.log");
    static readonly object logLock = new object();

    /// <summary>
    /// Null until ExtractRuntime runs, so ForgetRuntime does nothing for failures that happen
    /// before unpacking.
    /// </summary>
    static string runtimeDir;

    public static string DataDir
    {
        get { return Path.Combine(Copies.LocalAppData, "Pokedex Launcher"); }
    }
    public static string InstallDir
    {
        get { return Path.Combine(Copies.LocalAppData, "Programs", "Pokedex Launcher"); }
    }
    public static string InstalledExe
    {
        get { return Path.Combine(InstallDir, "PokedexLauncher.exe"); }
    }
    public static string WindowFile
    {
        get { return Path.Combine(DataDir, "window.txt"); }
    }
    // 1095: a second start posts this message at a hidden window to bring it back.
    public const int WmComeBack = 0x447;
    public static string UninstallKey
    {
        get { return "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\PokedexLauncher" + (Copies.Testing ? "Test" : ""); }
    }
    // Panel names and notices say this plainly in a test copy, so two copies
    // side by side never leave a tester unsure which one they just updated.
    public static string TestSuffix { get { return Copies.Testing ? " (test)" : ""; } }
    // What a copy re-run from the registry Uninstall entry must keep using:
    // that command line holds no environment variable, so without this flag it
    // would come back here as the one install location instead.
    public static string TestHomeArg
    {
        get { return Copies.Testing ? " --test-home " + Quote(Copies.TestHome.TrimEnd('\\')) : ""; }
    }
    public static string DisplayName { get { return Title + TestSuffix; } }

    // Settings and Install must agree on which copy is "the" installed one.
    public static bool IsInstalledCopy { get { return SamePath(Exe, InstalledExe); } }

    // "es" or "en" as chosen; anything else follows the system's language.
    public static void SetLanguage(string lang)
    {
        // For example, "fr" on a Spanish system gives Spanish, and "en" on the same system gives
        // English.
        spanish = lang == "es" || (lang != "en"
            && System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "es");
    }
    public static string Culture { get { return spanish ? "es" : "en"; } }
    public static string T(string en, string es) { return spanish ? es : en; }

    // Called from two threads: the main thread and the module's background one.
    public static void Log(string line)
    {
        // The lock only orders writers inside this process. The three attempts, 30 ms apart, cover
        // another process holding the file; after the third failure the line is dropped without an
        // error.
        lock (logLock)
        {
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                try
                {
                    var info = new FileInfo(LogFile);
                    // Rotates at 2 MiB and keeps one old file. The previous .old is deleted first
                    // because File.Move fails when its target exists.
                    if (info.Exists && info.Length > 2 * 1024 * 1024)
                    {
                        File.Delete(LogFile + ".old");
                        File.Move(LogFile, LogFile + ".old");
                    }
                    File.AppendAllText(LogFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")
                        + " [" + Process.GetCurrentProcess().Id + (Copies.Testing ? " test" : "") + "] " + line + "\r\n");
                    return;
                }
                catch (Exception) { Thread.Sleep(30); }
            }
        }
    }

    [STAThread]
    static int Main(string[] args)
    {
        // Runs first so the variable is set before InTestHomeIfAsked and the settings load look at
        // the test copy.
        UseTestHome(args);

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // The OR adds TLS 1.2 to the protocols already allowed rather than replacing them.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

        // Failure is ignored; the launcher simply keeps whatever directory it started in.
        try { Environment.CurrentDirectory = Path.GetTempPath(); } catch (Exception) { }

        bool silent = Has(args, "/silent") || Has(args, "--silent");
        // Checked before the settings load, so a mis-started copy reads nothing from the real
        // home.
        if (!InTestHomeIfAsked(args)) return 1;
        Settings = LauncherSettings.Load();
        SetLanguage(Settings.Lang);
        try
        {
            // A file name beginning with "Uninstall " selects the copy uninstaller even without
            // the flag.
            if (Has(args, "/uninstall") || Path.GetFileName(Exe).StartsWith("Uninstall ", StringComparison.OrdinalIgnoreCase))
                return CopyUninstaller.Run(args, silent);
            if (Has(args, "--uninstall-launcher"))
                return LauncherUninstaller.Run(args, silent);
            return RunWindow(args);
        }
        catch (Exception e)
        {
            // ForgetRuntime acts only on DLL and file-loading failures. With /silent no dialog is
            // shown, and the exit code is 1 in either case.
            Log("Stopped: " + e);
            ForgetRuntime(e);
            if (!silent)
                MessageBox.Show(
                    T("The Pokédex Launcher hit a problem and has to close:\r\n\r\n", "El Pokédex Launcher tuvo un problema y tiene que cerrarse:\r\n\r\n")
                    + e.Message + T("\r\n\r\nDetails are in ", "\r\n\r\nHay detalles en ") + LogFile,
                    Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    // The test folder comes on the command line; an explicit variable wins.
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void UseTestHome(string[] args)
    {
        // The flag only fills in a missing variable, so an explicit POKEDEX_TEST_HOME wins.
        string home = Arg(args, "--test-home");
        if (!string.IsNullOrEmpty(home) && string.IsNullOrEmpty(Environment.GetEnvironmentVariable("POKEDEX_TEST_HOME")))
            Environment.SetEnvironmentVariable("POKEDEX_TEST_HOME", home);
    }

    // A copy that asked for a test folder but is not running as the test copy
    // would write into the real home, so it stops instead.
    [MethodImpl(MethodImplOptions.NoInlining)]
    static bool InTestHomeIfAsked(string[] args)
    {
        // Passes when no test folder was asked for, or when one was and the test copy is in use.
        if (string.IsNullOrEmpty(Arg(args, "--test-home")) || Copies.Testing) return true;
        Log("Stopped: --test-home was given but the test folder isn't in use");
        return false;
    }

    static int RunWindow(string[] args)
    {
        bool mine;
        // The test copy uses its own mutex name, so a test copy and a real one can run side by
        // side. mine reports whether this process got ownership at creation.
        using (var mutex = new Mutex(true, "Local\\PokedexLauncher" + (Copies.Testing ? "Test" : ""), out mine))
        {
            // --restart and --installed mean a previous process is handing over, so TakeLock waits
            // for it; any other start tries to bring the open window forward.
            if (!mine && !TakeLock(mutex, Has(args, "--restart") || Has(args, "--installed")))
                return 0;

            // A copy started from anywhere else hands over to the installed
            // one, so the shortcut and the uninstaller agree on a single copy.
            if (!IsInstalledCopy && !Has(args, "--no-install"))
            {
                string installed = SelfInstall.Run();
                if (installed != null)
                {
                    // Released before the installed copy starts; that copy is started with
                    // --installed, so it waits in TakeLock until the lock is free.
                    mutex.ReleaseMutex();
                    try
                    {
                        Process.Start(new ProcessStartInfo(installed, "--installed")
                        {
                            UseShellExecute = false,
                            WorkingDirectory = Path.GetTempPath()
                        });
                        return 0;
                    }
                    catch (Exception e)
                    {
                        Log("Couldn't open the installed launcher, so this one stays open: " + e.Message);
                        // If the start failed, the lock is taken back without waiting. An
                        // abandoned mutex still grants ownership, so that exception is ignored.
                        try { mutex.WaitOne(0); }
                        catch (AbandonedMutexException) { }
                    }
                }
            }

            SelfUpdate.CleanUp();

            string runtime = ExtractRuntime();
            string bin = Path.Combine(runtime, "bin");
            // POKEDEX_LAUNCHER_UI may point at another GUI folder for development.
            string ui = Path.Combine(runtime, "ui");
            string probe = Environment.GetEnvironmentVariable("POKEDEX_LAUNCHER_UI");
            if (!string.IsNullOrEmpty(probe))
            {
                // GetFullPath makes the StartsWith(runtime) test in the log line and the
                // comparison passed to Gui.Run tell a custom folder from the built-in one.
                if (File.Exists(Path.Combine(probe, "index.html"))) ui = Path.GetFullPath(probe);
                else Log("POKEDEX_LAUNCHER_UI has no index.html (" + probe + "); showing the built-in GUI");
            }

            // Registered before Gui.Run so the WebView2 assemblies are found in the unpacked bin
            // folder.
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) => ResolveWebView2(bin, e.Name);

            Log("Started " + Version + " from " + Exe + (ui.StartsWith(runtime) ? "" : ", GUI from " + ui));
            bool restart = Gui.Run(bin, ui, ui != Path.Combine(runtime, "ui"));
            // Wrapped in a try because ReleaseMutex throws when this thread doesn't own the mutex,
            // for instance when retaking it after a failed handover did not succeed.
            try { mutex.ReleaseMutex(); } catch (Exception) { }

            if (restart)
            {
                try
                {
                    Process.Start(new ProcessStartInfo(Exe, RestartArgs(args))
                    {
                        UseShellExecute = false,
                        WorkingDirectory = Path.GetTempPath()
                    });
                }
                catch (Exception e) { Log("Couldn't restart: " + e.Message); }
            }
            return 0;
        }
    }

    // A restarted or handed-over copy waits for the old one to let go;
    // otherwise the window already open is brought to the front.
    static bool TakeLock(Mutex mutex, bool wait)
    {
        // Each pass waits at most 250 ms, so a 20-second deadline allows about 80 waits.
        DateTime deadline = DateTime.Now.AddSeconds(wait ? 20 : 10);
        do
        {
            // Tried on every pass, so a window that appears while this copy is waiting is still
            // found.
            if (!wait && FocusExisting())
            {
                Log("Already open: brought that window to the front");
                return false;
            }
            // An abandoned mutex means the previous owner exited without releasing it; ownership
            // passes to this thread anyway.
            try { if (mutex.WaitOne(250)) return true; }
            catch (AbandonedMutexException) { return true; }
        } while (DateTime.Now <= deadline);
        Log("Another launcher kept the lock, so this one stops");
        return false;
    }

    static string RestartArgs(string[] args)
    {
        string restart = "--restart";
        if (Has(args, "--no-install")) restart += " --no-install";
        string home = Arg(args, "--test-home");
        // For args {"--no-install", "--test-home", "C:\T\"} this returns: --restart --no-install
        // --test-home "C:\T". The trailing backslash is trimmed because, before a closing quote,
        // it would escape that quote when the command line is parsed.
        if (!string.IsNullOrEmpty(home)) restart += " --test-home " + Quote(home.TrimEnd('\\'));
        return restart;
    }

    static string ExtractRuntime()
    {
        Assembly self = Assembly.GetExecutingAssembly();
        // The first 12 hex digits of the module's version id, so each build unpacks into its own
        // folder.
        string tag = self.ManifestModule.ModuleVersionId.ToString("N").Substring(0, 12);
        string root = Path.Combine(DataDir, "runtime");
        string ours = Path.Combine(root, tag);

        // Only ui/ and bin/ resources are unpacked, and any name with a ".." segment is skipped so
        // no file lands outside the folder.
        string[] resources = self.GetManifestResourceNames()
            .Where(n => (n.StartsWith("ui/") || n.StartsWith("bin/")) && !n.Split('/').Contains(".."))
            .ToArray();

        // Set before unpacking so that a failure during it can still clear the marker.
        runtimeDir = ours;
        if (!Intact(self, ours, resources))
        {
            // The process id and tick count make the staging folder unique, so two launchers
            // unpacking at once never write into the same files.
            string stage = Path.Combine(root, "t" + Process.GetCurrentProcess().Id + "-" + DateTime.Now.Ticks.ToString("x"));
            int files = 0;
            foreach (string name in resources)
            {
                string to = Path.Combine(stage, name.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                using (var from = self.GetManifestResourceStream(name))
                using (var output = File.Create(to)) from.CopyTo(output);
                files++;
            }
            // Written last: no folder that exists without it gets trusted.
            File.WriteAllText(Path.Combine(stage, "complete.txt"),
                Version + " " + DateTime.Now.ToString("o") + " " + files + " files");

            // Another launcher may have moved a complete copy into place in the meantime; Intact
            // then succeeds and this stage is discarded. There are up to 8 attempts, with sleeps
            // growing 250, 500 … 1750 ms, before the error is rethrown.
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    if (Intact(self, ours, resources)) break;
                    if (Directory.Exists(ours)) Directory.Delete(ours, true);
                    Directory.Move(stage, ours);
                    break;
                }
                catch (Exception e)
                {
                    if (attempt == 8) throw;
                    Log("Putting the unpacked files in place failed (" + e.Message + "), trying again");
                    Thread.Sleep(250 * attempt);
                }
            }
            // After a successful move the stage no longer exists, so this single attempt succeeds
            // at once.
            DeleteFolder(stage, 1);
            Log("Unpacked " + files + " files into " + ours);
        }

        // Removes other builds' folders and leftover stages. Errors are ignored because another
        // running launcher may still be using its folder.
        foreach (string dir in Directory.GetDirectories(root))
            if (!string.Equals(Path.GetFileName(dir), tag, StringComparison.OrdinalIgnoreCase))
                try { Directory.Delete(dir, true); } catch (Exception) { }

        return ours;
    }

    /// <summary>
    /// Checks the marker and each file's length against its resource; contents aren't compared. Any
    /// exception, such as a missing folder, counts as not intact.
    /// </summary>
    static bool Intact(Assembly asm, string dir, string[] names)
    {
        try
        {
            if (!File.Exists(Path.Combine(dir, "complete.txt"))) return false;
            foreach (string name in names)
            {
                var f = new FileInfo(Path.Combine(dir, name.Replace('/', Path.DirectorySeparatorChar)));
                using (var s = asm.GetManifestResourceStream(name))
                    if (!f.Exists || f.Length != s.Length) return false;
            }
            return true;
        }
        catch (Exception) { return false; }
    }

    // A failure tied to a DLL means the files on disk are not what the marker
    // claims, so the marker is removed to make the next start unpack again.
    public static void ForgetRuntime(Exception e)
    {
        bool toolchain = false;
        // Walks the whole inner-exception chain, so a loading failure wrapped in another exception
        // still counts.
        for (Exception x = e; x != null; x = x.InnerException)
            if (x is DllNotFoundException || x is BadImageFormatException || x is FileNotFoundException || x is FileLoadException)
                toolchain = true;
        if (!toolchain || runtimeDir == null) return;
        try
        {
            File.Delete(Path.Combine(runtimeDir, "complete.txt"));
            Log("The next start unpacks the launcher's files again (" + e.GetType().Name + ")");
        }
        catch (Exception) { }
    }

    static Assembly ResolveWebView2(string bin, string fullName)
    {
        try
        {
            string name = new AssemblyName(fullName).Name;
            // Only the two WebView2 assemblies are handled. Returning null for anything else
            // leaves normal resolution to fail as it would.
            if (name != "Microsoft.Web.WebView2.Core" && name != "Microsoft.Web.WebView2.WinForms") return null;
            string file = Path.Combine(bin, name + ".dll");
            return File.Exists(file) ? Assembly.LoadFrom(file) : null;
        }
        catch (Exception e) { Log("Couldn't load " + fullName + ": " + e.Message); ForgetRuntime(e); return null; }
    }

    static bool FocusExisting()
    {
        try
        {
            // window.txt holds the window handle, the process id and optionally "hidden",
            // separated by spaces. Any parse or read failure returns false.
            string[] parts = File.ReadAllText(WindowFile).Trim().Split(' ');
            IntPtr h = new IntPtr(long.Parse(parts[0]));
            uint pid;
            Native.GetWindowThreadProcessId(h, out pid);
            // The process id check keeps a handle value reused by some other window from being
            // brought forward.
            if (!Native.IsWindow(h) || pid != uint.Parse(parts[1])) return false;
            if (parts.Length > 2 && parts[2] == "hidden")
                return Native.PostMessage(h, WmComeBack, IntPtr.Zero, IntPtr.Zero);
            if (!Native.IsWindowVisible(h)) return false;
            if (Native.IsIconic(h)) Native.ShowWindow(h, Native.SW_RESTORE);
            Native.SetForegroundWindow(h);
            return true;
        }
        catch (Exception) { return false; }
    }

    public static bool Has(string[] args, string flag)
    {
        return args.Any(a => string.Equals(a, flag, StringComparison.OrdinalIgnoreCase));
    }
    public static string Arg(string[] args, string flag)
    {
        int i = Array.FindIndex(args, a => string.Equals(a, flag, StringComparison.OrdinalIgnoreCase));
        // Null when the flag is missing or is the last argument.
        return i < 0 || i + 1 >= args.Length ? null : args[i + 1];
    }

    // Full paths collapse double dots and trailing backslashes, and the
    // comparisons ignore case, which comparing the raw strings never could.
    public static string Full(string path)
    {
        // Empty or unresolvable paths give "", which SamePath and Inside treat as no match.
        if (string.IsNullOrEmpty(path)) return "";
        try { return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar); }
        catch (Exception) { return ""; }
    }

    public static bool SamePath(string a, string b)
    {
        string fa = Full(a);
        return fa != "" && string.Equals(fa, Full(b), StringComparison.OrdinalIgnoreCase);
    }

    public static bool Inside(string path, string folder)
    {
        string f = Full(folder);
        // The separator is appended so that "C:\Foo" does not count as containing "C:\Foobar\x".
        return f != "" && Full(path).StartsWith(f + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    // Retries for a while: the target may still be held by a copy that is closing.
    public static void CopyFile(string from, string to)
    {
        // The source is read once, before the retries; 5 attempts 700 ms apart, and then the last
        // error is rethrown.
        byte[] bytes = File.ReadAllBytes(from);
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                if (File.Exists(to)) File.Delete(to);
                File.WriteAllBytes(to, bytes);
                return;
            }
            catch (Exception) { if (attempt == 5) throw; Thread.Sleep(700); }
        }
    }

    public static bool DeleteFolder(string folder, int attempts)
    {
        for (int i = 1; i <= attempts; i++)
        {
            // True when the folder is deleted or was absent. After the last failed attempt, the
            // result is whether the folder is gone anyway.
            try { if (Directory.Exists(folder)) Directory.Delete(folder, true); return true; }
            catch (Exception) { Thread.Sleep(1000); }
        }
        return !Directory.Exists(folder);
    }

    public static void DeleteSelfLater(string prefix)
    {
        // Only a file whose name starts with the prefix is removed, so an ordinary launcher is
        // left alone.
        if (!Path.GetFileName(Exe).StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return;
        try
        {
            // A running exe can't be deleted, so cmd first waits about two seconds with three
            // pings to localhost, giving this process time to exit, and then deletes the file.
            Process.Start(new ProcessStartInfo("cmd.exe", "/c ping -n 3 127.0.0.1 >nul & del /f /q \"" + Exe + "\"")
            {
                CreateNoWindow = true, UseShellExecute = false,
                WindowStyle = ProcessWindowStyle.Hidden, WorkingDirectory = Path.GetTempPath()
            });
        }
        catch (Exception) { }
    }

    public static string Quote(string arg)
    {
        return "\"" + arg + "\"";
    }
}

/// <summary>
/// An exception that carries only a message.
/// </summary>
class LauncherException : Exception
{
    public LauncherException(string message) : base(message) { }
}
