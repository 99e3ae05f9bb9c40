/*
 * Checks that the launcher installs itself into its own folder with shortcuts and an uninstall
 * registry entry, and that it never overwrites a higher-versioned build already there. It also
 * checks that uninstalling removes only its own files, data and shortcuts, and that it updates
 * itself from the feed's launcher entry only when size and hash match. The newer build used
 * throughout is the xunit assembly file.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

// The launcher's own install, update and uninstall (issue 6).
public class SelfInstallTests : TestHome
{
    // Any assembly of a higher version stands for a newer launcher.
    static readonly string Newer = typeof(FactAttribute).Assembly.Location;
    /// <summary>
    /// ToString(3) keeps major.minor.build, the same three-part form as "1.0.0".
    /// </summary>
    static readonly string NewerVersion = AssemblyName.GetAssemblyName(Newer).Version.ToString(3);

    /// <summary>
    /// Builds a feed whose launcher entry points at l.exe on the site, with the given size and
    /// sha256 and NewerVersion as its version.
    /// </summary>
    static string LauncherFeed(byte[] update, long size, string sha256)
    {
        return "{\"version\":\"1.0.0\",\"launcher\":{\"url\":\"l.exe\",\"version\":\"" + NewerVersion + "\",\"sha256\":\"" + sha256 + "\",\"size\":" + size + "}}";
    }

    [Fact]
    public void SelfInstallCopiesTheLauncherButNeverOverANewerOne()
    {
        // On a first install, Run returns the installed path and the installed file is a
        // byte-for-byte copy of the running launcher.
        Assert.Equal(Launcher.InstalledExe, SelfInstall.Run());
        Assert.Equal(File.ReadAllBytes(Launcher.Exe), File.ReadAllBytes(Launcher.InstalledExe));
        foreach (string dir in Copies.ShortcutDirs())
            Assert.Equal(Launcher.InstalledExe, Copies.ShortcutTarget(Path.Combine(dir, "Pokédex Launcher.lnk")));
        Assert.Equal("1.0.0", Registered(Launcher.UninstallKey, "DisplayVersion"));
        Assert.Contains("--uninstall-launcher /silent --test-home", Registered(Launcher.UninstallKey, "QuietUninstallString"));

        // With a newer build already installed, Run keeps its bytes but records that build's
        // version as DisplayVersion.
        File.Copy(Newer, Launcher.InstalledExe, true);
        Assert.Equal(Launcher.InstalledExe, SelfInstall.Run());
        Assert.Equal(File.ReadAllBytes(Newer), File.ReadAllBytes(Launcher.InstalledExe));
        Assert.Equal(NewerVersion, Registered(Launcher.UninstallKey, "DisplayVersion"));
    }

    [Fact]
    public void TheLauncherUninstallerRemovesOnlyWhatIsItsOwn()
    {
        SelfInstall.Run();
        string someoneElses = Path.Combine(Copies.Desktop, "Pokédex Launcher.lnk");
        // Replaces the desktop shortcut with one of the same name pointing at another folder's
        // launcher, which the uninstaller must leave alone.
        Copies.MakeShortcut(someoneElses, Path.Combine(Dir, "Elsewhere", "PokedexLauncher.exe"), "not ours");
        // Saving settings makes the data folder exist, so its removal below is actually tested.
        LauncherSettings.Load().Save();
        Assert.Equal(0, LauncherUninstaller.Run(new[] { "--uninstall-launcher", "/silent" }, true));
        Assert.False(Directory.Exists(Launcher.InstallDir));
        Assert.False(Directory.Exists(Launcher.DataDir));
        Assert.Null(Registered(Launcher.UninstallKey, "DisplayName"));
        Assert.False(File.Exists(Path.Combine(Copies.StartMenu, "Pokédex Launcher.lnk")));
        Assert.True(File.Exists(someoneElses));
    }

    [Fact]
    public void TheInstalledLauncherUpdatesItselfFromTheFeed()
    {
        SelfInstall.Run();
        byte[] update = File.ReadAllBytes(Newer);
        int port = FreePort();
        using (var site = new Site())
        using (var launcher = StartLauncher(Launcher.InstalledExe, Path.Combine(Dir, "temp"), port, "--installed", "--no-setup"))
            try
            {
                // The files are put on the site after the launcher has started.
                site.Put("l.exe", update);
                site.Put("latest.json", LauncherFeed(update, update.Length, Sha256(update)));
                var page = new Page(port);
                // Retries "ready" until the page's port accepts connections; a WebException means
                // it isn't listening yet.
                Assert.True(Within(30, () => { try { page.Post("{\"type\":\"ready\"}"); return true; } catch (System.Net.WebException) { return false; } }));
                // Waits up to 30 s for a state whose launcher.updateReady names the newer version;
                // the installed file and registry are checked only after that.
                page.Next("state", m => (string)((System.Collections.Generic.Dictionary<string, object>)m["launcher"])["updateReady"] == NewerVersion, 30);
                Assert.Equal(update, File.ReadAllBytes(Launcher.InstalledExe));
                Assert.Equal(NewerVersion, Registered(Launcher.UninstallKey, "DisplayVersion"));
            }
            finally { launcher.Kill(); }
    }

    [Fact]
    public void ALauncherDownloadOfTheWrongSizeOrHashIsRefused()
    {
        SelfInstall.Run();
        byte[] update = File.ReadAllBytes(Newer);
        // Install is private and static, so it is reached by reflection, and Invoke wraps whatever
        // it throws in TargetInvocationException.
        var install = typeof(SelfUpdate).GetMethod("Install", BindingFlags.NonPublic | BindingFlags.Static);
        using (var site = new Site())
        {
            site.Put("l.exe", update);
            // Two refusals: a stated size one byte larger than the download (for example 1000
            // against 1001 in the message), and a stated hash other than the file's own.
            foreach (var (feed, refusal) in new[] {
                (LauncherFeed(update, update.Length + 1, Sha256(update)), "the download is " + update.Length + " bytes, not " + (update.Length + 1)),
                (LauncherFeed(update, update.Length, new string('0', 64)), "the download came through damaged") })
            {
                var e = Assert.Throws<TargetInvocationException>(() => install.Invoke(null, new object[] { ChannelFeed.Parse(feed, false), new Version(NewerVersion) }));
                Assert.Equal(refusal, e.InnerException.Message);
                // After each refusal, the installed launcher must still hold the bytes of the
                // running one.
                Assert.Equal(File.ReadAllBytes(Launcher.Exe), File.ReadAllBytes(Launcher.InstalledExe));
            }
        }
    }
}
