using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;

// An installed copy of Pokédex: where it lives, what version it is, whether it is running and its uninstaller.
internal class PokedexCopy {
    public bool Beta, Running;
    public string Folder, Version, Uninstaller;

    public string Exe { get { return Path.Combine(Folder, "Pokedex.exe"); } }

    // Where this copy keeps its data: the beta's own folder, unless it is the copy an update replaces.
    public string DataDir { get { return Beta && !Copies.Replaces(Folder) ? Copies.BetaDataDir : Copies.NormalDataDir; } }

    // An existing copy of this channel: a running copy wins (both flavours are named Pokedex.exe),
    // otherwise the first one found. null when there is none.
    public static PokedexCopy Find(bool beta) {
        var folders = Copies.Find(beta, null);
        // The registered copy counts too when it was not among the copies found.
        var registered = RegisteredFolder(beta);
        // SamePath stops the same folder being added twice under another spelling. The registered
        // folder must also pass Counts.
        if (registered != null && Counts(registered, beta) && !folders.Any(delegate(string f) { return Launcher.SamePath(f, registered); }))
            folders.Add(Launcher.Full(registered));
        if (folders.Count == 0) return null;
        string running = null;
        foreach (var folder in folders) {
            var p = RunningIn(folder);
            // Only the folder is needed, so the process is released at once.
            if (p != null) { p.Dispose(); running = folder; break; }
        }
        var anyRunning = running != null;
        // With nothing running, the first found wins. The registered folder, when added, comes
        // last.
        if (running == null) running = folders[0];
        return new PokedexCopy { Beta = beta, Folder = running, Running = anyRunning,
                                 Version = ReadVersion(running, beta), Uninstaller = FindUninstaller(running, beta) };
    }

    // The state as the launcher's UI sees it.
    public static Dictionary<string, object> Json(bool beta, bool installing) {
        // No search while installing, so found is false and path is null.
        var copy = installing ? null : Find(beta);
        var d = new Dictionary<string, object>();
        d["installing"] = installing;
        d["found"] = copy != null;
        d["version"] = copy == null ? null : copy.Version;
        d["path"] = copy == null ? null : copy.Folder;
        d["running"] = copy != null && copy.Running;
        d["canUninstall"] = copy != null && copy.Uninstaller != null;
        d["installTo"] = Copies.InstallDir(beta);   // where a first install would go
        return d;
    }

    static string RegisteredFolder(bool beta) {
        try {
            using (var k = Registry.CurrentUser.OpenSubKey(Copies.UninstallKey(beta)))
                return k == null ? null : k.GetValue("InstallLocation") as string;
        } catch (Exception) { return null; }
    }

    static bool Counts(string folder, bool beta) {
        var p = Launcher.Full(folder);
        // Counts only if Pokedex.exe and app/index.html exist, the channel matches, and there is
        // no tools/cachyos-publisher folder. In test mode the copy must also sit under TestHome.
        return p != "" && File.Exists(Path.Combine(p, "Pokedex.exe")) && File.Exists(Path.Combine(p, "app", "index.html"))
               && Copies.IsBeta(p) == beta && !Directory.Exists(Path.Combine(p, "tools", "cachyos-publisher"))
               && (!Copies.Testing || Launcher.Inside(p, Copies.TestHome));
    }

    // The version the copy shows about itself - straight from the page it renders, then the registry entry,
    // then null.
    static string ReadVersion(string folder, bool beta) {
        try {
            // Matches a line such as {v: "1.2.0"} and gives 1.2.0. The version must start with a
            // digit.
            var re = new Regex("\\{\\s*v:\\s*\"([0-9][^\"]*)\"");
            foreach (var line in File.ReadLines(Path.Combine(folder, "app", "index.html"))) {
                var m = re.Match(line);
                if (m.Success) return m.Groups[1].Value;
            }
        } catch (Exception) { }
        try {
            // The registry version is used only when that entry's InstallLocation is this folder,
            // so another copy's version is never reported.
            using (var k = Registry.CurrentUser.OpenSubKey(Copies.UninstallKey(beta)))
                if (k != null && Launcher.SamePath(k.GetValue("InstallLocation") as string, folder))
                    return k.GetValue("DisplayVersion") as string;
        } catch (Exception) { }
        return null;
    }

    static string FindUninstaller(string folder, bool beta) {
        // The own channel's uninstaller name is tried first, then the other's.
        foreach (var name in beta ? new[] { "Uninstall Pokédex Beta.exe", "Uninstall Pokédex.exe" }
                                  : new[] { "Uninstall Pokédex.exe", "Uninstall Pokédex Beta.exe" })
            if (File.Exists(Path.Combine(folder, name))) return Path.Combine(folder, name);
        return null;
    }

    // A running process of THIS copy. The executable name is shared by both flavours, so the process is
    // checked by path. The CALLER DISPOSES the process.
    public static Process RunningIn(string folder) {
        Process found = null;
        foreach (var p in Process.GetProcessesByName("Pokedex")) {
            try {
                // Only the first match is kept. continue skips its Dispose.
                if (found == null && Launcher.Inside(p.MainModule.FileName, folder)) { found = p; continue; }
            } catch (Exception) { }   // no rights to look at this one
            // Processes whose module couldn't be read are released too.
            p.Dispose();
        }
        return found;
    }
}
