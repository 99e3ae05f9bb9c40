using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using Microsoft.Win32;

/// One install or update and its progress. The whole download is checked
/// against its SHA-256 before anything on the PC is touched.
internal class InstallJob
{
    public readonly bool Beta;
    public readonly List<string> Warnings = new List<string>();

    private readonly ChannelFeed feed;
    private readonly List<string> separate;
    private readonly string target;
    private readonly object requestLock = new object();
    public volatile string Text = "";
    public volatile bool Cancelled;
    /// Cancelling stops being possible once files start going in: the folder
    /// stays as much the Pokédex as it was.
    public volatile bool PastCancel;
    /// <summary>
    /// Only ever rises: progress ignores a smaller part.
    /// </summary>
    public double Fraction;
    /// The transfer that's on its way, so Cancel can make the line let go of it.
    private HttpWebRequest current;

    /// <summary>
    /// A null separate becomes an empty list. The target folder is fixed by the channel.
    /// </summary>
    public InstallJob(bool beta, ChannelFeed feed, List<string> separate)
    {
        Beta = beta; this.feed = feed;
        this.separate = separate ?? new List<string>();
        target = Copies.InstallDir(beta);
    }

    public string Version { get { return feed.Version; } }
    /// The name of the app this installs, as Installed apps and its
    /// uninstaller show it.
    private string AppName { get { return Beta ? "Pokédex Beta" : "Pokédex"; } }
    private string AppExe { get { return Path.Combine(target, "Pokedex.exe"); } }

    public Dictionary<string, object> BusyJson()
    {
        var o = new Dictionary<string, object>();
        o["channel"] = Beta ? "beta" : "official";
        o["text"] = Text;
        o["fraction"] = Fraction;
        o["cancellable"] = !PastCancel;
        return o;
    }

    /// Stops the download if that's possible without leaving the Pokédex half
    /// there. Returns false once the line has to finish what it started.
    public bool Cancel()
    {
        // The same lock guards PastCancel and current in Run and Download. A Cancel either lands
        // before PastCancel is set, or it returns false. A request registered after Cancelled is
        // set sees it and stops.
        lock (requestLock)
        {
            if (PastCancel) return false;
            Cancelled = true;
            // Aborting makes the blocked GetResponse or Read throw, and Download's catch turns
            // that into a cancellation.
            if (current != null) { try { current.Abort(); } catch (Exception) { } }
        }
        return true;
    }

    /// Everything that puts the Pokédex on this PC, from the download to the
    /// last shortcut.
    public void Run(Action<string, double> report)
    {
        // A lower part still updates the text but never moves the bar back. For example, the 0
        // sent while an earlier download is re-checked doesn't move it.
        Action<string, double> progress = (text, part) => { if (part > Fraction) Fraction = part; Text = text; report(text, Fraction); };

        if (feed.Pieces.Count == 0 || feed.Sha256 == null)
            throw new LauncherException(T("This version has no Windows download yet.", "Esta versión aún no tiene descarga para Windows."));
        // If the target already holds a full install of the other channel (exe and page present,
        // BETA differing), it is refused instead of overwritten.
        if (File.Exists(AppExe) && File.Exists(Path.Combine(target, "app", "index.html")) && Copies.IsBeta(target) != Beta)
            throw new LauncherException(T("Another Pokédex is in the way, in ", "Hay otro Pokédex en medio, en ") + target);

        Launcher.Log("Installing " + AppName + " " + feed.Version + " to " + target);
        string zip = Download(progress);
        // From here Cancel returns false.
        lock (requestLock) PastCancel = true;        // nothing that follows can be left half there
        // A Cancel that landed between Download returning and the lock above is still honoured
        // here, and the download is deleted.
        if (Cancelled) { try { File.Delete(zip); } catch (Exception) { } throw new OperationCanceledException(); }

        using (var archive = ZipFile.OpenRead(zip))
        {
            // The package is checked before Close, so a wrong package is refused while the running
            // Pokédex is still open.
            var entries = Contents(archive);
            progress(T("Closing the Pokédex…", "Cerrando el Pokédex…"), 0.865);
            Copies.Close(new[] { target });          // nothing may hold the files while they're replaced
            Directory.CreateDirectory(target);
            // The BETA file marks a folder as a beta. An official install removes a leftover one,
            // since Contents has just refused any package that carries it.
            if (Beta) KeepBesideOfficial(); else { string note = Path.Combine(target, "BETA"); if (File.Exists(note)) File.Delete(note); }

            progress(T("Adding it to Installed apps…", "Añadiéndolo a Aplicaciones instaladas…"), 0.867);
            Register(entries.Sum(e => e.Length));    // first, so it's never a folder with no way back off

            Extract(entries, progress);
        }

        // Runs after the files are in, so any failure here only adds a warning.
        if (!Beta) SeparateBetas();

        progress(T("Adding shortcuts…", "Creando accesos directos…"), 0.985);
        string description = Beta ? "Pokédex Beta: new versions of the Pokédex early" : "Pokédex: every Pokémon, item, spawn and type";
        Shortcut(Path.Combine(Copies.StartMenu, Copies.ShortcutName(Beta)), description);
        Shortcut(Path.Combine(Copies.Desktop, Copies.ShortcutName(Beta)), description);

        // Deleted only on success. A run that failed after the hash check leaves the file for
        // Download to reuse.
        try { File.Delete(zip); } catch (Exception) { }
        progress(T("Installed", "Instalado"), 1.0);
        Launcher.Log("Installed" + (Warnings.Count > 0 ? " with warnings: " + string.Join(" | ", Warnings) : ""));
    }

