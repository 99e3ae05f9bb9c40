using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;

/// The launcher's own uninstaller (it's also the entry the launcher registers with Windows). It only
/// ever removes files that the launcher put in place - the app or the Pokémon box are never touched.
static class LauncherUninstaller {
    /// <summary>
    /// Returns 0 when the launcher was removed, when the user said no, or after handing off to the
    /// temp copy, and 1 when some files were left.
    /// </summary>
    public static int Run(string[] args, bool silent) {
        // If we're running from inside the install folder, copy ourselves out first (and restart from
        // the copy) so the folder can be deleted - a running program can't delete its own files.
        if (!Launcher.Has(args, "--stage2") && Launcher.Inside(Launcher.Exe, Launcher.InstallDir)) {
            // Eight random hex characters keep two uninstalls from clashing, and the prefix must
            // match the one DeleteSelfLater is given at the end.
            string copy = Path.Combine(Path.GetTempPath(),
                "PokedexLauncherUninstall-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".exe");
            Launcher.CopyFile(Launcher.Exe, copy);
            // The original arguments (such as /silent or --close) pass through. --stage2 stops the
            // copy from relaunching itself, and --parent makes it wait for this process to go.
            string forwarded = string.Join(" ", args.Select(Launcher.Quote).ToArray())
                + " --stage2 --parent " + Process.GetCurrentProcess().Id;
            // Starting in the temp folder keeps the copy from holding the install folder open as
            // its working directory.
            Process.Start(new ProcessStartInfo(copy, forwarded) { UseShellExecute = false, WorkingDirectory = Path.GetTempPath() });
            return 0;
        }

        try {
            int parent;
            if (int.TryParse(Launcher.Arg(args, "--parent") ?? "", out parent)) {        // stage 2: wait for the old copy
                // Waits at most 15 seconds. If the parent has already exited, GetProcessById
                // throws and the wait is skipped.
                try { using (Process p = Process.GetProcessById(parent)) { p.WaitForExit(15000); } }
                catch (Exception) { }
            }

            if (!silent && MessageBox.Show(Launcher.T(
                    "Remove the Pokédex Launcher from this PC?\r\n\r\nThe Pokédex itself stays, with your settings, favourites and caught Pokémon.",
                    "¿Quitar el Pokédex Launcher de este PC?\r\n\r\nEl Pokédex se queda, con tus ajustes, favoritos y Pokémon capturados."),
                    Launcher.Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return 0;

            // This comes after the confirmation, so saying no leaves running launchers alone.
            CloseLaunchers(args);                                                        // a copy still running would lock its own files

            bool filesGone = Launcher.DeleteFolder(Launcher.InstallDir, 5);

            // Our shortcuts (but never a Pokédex Launcher.exe of one of the user's own).
            foreach (string dir in Copies.ShortcutDirs()) {
                string lnk = Path.Combine(dir, Launcher.ShortcutName);
                string target = Copies.ShortcutTarget(lnk);
                // A link with no readable target gives null and is kept.
                try { if (target != null && Launcher.Inside(target, Launcher.InstallDir)) File.Delete(lnk); }
                catch (Exception) { }
            }

            try {   // the entry we registered with Windows (only if it's ours)
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Launcher.UninstallKey, false)) {
                    // Either the install path or the display name is enough. A key under that name
                    // that matches neither is left in place.
                    bool ours = key != null && (Launcher.SamePath(key.GetValue("InstallLocation") as string, Launcher.InstallDir)
                        || (key.GetValue("DisplayName") as string) == Launcher.DisplayName);
                    if (ours) Registry.CurrentUser.DeleteSubKeyTree(Launcher.UninstallKey, false);
                }
            } catch (Exception) { }

            bool dataGone = Launcher.DeleteFolder(Launcher.DataDir, 15);

            Launcher.Log("Uninstalled the launcher" + (filesGone && dataGone ? "" : " (some files were left)"));
            if (!silent) MessageBox.Show(filesGone && dataGone
                    ? Launcher.T("The Pokédex Launcher was removed.", "El Pokédex Launcher se ha quitado.")
                    : Launcher.T("Some of the launcher's files couldn't be deleted. You can delete them yourself:\r\n",
                                 "Algunos archivos del launcher no se pudieron borrar. Puedes borrarlos tú:\r\n")
                      + Launcher.InstallDir + "\r\n" + Launcher.DataDir,
                    Launcher.Title);
            return (filesGone && dataGone) ? 0 : 1;
        } finally {
            // Sits in finally so the temp copy is scheduled for removal even after a "no" or an
            // exception. Stage 1 returns before the try and never reaches it.
            Launcher.DeleteSelfLater("PokedexLauncherUninstall-");
        }
    }

    /// Asks any launcher running out of the install folder to close (so its own files are unlocked).
    private static void CloseLaunchers(string[] args) {
        int launcherId;
        // Without --close, -1 matches no process, so only images inside the install folder count.
        if (!int.TryParse(Launcher.Arg(args, "--close") ?? "", out launcherId)) launcherId = -1;
        int self = Process.GetCurrentProcess().Id;
        foreach (Process p in Process.GetProcesses()) {
            try {
                // Started with --stage2 from the install folder, this process would otherwise
                // close itself.
                if (p.Id == self) continue;
                // MainModule throws for processes this user can't inspect, and the catch skips
                // them.
                string image = p.MainModule.FileName;
                bool ours = Launcher.Inside(image, Launcher.InstallDir)
                    || (p.Id == launcherId && FileVersionInfo.GetVersionInfo(image).FileDescription == "Pokédex Launcher");
                if (!ours) continue;
                p.CloseMainWindow();                       // a WebView2 app answers this when its page is loaded
                // Waits up to five minutes (300000 ms) before killing it.
                if (!p.WaitForExit(300000)) {
                    Launcher.Log("The launcher (" + p.Id + ") didn't close in five minutes, so it's ended");
                    p.Kill();                              // it may hold its install files
                    p.WaitForExit(5000);
                }
            } catch (Exception) { }
            finally { p.Dispose(); }
        }
    }
}
