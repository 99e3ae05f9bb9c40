using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using Microsoft.Win32;

// Finding and removing Pokédex installs: install folders, running copies,
// shortcuts and the Apps & features registration.
static class Copies {
    // POKEDEX_TEST_HOME reroutes every lookup below into a throwaway folder,
    // so tests can install and uninstall without touching real copies.
    public static readonly string TestHome = Environment.GetEnvironmentVariable("POKEDEX_TEST_HOME");
    // True while that reroute is in use.
    public static bool Testing { get { return !string.IsNullOrEmpty(TestHome); } }
    // Under test a subfolder of the test home, never the real Local AppData.
    public static string LocalAppData
    {
        get { return Testing ? Path.Combine(TestHome, "LocalAppData") : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); }
    }

    public static string NormalDataDir { get { return Path.Combine(LocalAppData, "Pokedex"); } }
    public static string BetaDataDir { get { return Path.Combine(LocalAppData, "Pokedex Beta"); } }
    public static string InstallDir(bool beta) { return Path.Combine(LocalAppData, "Programs", beta ? "Pokedex Beta" : "Pokedex"); }

    public static string Desktop { get { return Testing ? Path.Combine(TestHome, "Desktop") : Environment.GetFolderPath(Environment.SpecialFolder.Desktop); } }
    public static string StartMenu
    {
        get
        {
            return Testing
                ? Path.Combine(TestHome, "Start Menu")
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Microsoft", "Windows", "Start Menu", "Programs");
        }
    }

    public static string[] ShortcutDirs() { return new[] { Desktop, StartMenu }; }
    public static string ShortcutName(bool beta) { return beta ? "Pokédex Beta.lnk" : "Pokédex.lnk"; }
    /// <summary>
    /// Under test the key gets a "Test" suffix, so a test registration never overwrites a real one.
    /// </summary>
    public static string UninstallKey(bool beta) { return @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + (beta ? "PokedexBeta" : "Pokedex") + (Testing ? "Test" : ""); }

    public static bool IsBeta(string folder) { return File.Exists(Path.Combine(folder, "BETA")); }
    // A missing or unreadable marker counts as no.
    public static bool Replaces(string folder)
    {
        // Any content of the BETA marker that contains "replaces=normal" counts.
        try { return File.ReadAllText(Path.Combine(folder, "BETA")).Contains("replaces=normal"); }
        catch (Exception) { return false; }
    }

    // Every install folder of the given edition, gathered from:
    //  1. the recorded install path (normal edition only),
    //  2. the default folder,
    //  3. folders behind the shortcuts, and
    //  4. folders of running Pokédex processes.
    public static List<string> Find(bool beta, string except)
    {
        List<string> raw = new List<string>();
        if (!beta)
        {
            // A missing or unreadable install-path.txt is skipped silently.
            try { raw.Add(File.ReadAllText(Path.Combine(NormalDataDir, "install-path.txt")).Trim()); }
            catch (Exception) { }
        }
        raw.Add(InstallDir(beta));
        foreach (string dir in ShortcutDirs())
            foreach (string name in new[] { ShortcutName(false), ShortcutName(true) })
            {
                string target = ShortcutTarget(Path.Combine(dir, name));
                if (target != null) raw.Add(Path.GetDirectoryName(target));
            }
        // Processes of either edition are gathered. Those that cannot be read are skipped.
        foreach (Process p in Process.GetProcessesByName("Pokedex"))
            try { raw.Add(Path.GetDirectoryName(p.MainModule.FileName)); }
            catch (Exception) { continue; } // exited, or access denied
        // The excluded folder is normalised the same way, so a trailing backslash or a relative
        // form still matches.
        string skip = Clean(except);
        // A folder counts only when it holds both Pokedex.exe and app\index.html, so a leftover
        // data folder is never picked. Unusable paths were turned into "" and are dropped here.
        // Distinct is case-insensitive because several sources usually name the same folder.
        return raw.Select(Clean).Where(f => f != ""
            && !string.Equals(f, skip, StringComparison.OrdinalIgnoreCase)
            && File.Exists(Path.Combine(f, "Pokedex.exe"))
            && File.Exists(Path.Combine(f, "app", "index.html"))
            // Only the requested edition.
            && IsBeta(f) == beta
            // Never a folder carrying the publisher tools.
            && !Directory.Exists(Path.Combine(f, "tools", "cachyos-publisher"))
            // Under test, only folders inside the test home.
            && (!Testing || f.StartsWith(Clean(TestHome) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    // Normalised full path without a trailing backslash; "" when unusable.
    private static string Clean(string f)
    {
        if (string.IsNullOrEmpty(f)) return "";
        // A drive root such as "C:\" comes back as "C:". Callers add the separator back before
        // prefix tests.
        try { return Path.GetFullPath(f).TrimEnd(Path.DirectorySeparatorChar); }
        catch (Exception) { return ""; }
    }

    private static bool Inside(string path, IEnumerable<string> folders)
    {
        // The separator appended to each folder keeps "Pokedex Beta" from matching "Pokedex", and
        // a path equal to the folder itself does not count. A null path, such as an unreadable
        // shortcut, never matches.
        return path != null && folders.Any(f => path.StartsWith(Clean(f) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
    }

    // Running Pokédex processes inside the given folders. Waits for each to
    // exit; kills a straggler.
    public static void Close(IEnumerable<string> folders)
    {
        List<string> raw = folders.ToList();
        foreach (Process p in Process.GetProcessesByName("Pokedex"))
            try
            {
                if (p.Id == Process.GetCurrentProcess().Id) continue; // not ourselves
                if (!Inside(Path.GetFullPath(p.MainModule.FileName), raw)) continue;
                p.CloseMainWindow();
                // The window gets 15 seconds to close. After Kill, the wait is at most 5 more
                // seconds, and the loop moves on either way.
                if (!p.WaitForExit(15000)) { p.Kill(); p.WaitForExit(5000); }
            }
            catch (Exception) { continue; }
    }

    // Send to the Recycle Bin rather than rmdir — a wrong pick is then
    // recoverable rather than permanent.
    public static string Recycle(string folder)
    {
        try
        {
            Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(folder,
                Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
            return null;
        }
        catch (Exception ex) { return ex.Message; }
    }

    // ---- Shortcuts (WScript.Shell) --------------------------------------

    // Mono has no COM: there the stand-in from stubs/WScriptShell makes the shortcuts.
    private static object Shell()
    {
        try { return Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")); }
        catch (NotImplementedException) { return Activator.CreateInstance(Type.GetType("WScriptShell.Shell, WScriptShell", true)); }
    }

    public static string ShortcutTarget(string lnk)
    {
        if (!File.Exists(lnk)) return null;
        try
        {
            // Late binding through InvokeMember avoids a compile-time COM reference. Any failure
            // yields null.
            object sh = Shell(), sc = sh.GetType().InvokeMember("CreateShortcut",
                System.Reflection.BindingFlags.InvokeMethod, null, sh, new object[] { lnk });
            return (string)sc.GetType().InvokeMember("TargetPath",
                System.Reflection.BindingFlags.GetProperty, null, sc, null);
        }
        catch (Exception) { return null; }
    }

    public static void MakeShortcut(string lnk, string exe, string description)
    {
        // The shortcut folder may not exist yet, for example under a fresh test home.
        Directory.CreateDirectory(Path.GetDirectoryName(lnk));
        object sh = Shell(), sc = sh.GetType().InvokeMember("CreateShortcut",
            System.Reflection.BindingFlags.InvokeMethod, null, sh, new object[] { lnk });
        Type t = sc.GetType();
        t.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { exe });
        t.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { Path.GetDirectoryName(exe) });
        // ",0" takes the first icon stored in the exe.
        t.InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { exe + ",0" });
        t.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { description });
        t.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, sc, null);
    }

    public static void RemoveShortcutsInto(IEnumerable<string> folders)
    {
        List<string> raw = folders.ToList();
        foreach (string dir in ShortcutDirs())
            foreach (string name in new[] { ShortcutName(false), ShortcutName(true) })
            {
                string lnk = Path.Combine(dir, name);
                // A failed delete leaves that shortcut and moves on to the next.
                try { if (Inside(ShortcutTarget(lnk), raw)) File.Delete(lnk); }
                catch (Exception) { continue; }
            }
    }

    // ---- Apps & features registration -----------------------------------

    // Forget each edition's registration only when it still names this
    // exact folder.
    public static void Unregister(string folder)
    {

        foreach (bool beta in new[] { false, true })
        {
            try
            {
                string key = UninstallKey(beta);
                bool gone;
                // A missing key leaves gone false. The key is closed before any delete.
                using (RegistryKey reg = Registry.CurrentUser.OpenSubKey(key))
                    gone = reg != null && string.Equals(Clean(reg.GetValue("InstallLocation") as string), Clean(folder), StringComparison.OrdinalIgnoreCase);
                // The false argument means a key that vanished in between raises no error.
                if (gone) Registry.CurrentUser.DeleteSubKeyTree(key, false);
            }
            catch (Exception) { }
        }
    }

    // Record a new version in the edition's Apps & features entry when it
    // names this exact folder; a failed write is ignored.
    public static void NoteVersion(string folder, bool beta, string version)
    {
        try
        {
            using (RegistryKey reg = Registry.CurrentUser.OpenSubKey(UninstallKey(beta), true))
            {
                if (reg == null || !string.Equals(Clean(reg.GetValue("InstallLocation") as string), Clean(folder), StringComparison.OrdinalIgnoreCase)) return;
                // The value is written only when it differs, so repeated calls change nothing.
                if ((reg.GetValue("DisplayVersion") as string) != version) reg.SetValue("DisplayVersion", version);
            }
        }
        catch (Exception) { }
    }

}
