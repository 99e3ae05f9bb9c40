/*
 * Installs the official copy from a local site serving a feed and a release zip. It then checks
 * where the copy lands, what is written under the per-user uninstall key, and the shortcuts. It
 * also checks that damaged, cancelled or beta downloads leave nothing behind, and that the
 * uninstaller removes a copy but deletes its settings only with /purge.
 */
using System;
using System.IO;
using Xunit;

// Installing, reading the feeds and uninstalling a Pokédex copy (issue 5).
public class InstallTests : TestHome
{
    [Fact]
    public void InstallPutsTheReleaseInPlace()
    {
        // InstallOfficial disposes its site before returning, so everything checked below is only
        // what the job left on disk and in the registry.
        var job = InstallOfficial("1.2.0");
        var copy = PokedexCopy.Find(false);
        Assert.Equal(Copies.InstallDir(false), copy.Folder);
        Assert.Equal("1.2.0", copy.Version);
        Assert.Equal(Path.Combine(copy.Folder, "Uninstall Pokédex.exe"), copy.Uninstaller);
        Assert.Equal(copy.Folder, Registered(Copies.UninstallKey(false), "InstallLocation"));
        Assert.Contains("/uninstall --test-home", Registered(Copies.UninstallKey(false), "UninstallString"));
        foreach (string dir in Copies.ShortcutDirs())
            Assert.Equal(copy.Exe, Copies.ShortcutTarget(Path.Combine(dir, "Pokédex.lnk")));
        // Once the job has finished, Cancel reports false.
        Assert.False(job.Cancel());
    }

    [Fact]
    public void ADamagedCancelledOrWrongDownloadLeavesNoInstall()
    {
        using (var site = new Site())
        {
            // The feed is given an explicit sha256 in place of the zip's own hash, so Run must
            // refuse the download as damaged.
            site.Put("latest.json", Feed(site, "1.3.0", Release("1.3.0", false), new string('0', 64)));
            var e = Assert.Throws<LauncherException>(() => new InstallJob(false, FeedSet.Load(5000).Official, null).Run((t, f) => { }));
            Assert.Equal("The download came through damaged. Please try again.", e.Message);

            var cancelled = new InstallJob(false, FeedSet.Load(5000).Official, null);
            // Cancelling before Run returns true, and the later Run then throws
            // OperationCanceledException without installing.
            Assert.True(cancelled.Cancel());
            Assert.Throws<OperationCanceledException>(() => cancelled.Run((t, f) => { }));

            // Release(..., true) adds a BETA file, so this zip on the official feed is refused as
            // not official.
            site.Put("latest.json", Feed(site, "1.4.0", Release("1.4.0", true)));
            e = Assert.Throws<LauncherException>(() => new InstallJob(false, FeedSet.Load(5000).Official, null).Run((t, f) => { }));
            Assert.Equal("The download isn't the official Pokédex.", e.Message);
        }
        // The folder and the registry value are checked after all three refusals, so none of them
        // may leave a partial install behind.
        Assert.False(Directory.Exists(Copies.InstallDir(false)));
        Assert.Null(Registered(Copies.UninstallKey(false), "InstallLocation"));
    }

    [Fact]
    public void FeedsSayWhatTheSiteHas()
    {
        // No Site is listening on SitePort yet, so the load fails to connect and reports
        // "offline".
        Assert.Equal("offline", FeedSet.Load(3000).Error);
        using (var site = new Site())
        {
            // With the site up but no latest.json, the request gets a 404.
            Assert.Equal("The Pokédex site has no version to download right now.", FeedSet.Load(3000).Error);
            site.Put("latest.json", "{\"notes\":\"no version\"}");
            Assert.StartsWith("The version list on the Pokédex site couldn't be read", FeedSet.Load(3000).Error);
            site.Put("latest.json", "{\"version\":\"2.0.0\",\"zip\":{\"sha256\":\"AB12\",\"size\":3,\"pieces\":[[\"a\",1],[\"b\",2]]},"
                + "\"launcher\":{\"url\":\"l.exe\",\"version\":\"1.1.0\",\"sha256\":\"cd\",\"size\":9}}");
            site.Put("beta.json", "{\"version\":\"2.1.0-beta\",\"betaName\":\"Next\"}");
            var feeds = FeedSet.Load(3000);
            Assert.Null(feeds.Error);
            var official = feeds.Official;
            // The hash comes back lower-cased ("AB12" becomes "ab12"), sizes come back as longs,
            // and pieces keep their order as name and size pairs.
            Assert.Equal(new object[] { "2.0.0", "ab12", 3L, "a", 1L, "b", 2L, "l.exe", "1.1.0", "cd", 9L },
                new object[] { official.Version, official.Sha256, official.Size, official.Pieces[0].Key, official.Pieces[0].Value,
                    official.Pieces[1].Key, official.Pieces[1].Value, official.LauncherUrl, official.LauncherVersion, official.LauncherSha256, official.LauncherSize });
            Assert.Equal("Next", feeds.Beta.ToJson()["betaName"]);
            // The beta feed has no zip, so its piece list is empty, while an extra field such as
            // betaName still survives through ToJson.
            Assert.Empty(feeds.Beta.Pieces);
        }
    }

    [Fact]
    public void TheUninstallerRemovesACopyAndItsSettingsOnlyWithPurge()
    {
        // The settings file is written once before the loop, so the first pass (no purge) must
        // keep it and the second pass (/purge) must remove it. Swapping the order would leave
        // nothing for the second check to find.
        string folder = Copies.InstallDir(false), settings = Path.Combine(Copies.NormalDataDir, "settings.json");
        Directory.CreateDirectory(Copies.NormalDataDir);
        File.WriteAllText(settings, "{}");
        foreach (string purge in new[] { "", "/purge" })
        {
            InstallOfficial("1.2.0");
            Assert.Equal(0, CopyUninstaller.Run(new[] { "/uninstall", "/silent", purge, "/dir", folder }, true));
            Assert.False(Directory.Exists(folder));
            Assert.Null(Registered(Copies.UninstallKey(false), "InstallLocation"));
            Assert.DoesNotContain(Copies.ShortcutDirs(), d => File.Exists(Path.Combine(d, "Pokédex.lnk")));
            Assert.Equal(purge == "", File.Exists(settings));
        }
        // A /dir that holds no installed copy, here the test home itself, gives exit code 1 and is
        // left in place.
        Assert.Equal(1, CopyUninstaller.Run(new[] { "/uninstall", "/silent", "/dir", Dir }, true));
        Assert.True(Directory.Exists(Dir));
    }
}
