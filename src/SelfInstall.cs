using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

// Installed once per user, without Admin: the program copy, a Start Menu
// entry, an optional Desktop shortcut and an Installed-apps entry.
static class SelfInstall
{
    // Set on the shortcuts that point at the installed copy.
    const string Description = "Pokédex Launcher: install, update and open the Pokédex";

    // Returns the installed path so the caller can reopen from there; null
    // when installing failed and this copy simply carries on from where it is.
    public static string Run()
    {
        // Any failure is logged and gives null, and the caller carries on from where it is.
        try
        {
            string dir = Launcher.InstallDir;
            string installed = Launcher.InstalledExe;

            // A newer launcher may already be there: never go backwards.
            Version here = Assembly.GetExecutingAssembly().GetName().Version;
            Version there = null;
            try { if (File.Exists(installed)) there = AssemblyName.GetAssemblyName(installed).Version; }
            catch (Exception) { }

            // The folder must exist before the copy.
            Directory.CreateDirectory(dir);
            // An equal version counts as mine and is copied over. A newer installed one is kept,
            // and the shortcuts point at it.
            bool mine = there == null || there <= here;
            if (mine) Launcher.CopyFile(Launcher.Exe, installed);
            else Launcher.Log("A newer launcher (" + there + ") is installed already; opening that one");

            // The Start Menu entry is always (re)made. The Desktop one only follows the setting.
            Copies.MakeShortcut(Path.Combine(Copies.StartMenu, Launcher.ShortcutName), installed, Description);
            if (Launcher.Settings.DesktopShortcut)
                Copies.MakeShortcut(Path.Combine(Copies.Desktop, Launcher.ShortcutName), installed, Description);

            // Registers the version actually at the installed path.
            Register(installed, mine ? here : there);
            Launcher.Log((mine ? "Installed the launcher in " : "Kept the newer launcher in ") + dir
                + " (opened from " + Launcher.Exe + ")");
            return installed;
        }
        catch (Exception e)
        {
            Launcher.Log("Couldn't install the launcher: " + e);
            return null;
        }
    }

    public static void Register(string exe, Version version)
    {
        using (var key = Registry.CurrentUser.CreateSubKey(Launcher.UninstallKey))
        {
            key.SetValue("DisplayName", Launcher.DisplayName);
            key.SetValue("DisplayVersion", version.ToString(3));
            key.SetValue("DisplayIcon", exe + ",0");
            key.SetValue("Publisher", "Pokédex (pokedex.example)");
            key.SetValue("InstallLocation", Launcher.InstallDir);
            key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
            key.SetValue("URLInfoAbout", Launcher.Site);
            key.SetValue("UninstallString", Launcher.Quote(exe) + " --uninstall-launcher" + Launcher.TestHomeArg);
            key.SetValue("QuietUninstallString", Launcher.Quote(exe) + " --uninstall-launcher /silent" + Launcher.TestHomeArg);
            // In KB: a 2,500,000-byte exe gives 2441. Installed apps reads it as a DWORD.
            key.SetValue("EstimatedSize", (int)(new FileInfo(exe).Length / 1024), RegistryValueKind.DWord);
            // NoModify and NoRepair hide those buttons in Installed apps.
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        }
    }

    // Follows the checkbox both ways. Removal only touches a link that points
    // at the installed copy or at this one.
    public static void DesktopShortcut(bool on)
    {
        string link = Path.Combine(Copies.Desktop, Launcher.ShortcutName);
        if (on)
        {
            // When the installed exe is missing, nothing is created.
            if (File.Exists(Launcher.InstalledExe)) Copies.MakeShortcut(link, Launcher.InstalledExe, Description);
            return;
        }
        string target = Copies.ShortcutTarget(link);
        // A link to anything else, including one of the user's own, is kept.
        if (target != null && (Launcher.SamePath(target, Launcher.InstalledExe) || Launcher.SamePath(target, Launcher.Exe)))
            File.Delete(link);
    }
}