    // ---- downloading ------------------------------------------------------

    private string Download(Action<string, double> progress)
    {
        // One file per channel and version. For example, official 3.2 is
        // "PokedexLauncher-official-3.2.zip" in the temp folder, so a retry of the same version
        // finds it again.
        string file = Path.Combine(Path.GetTempPath(), "PokedexLauncher-" + (Beta ? "beta-" : "official-") + feed.Version + ".zip");
        string total = Mb(feed.Size);
        // The earlier file is reused only when both its length and its hash match. Otherwise
        // File.Create below truncates it.
        if (File.Exists(file) && new FileInfo(file).Length == feed.Size)
        {
            progress(T("Checking the earlier download…", "Comprobando la descarga anterior…"), 0);
            if (Sha256(file) == feed.Sha256) return file;
        }

        // doneBeforePart is the listed length of all finished pieces. counted is the furthest byte
        // reported so far.
        long doneBeforePart = 0, counted = 0;
        progress(T("Downloading… ", "Descargando… ") + Mb(0) + T(" of ", " de ") + total + " MB", 0);
        using (var output = File.Create(file))
        {
            foreach (var piece in feed.Pieces)
            {
                // Each piece gets three attempts, with waits of 1.5 s and then 3 s between them.
                for (int attempt = 1; ; attempt++)
                {
                    // Marks where this piece begins, so a failed attempt can be cut off.
                    long partStart = output.Position;
                    try
                    {
                        // A key that is already an https URL is used as is. Anything else is
                        // relative to Site.
                        var request = (HttpWebRequest)WebRequest.Create(piece.Key.StartsWith("https://") ? piece.Key : Launcher.Site + piece.Key);
                        request.UserAgent = Launcher.UserAgent;
                        request.Timeout = 30000;
                        request.ReadWriteTimeout = 30000;
                        // Registered under the lock: a Cancel before this point throws here, and
                        // one after it can abort this request.
                        lock (requestLock)
                        {
                            if (Cancelled) throw new OperationCanceledException();
                            current = request;
                        }
                        using (var response = request.GetResponse())
                        using (var input = response.GetResponseStream())
                        {
                            var buffer = new byte[64 * 1024];
                            int read;
                            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                // Checked for every buffer, so a Cancel that arrived without an
                                // abort still stops the loop.
                                if (Cancelled) throw new OperationCanceledException();
                                output.Write(buffer, 0, read);
                                // Example: after a 10 MB first piece, the second fails at 4 MB and
                                // is retried. The position drops back to 10 MB, but counted stays
                                // at 14 MB until the retry passes it.
                                counted = Math.Max(counted, doneBeforePart + output.Position - partStart);
                                // Progress counts the furthest byte written, so
                                // retrying a piece never sends it backwards.
                                progress(T("Downloading… ", "Descargando… ") + Mb(counted) + T(" of ", " de ") + total + " MB", 0.85 * counted / feed.Size);
                            }
                        }
                        // A piece shorter or longer than its listed length counts as a failed
                        // attempt.
                        if (output.Position - partStart != piece.Value)
                            throw new IOException(T("A piece of the download came through incomplete.", "Una parte de la descarga llegó incompleta."));
                        break;
                    }
                    catch (Exception err)
                    {
                        // A cancellation is never retried; the partial file is deleted.
                        if (Cancelled || err is OperationCanceledException) { output.Dispose(); try { File.Delete(file); } catch (Exception) { } throw new OperationCanceledException(); }
                        if (attempt == 3)
                        {
                            output.Dispose(); try { File.Delete(file); } catch (Exception) { }
                            // After the third failure, a WebException with no response gets a
                            // plain connection message. Any other error is rethrown as it is.
                            if (err is WebException && ((WebException)err).Response == null)
                                throw new LauncherException(T("The download stopped: the Pokédex site can't be reached. Check your internet connection and try again.", "La descarga se detuvo: no se puede llegar a la web del Pokédex. Revisa tu conexión a internet y vuelve a intentarlo."));
                            throw;
                        }
                        Launcher.Log("Piece " + piece.Key + " failed (" + err.Message + "), trying again");
                        // The file is truncated back so the retry writes this piece from its
                        // start.
                        output.SetLength(partStart); output.Position = partStart;   // that part, over
                        System.Threading.Thread.Sleep(1500 * attempt);
                    }
                    finally { lock (requestLock) current = null; }
                }
                // The listed length is used here, which equals what was written, since the check
                // above passed.
                doneBeforePart += piece.Value;
            }
        }

