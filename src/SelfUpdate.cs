using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Linq;
using System.Threading;

// Downloads are checked against the size and SHA-256 the feed gives, but not
// signed: anyone who can change what the channel serves could ship both the
// file and a matching checksum.
static class SelfUpdate
{
    static string OldExe { get { return Path.Combine(Launcher.InstallDir, "PokedexLauncher.old.exe"); } }
    static string NewExe { get { return Path.Combine(Launcher.InstallDir, "PokedexLauncher.new.exe"); } }

    // The version already in place, so the GUI can say a restart is all that
    // is left and the next check doesn't download it again.
    public static string Ready;

    // One download at a time.
    static int busy;

    // The version the last attempt failed on: a version going bad must not
    // download itself again on every check, but the next one published
    // still gets a try.
    static string failed;

    // Removes what an interrupted swap left behind, off the main thread; a
    // file still held open gets one more try 15 seconds later.
    public static void CleanUp()
    {
        // Only the installed copy swaps files, so only it has leftovers.
        if (!Launcher.IsInstalledCopy) return;
        ThreadPool.QueueUserWorkItem(_ =>
        {
            // At most two tries.
            for (int attempt = 1; attempt <= 2; attempt++)
            {
                bool held = false;
                foreach (string file in new[] { OldExe, NewExe })
                    try { if (File.Exists(file)) File.Delete(file); }
                    catch (Exception) { held = true; }
                if (!held) return;
                Thread.Sleep(15000);
            }
        });
    }

    public static void Check(ChannelFeed feed, Action done)
    {
        Version offered;
        // Skipped without a launcher URL, once an update is in place, or when this isn't the
        // installed copy.
        if (feed == null || string.IsNullOrEmpty(feed.LauncherUrl)
            || Ready != null || !Launcher.IsInstalledCopy) return;
        // The offered version must parse and be strictly newer than the running assembly.
        if (!Version.TryParse(feed.LauncherVersion ?? "", out offered)
            || offered <= Assembly.GetExecutingAssembly().GetName().Version) return;
        if (feed.LauncherVersion == failed) return;
        // A previous value of 1 means another download is under way. The finally resets it.
        if (Interlocked.Exchange(ref busy, 1) == 1) return;

        // A foreground thread keeps the process alive until the download and swap finish, so
        // closing the window can't cut the swap short.
        new Thread(() =>
        {
            try
            {
                Install(feed, offered);
                Ready = feed.LauncherVersion;
                // Runs on this worker thread, not on the UI thread.
                done();
            }
            catch (Exception e)
            {
                failed = feed.LauncherVersion;
                Launcher.Log("The launcher couldn't update itself to " + feed.LauncherVersion + ": " + e.Message);
                // A half-written replacement must not be picked up later.
                try { if (File.Exists(Launcher.InstalledExe)) File.Delete(NewExe); } catch (Exception) { }
            }
            finally { Interlocked.Exchange(ref busy, 0); }
        }) { IsBackground = false }.Start();
    }

    static void Install(ChannelFeed feed, Version offered)
    {
        Launcher.Log("Updating the launcher from " + Launcher.Version + " to " + feed.LauncherVersion);

        // The tick count defeats caches. TrimStart avoids a double slash after Site.
        var req = (HttpWebRequest)WebRequest.Create(Launcher.Site + feed.LauncherUrl.TrimStart('/') + "?t=" + DateTime.UtcNow.Ticks);
        req.UserAgent = Launcher.UserAgent;
        // Timeout covers getting the response and ReadWriteTimeout covers each read, 30 seconds
        // each.
        req.Timeout = 30000;
        req.ReadWriteTimeout = 30000;
        using (var response = req.GetResponse())
        using (var body = response.GetResponseStream())
        using (var output = File.Create(NewExe))
            body.CopyTo(output);

        long size = new FileInfo(NewExe).Length;
        // A size of 0 or less in the feed, or an empty hash, skips that check.
        if (feed.LauncherSize > 0 && size != feed.LauncherSize)
            throw new Exception("the download is " + size + " bytes, not " + feed.LauncherSize);
        // Both sides are lowercase hex, since Sha256 writes "x2".
        if (!string.IsNullOrEmpty(feed.LauncherSha256) && Sha256(NewExe) != feed.LauncherSha256.ToLowerInvariant())
            throw new Exception("the download came through damaged");

        Version found = AssemblyName.GetAssemblyName(NewExe).Version;
        // A version newer than the one offered is accepted.
        if (found < offered) throw new Exception("the download is version " + found + ", not " + offered);

        // Renaming a running exe is allowed, so the swap can happen now and the
        // old file goes away once nothing has it open. The Start Menu entry
        // points at this path, so the next start opens the new copy.
        string installed = Launcher.InstalledExe;
        // Taken so two swaps cannot move the same files at once.
        lock (SwapLock)
        {
            // File.Move throws when the target exists, so the old leftover goes first.
            if (File.Exists(OldExe)) File.Delete(OldExe);
            File.Move(installed, OldExe);
            // If the new file can't be moved in, the old one goes back, so the installed path
            // never stays empty.
            try { File.Move(NewExe, installed); }
            catch (Exception) { File.Move(OldExe, installed); throw; }
        }

        // A failed registration doesn't undo the swap.
        try { SelfInstall.Register(installed, found); }
        catch (Exception e) { Launcher.Log("The Installed apps entry wasn't updated: " + e.Message); }

        Launcher.Log("The launcher " + feed.LauncherVersion + " is in place; it opens from the next start");
    }

    // Held while the installed file is swapped.
    public static readonly object SwapLock = new object();

    static string Sha256(string file)
    {
        using (var alg = SHA256.Create())
        using (var stream = File.OpenRead(file))
            return string.Concat(alg.ComputeHash(stream).Select(b => b.ToString("x2")));
    }
}