        progress(T("Checking the download…", "Comprobando la descarga…"), 0.86);
        // The whole-file hash is the only check of content. On a mismatch the file is deleted so
        // the next run downloads it again.
        if (Sha256(file) != feed.Sha256)
        {
            try { File.Delete(file); } catch (Exception) { }
            throw new LauncherException(T("The download came through damaged. Please try again.", "La descarga llegó dañada. Inténtalo de nuevo."));
        }
        return file;
    }

    /// <summary>
    /// One decimal below 10 MB, whole numbers above: 5242880 bytes gives "5.0", 52428800 gives
    /// "50".
    /// </summary>
    private static string Mb(long bytes) { double m = bytes / 1048576.0; return (m < 10 ? m.ToString("0.0") : m.ToString("0")); }

    /// <summary>
    /// Lowercase hex, to match the feed's hash as Parse stores it.
    /// </summary>
    private static string Sha256(string file)
    {
        using (var sha = System.Security.Cryptography.SHA256.Create())
        using (var stream = File.OpenRead(file))
            return string.Concat(sha.ComputeHash(stream).Select(b => b.ToString("x2")));
    }

    /// What will end up in the folder, checked against what the build promises.
    private List<ZipArchiveEntry> Contents(ZipArchive archive)
    {
        // Entries whose names end in "/" are directories and are left out.
        var entries = archive.Entries.Where(e => !e.FullName.EndsWith("/")).ToList();
        // Rel drops the first path segment, so the package's top folder name doesn't matter. Names
        // are compared ignoring case.
        var layout = new HashSet<string>(entries.Select(Rel), StringComparer.OrdinalIgnoreCase);
        // The package must hold the exe and the page, and must hold BETA exactly when this is a
        // beta install.
        if (!layout.Contains("Pokedex.exe") || !layout.Contains("app/index.html") || layout.Contains("BETA") != Beta)
            throw new LauncherException(Beta ? T("The download isn't the Pokédex beta.", "La descarga no es la beta del Pokédex.")
                                             : T("The download isn't the official Pokédex.", "La descarga no es el Pokédex oficial."));
        // OrderBy is stable, so everything else keeps archive order. Writing the page last means a
        // folder that has it also has every other file, which is what Run's check for the other
        // channel relies on.
        return entries.OrderBy(e => IsPage(e) ? 1 : 0).ToList();     // the page comes last
    }

    /// <summary>
    /// For example, "Pokedex/app/index.html" becomes "app/index.html". A name with no slash is
    /// returned whole.
    /// </summary>
    private static string Rel(ZipArchiveEntry entry) { int slash = entry.FullName.IndexOf('/'); return slash < 0 ? entry.FullName : entry.FullName.Substring(slash + 1); }
    private static bool IsPage(ZipArchiveEntry entry) { return string.Equals(Rel(entry), "app/index.html", StringComparison.OrdinalIgnoreCase); }

    private void Extract(List<ZipArchiveEntry> entries, Action<string, double> progress)
    {
        // Ending root with a separator stops a sibling such as "...\Pokedex2" from passing the
        // prefix test.
        string root = Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // app\ is cleared first, trying a few times while something still
        // holds it; the rest is written over in place. Crash logs\ and
        // setup\ in the package are never written.
        string app = Path.Combine(target, "app");
        // Five tries, 1 s apart; the fifth failure throws and ends the install.
        for (int attempt = 1; Directory.Exists(app); attempt++)
        {
            try { Directory.Delete(app, true); }
            catch (Exception) { if (attempt == 5) throw; System.Threading.Thread.Sleep(1000); }
        }
        int done = 0;
        progress(T("Installing… ", "Instalando… ") + "0 / " + entries.Count.ToString("N0"), 0.87);
        foreach (var entry in entries)
        {
            // Skipped entries count too, so done reaches entries.Count.
            done++;
            string rel = Rel(entry);
            if (rel == "" || rel.StartsWith("Crash logs/") || rel.StartsWith("setup/")) continue;   // never the person's
            string full = Path.GetFullPath(Path.Combine(target, rel.Replace('/', Path.DirectorySeparatorChar)));
            // GetFullPath resolves "..", so an entry that would land outside target fails the
            // prefix test.
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue;            // nothing leaves the folder
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            entry.ExtractToFile(full, true);
            // Every 200 entries the bar moves from 0.87 toward 0.98. For example, 600 of 1000
            // gives 0.87 + 0.11 * 0.6 = 0.936.
            if (done % 200 == 0) progress(T("Installing… ", "Instalando… ") + done.ToString("N0") + " / " + entries.Count.ToString("N0"),
                                          0.87 + 0.11 * done / entries.Count);
        }
    }

    /// A Pokédex Beta install beside an official one: the Pokédex's own
    /// question about replacing it is answered straight away with "keep
    /// both", in the beta's own settings folder.
    private void KeepBesideOfficial()
    {
        // A failure here throws before Register and Extract, so nothing of the beta is written
        // yet.
        try
        {
            Directory.CreateDirectory(Copies.BetaDataDir);
            File.WriteAllText(Path.Combine(Copies.BetaDataDir, "replace-asked.txt"), "Pokédex Launcher: keep both (" + DateTime.Now.ToString("o") + ")");
        }
        catch (Exception err) { throw new LauncherException(T("Couldn't set up the beta's own settings folder (", "No se pudo preparar la carpeta de ajustes propia de la beta (") + Copies.BetaDataDir + "): " + err.Message); }
    }

    /// Betas that replaced the official Pokédex and were chosen to be kept
    /// apart stop replacing it, and their next start doesn't ask about it.
    private void SeparateBetas()
    {
        // Only folders in the chosen list for which Copies.Replaces holds.
        foreach (var folder in separate.Where(Copies.Replaces))
        {
            try
            {
                string note = Path.Combine(folder, "BETA");
                // Only the "replaces=normal" line is dropped; the rest of the BETA file is kept.
                File.WriteAllLines(note, File.ReadAllLines(note).Where(l => l.Trim() != "replaces=normal"));
                Directory.CreateDirectory(Copies.BetaDataDir);          // so the next start stops asking, without copying settings anywhere
                File.WriteAllText(Path.Combine(Copies.BetaDataDir, "replace-asked.txt"), "Pokédex Launcher: the official Pokédex was installed next to it (" + DateTime.Now.ToString("o") + ")");
                Launcher.Log("Separated " + folder + " from the official Pokédex's settings (the person said yes)");
            }
            catch (Exception err) { Warnings.Add(T("Couldn't give Pokédex Beta settings of its own (", "No se pudieron dar a Pokédex Beta ajustes propios (") + folder + "): " + err.Message); }
        }
    }

    /// A shortcut that doesn't already point at a Pokédex is the person's and
    /// is left alone; one that does, gets the folder that's here now.
    private void Shortcut(string lnk, string description)
    {
        // A null target, or one whose file is gone, means the shortcut is overwritten.
        string was = Copies.ShortcutTarget(lnk);
        if (was != null && File.Exists(was) && !Launcher.SamePath(was, AppExe)) { Launcher.Log("Left " + lnk + " alone: it opens " + was); return; }
        try { Copies.MakeShortcut(lnk, AppExe, description); }
        catch (Exception err) { Warnings.Add(T("Couldn't add the shortcut ", "No se pudo crear el acceso directo ") + lnk + " (" + err.Message + ")."); }
    }

    /// Installed apps' entry, and the uninstaller's own copy of the launcher,
    /// there first.
    private void Register(long bytes)
    {
        // Named after the app, for example "Uninstall Pokédex Beta.exe". Remove looks for these
        // exact names, and Main runs any file named "Uninstall ..." as an uninstaller.
        string uninstaller = Path.Combine(target, "Uninstall " + AppName + ".exe");
        try
        {
            // locked, so the launcher file isn't swapped while it's copied
            lock (SelfUpdate.SwapLock)
            {
                // Skipped when the launcher is already running as that uninstaller.
                if (!Launcher.SamePath(Launcher.Exe, uninstaller))
                    Launcher.CopyFile(Launcher.Exe, uninstaller);
            }
        }
        catch (Exception err) { Warnings.Add(T("Couldn't add the uninstaller: ", "No se pudo añadir el desinstalador: ") + err.Message); return; }
        // EstimatedSize is in KiB: the uncompressed package plus the uninstaller. For example, 200
        // MiB plus 1 MiB gives 205824.
        long kib = 0; try { kib = (bytes + new FileInfo(uninstaller).Length) / 1024; } catch (Exception) { }

        // Under HKCU, so the entry is per user.
        using (var key = Registry.CurrentUser.CreateSubKey(Copies.UninstallKey(Beta)))
        {
            key.SetValue("DisplayName", AppName + Launcher.TestSuffix);
            key.SetValue("DisplayVersion", feed.Version);
            key.SetValue("DisplayIcon", AppExe + ",0");
            key.SetValue("Publisher", "Pokédex (pokedex.example)");
            key.SetValue("InstallLocation", target);
            // Installed apps reads InstallDate as yyyyMMdd.
            key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
            key.SetValue("URLInfoAbout", Launcher.Site);
            key.SetValue("UninstallString", Launcher.Quote(uninstaller) + " /uninstall" + Launcher.TestHomeArg);
            key.SetValue("QuietUninstallString", Launcher.Quote(uninstaller) + " /uninstall /silent" + Launcher.TestHomeArg);
            // Capped at int.MaxValue so the cast to a DWORD can't overflow.
            key.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, kib), RegistryValueKind.DWord);
            // Only removal is offered, so Modify and Repair are hidden.
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        }
    }

    /// A language's words, or the other one (see Launcher.T).
    private static string T(string en, string es) { return Launcher.T(en, es); }
}

/// The copy of the launcher that sits in an installed Pokédex's folder and
/// takes it off the PC, so "Installed apps" and the Start Menu folder have
/// something to run once the file they pointed at is gone.
internal static class CopyUninstaller
{
    private static string T(string en, string es) { return Launcher.T(en, es); }

    /// 0 removed or kept by choice, 1 nothing there to remove or files left.
    public static int Run(string[] args, bool silent)
    {
        // With no /dir, this is the first stage, run from the file inside the install folder.
        string taken = Launcher.Arg(args, "/dir");
        if (taken == null)
        {
            // The file that was running can't be taken apart while it's
            // running, so a copy of itself does the work.
            string temp = Path.Combine(Path.GetTempPath(), "PokedexUninstall-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".exe");
            Launcher.CopyFile(Launcher.Exe, temp);
            // The original arguments are passed again, plus /dir with this file's folder and
            // /parent with this process's id.
            string again = string.Join(" ", args.Select(Launcher.Quote)) + " /uninstall /dir \"" + Path.GetDirectoryName(Launcher.Exe) + "\" /parent " + Process.GetCurrentProcess().Id;
            Process.Start(new ProcessStartInfo(temp, again) { UseShellExecute = false, WorkingDirectory = Path.GetTempPath() });
            // Returns at once; the outcome of the removal is the copy's.
            return 0;
        }

        int parent;
        if (int.TryParse(Launcher.Arg(args, "/parent") ?? "", out parent)) try
        {
            // The copy waits up to 15 s for the first process to exit, so its file and folder can
            // be deleted.
            using (var process = Process.GetProcessById(parent)) process.WaitForExit(15000);    // still pointing at that folder until it goes
        }
        catch (Exception) { }

        // DeleteSelfLater only acts when the running file's name starts with "PokedexUninstall-",
        // which is the temp copy.
        try { return Remove(Launcher.Full(taken), args, silent); }
        finally { Launcher.DeleteSelfLater("PokedexUninstall-"); }
    }

    private static int Remove(string dir, string[] args, bool silent)
    {
        // Only the Pokédex's own folder, never whatever it happens to sit in.
        bool defaultFolder = Launcher.SamePath(dir, Copies.InstallDir(false)) || Launcher.SamePath(dir, Copies.InstallDir(true));
        // An install folder that lost Pokedex.exe but still has its
        // uninstaller is still one to clear up.
        bool old = !File.Exists(Path.Combine(dir, "Pokedex.exe")) && defaultFolder &&
                   (File.Exists(Path.Combine(dir, "Uninstall Pokédex.exe")) || File.Exists(Path.Combine(dir, "Uninstall Pokédex Beta.exe")));
        // A folder is a beta when it is marked as one or when it is the beta's default folder.
        bool beta = Copies.IsBeta(dir) || Launcher.SamePath(dir, Copies.InstallDir(true));
        string title = beta ? "Pokédex Beta" : "Pokédex";
        // A folder with the developer's publishing tools is a checkout, not an
        // install; under test nothing outside the test home is touched.
        if ((!File.Exists(Path.Combine(dir, "Pokedex.exe")) && !old) ||
            Directory.Exists(Path.Combine(dir, "tools", "cachyos-publisher")) ||
            (Copies.Testing && !Launcher.Inside(dir, Copies.TestHome)))
        {
            Launcher.Log("Nothing to uninstall in " + dir);
            if (!silent) MessageBox.Show(T("There's no Pokédex to remove in ", "No hay ningún Pokédex que quitar en ") + dir, title);
            return 1;
        }
        // Answering No returns 0, which counts as kept by choice.
        if (!silent && MessageBox.Show(T("Remove " + title + " from this PC?", "¿Quitar " + title + " de este PC?"),
                                       title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return 0;

        // A beta that doesn't replace the official Pokédex keeps its settings
        // in a profile of its own.
        bool ownProfile = beta && !Copies.Replaces(dir);
        string profile = ownProfile ? Copies.BetaDataDir : Copies.NormalDataDir;
        // The settings only go when no other copy still uses that profile.
        bool otherCopy = ownProfile ? Copies.Find(true, dir).Any(f => !Copies.Replaces(f))
                                  : Copies.Find(false, dir).Count > 0 || Copies.Find(true, dir).Any(Copies.Replaces);
        // Asked only when nothing else uses the profile and the profile exists. Silent runs need
        // /purge, and the dialog defaults to No.
        bool purge = !otherCopy && Directory.Exists(profile) &&
                     (silent ? Launcher.Has(args, "/purge")
                             : MessageBox.Show(T("Also delete your settings, favourites, caught Pokémon and teams?\r\n\r\nNo keeps them, in case you install it again.",
                                                 "¿Borrar también tus ajustes, favoritos, Pokémon capturados y equipos?\r\n\r\nNo los conserva, por si lo vuelves a instalar."),
                                               title, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes);

        // Closed first so running files don't block the delete. Shortcuts and the registry entry
        // go even when some files stay.
        Copies.Close(new[] { dir });
        bool gone = Launcher.DeleteFolder(dir, 5);
        Copies.RemoveShortcutsInto(new[] { dir });
        Copies.Unregister(dir);
        if (purge) Launcher.DeleteFolder(profile, 5);

        Launcher.Log("Uninstalled " + dir + (purge ? " and " + profile : "") + (gone ? "" : " (some files were left)"));
        if (!silent) MessageBox.Show(gone ? T(title + " was removed.", title + " se ha quitado.") : T("Some files in " + dir + " couldn't be deleted. You can delete the folder yourself.", "Algunos archivos de " + dir + " no se pudieron borrar. Puedes borrar la carpeta tú."), title);
        return gone ? 0 : 1;
    }
}
