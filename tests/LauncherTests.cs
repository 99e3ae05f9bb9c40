/*
 * Drives the launcher's window the way its page does: it posts JSON messages and polls for the
 * replies, checking window state, errors tagged with their channel, a first-run install, play
 * hiding the window while the app runs, and settings checks. One test instead starts the built
 * launcher as its own process and checks that it unpacked its runtime. Each Window posts "ready"
 * first, so its first state and windowState replies answer that message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

// The start, the window and its page (issues 2 and 3), and what the page asks for.
public class LauncherTests : TestHome
{
    /// <summary>
    /// Walks nested JSON objects key by key; for example, Part(state, "installs", "official")
    /// returns state["installs"]["official"]. A missing key or a value that isn't an object throws.
    /// </summary>
    static Dictionary<string, object> Part(Dictionary<string, object> d, params string[] path)
    {
        foreach (string key in path) d = (Dictionary<string, object>)d[key];
        return d;
    }

    [Fact]
    public void StartUnpacksTheRuntimeAndOpensTheWindow()
    {
        // The log is looked for in temp because StartLauncher points the child's TMPDIR there.
        string home = Path.Combine(Dir, "start"), temp = Path.Combine(Dir, "temp"), log = Path.Combine(temp, "PokedexLauncher.log");
        // Passing --test-home makes StartLauncher drop POKEDEX_TEST_HOME from the child's
        // environment, so the home comes only from the argument.
        using (var launcher = StartLauncher(typeof(Launcher).Assembly.Location, temp, FreePort(), "--test-home", home, "--no-install", "--no-setup"))
            try
            {
                // Within polls every 200 ms for up to 30 s until the log shows the start line.
                Assert.True(Within(30, () => File.Exists(log) && File.ReadAllText(log).Contains("Started 1.0.0")));
                // Single() requires exactly one unpacked runtime folder; zero or several fail the
                // test.
                string runtime = Directory.GetDirectories(Path.Combine(home, "LocalAppData", "Pokedex Launcher", "runtime")).Single();
                foreach (string file in new[] { "ui/index.html", "bin/Microsoft.Web.WebView2.Core.dll", "complete.txt" })
                    Assert.True(File.Exists(Path.Combine(runtime, file)), file);
                // The process still running after the runtime check shows the window opened and
                // stayed open.
                Assert.False(launcher.HasExited);
            }
            finally { launcher.Kill(); }
    }

    [Fact]
    public void ThePageTalksToTheLauncher()
    {
        using (var window = new Window())
        {
            Assert.False((bool)window.Page.Next("windowState")["maximized"]);
            // installTo starting with the test home shows the install paths follow
            // POKEDEX_TEST_HOME.
            Assert.StartsWith(Dir, (string)Part(window.Page.Next("state"), "installs", "official")["installTo"]);
            window.Page.Post("{\"type\":\"window\",\"action\":\"maximize\"}");
            // Mono never reports a maximised window, so there only the lack of an error shows it was taken.
            if (Type.GetType("Mono.Runtime") == null) Assert.True((bool)window.Page.Next("windowState")["maximized"]);
            window.Page.Post("{\"type\":\"bogus\"}");
            Assert.Equal("Unknown message type: bogus", window.Page.Next("error")["message"]);
            window.Page.Post("{\"type\":\"window\",\"action\":\"close\"}");
            // The close action ends Application.Run on the window thread, which lets Closed's Join
            // return within 10 s.
            Assert.True(window.Closed(10));
        }
    }

    [Fact]
    public void AFirstRunInstallsTheOfficialPokedex()
    {
        using (var site = new Site())
        using (var window = new Window())
        {
            // The feed is served only after the window has opened, so it is the refresh message
            // that makes the launcher load it.
            site.Put("latest.json", Feed(site, "1.2.0", Release("1.2.0", false)));
            window.Page.Post("{\"type\":\"refresh\"}");
            // done messages for other channels are skipped, and this wait allows up to 30 s for
            // the download.
            Assert.Equal("1.2.0", window.Page.Next("done", m => (string)m["channel"] == "official", 30)["version"]);
            Assert.Equal("1.2.0", PokedexCopy.Find(false).Version);
            // A first run that installed the app also saves SetupOffered as true.
            Assert.True(LauncherSettings.Load().SetupOffered);
        }
    }

    [Fact]
    public void PlayStartsTheCopyWithItsGameAndLayoutAndTheWindowWaitsHidden()
    {
        // Installs the real Pokedex.exe from the test output folder, so that play starts a process
        // that stays running.
        InstallOfficial("1.2.0", File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Pokedex.exe")));
        // The layout is set on the in-memory settings before the window opens, and play must pass
        // it on.
        Launcher.Settings.Layout = "nova";
        using (var window = new Window())
        {
            window.Page.Post("{\"type\":\"play\",\"channel\":\"official\",\"game\":\"pixelmon\"}");
            Process pokedex = null;
            // The copy's process is found by its command line containing the install folder.
            Assert.True(Within(20, () => (pokedex = Running(Copies.InstallDir(false))) != null));
            // /proc cmdline separates arguments with NUL characters, which are turned into spaces
            // so both arguments can be matched as one string.
            Assert.Contains("--game=pixelmon --layout=nova", File.ReadAllText("/proc/" + pokedex.Id + "/cmdline").Replace('\0', ' '));
            // window.On reads Visible on the window thread, because the form belongs to that
            // thread.
            Assert.True(Within(10, () => !window.On(() => window.Form.Visible)));
            pokedex.Kill();
            Assert.True(Within(10, () => window.On(() => window.Form.Visible)));
            // Play also saves the chosen game to settings.
            Assert.Equal("pixelmon", LauncherSettings.Load().Game);
        }
    }

    /// <summary>
    /// Processes that exit or can't be read while the list is scanned throw; the catch counts them
    /// as no match.
    /// </summary>
    static Process Running(string folder)
    {
        return Process.GetProcesses().FirstOrDefault(p =>
        {
            try { return File.ReadAllText("/proc/" + p.Id + "/cmdline").Contains(folder); }
            catch (Exception) { return false; }
        });
    }

    [Fact]
    public void OpeningWhatIsNotThereIsAnErrorOnItsChannel()
    {
        using (var window = new Window())
        {
            // Nothing is installed on the beta channel, so the error must name that channel.
            window.Page.Post("{\"type\":\"open\",\"what\":\"installFolder\",\"channel\":\"beta\"}");
            var error = window.Page.Next("error");
            Assert.Equal("beta", error["channel"]);
            Assert.Equal("This version isn't installed.", error["message"]);
            window.Page.Post("{\"type\":\"open\",\"what\":\"dataFolder\",\"channel\":\"official\"}");
            Assert.Equal("Nothing has been saved there yet.", window.Page.Next("error")["message"]);
            window.Page.Post("{\"type\":\"install\",\"channel\":\"gamma\"}");
            Assert.Equal("Unknown channel: gamma", window.Page.Next("error")["message"]);
        }
    }

    [Fact]
    public void SettingsAreCheckedKeptAndTheDesktopShortcutFollows()
    {
        // A launcher file and a desktop shortcut to it are made first, so turning desktopShortcut
        // off has something to delete.
        Directory.CreateDirectory(Launcher.InstallDir);
        File.WriteAllText(Launcher.InstalledExe, "the launcher");
        string link = Path.Combine(Copies.Desktop, "Pokédex Launcher.lnk");
        Copies.MakeShortcut(link, Launcher.InstalledExe, "the launcher");
        Launcher.Settings.SetupOffered = true;
        using (var window = new Window())
        {
            // "never" isn't accepted for afterPlay and comes back as "hide", and the number 7 for
            // game is not kept as the game either.
            window.Page.Post("{\"type\":\"settings\",\"settings\":{\"lang\":\"es\",\"afterPlay\":\"never\",\"layout\":\"nova\",\"game\":7,\"desktopShortcut\":false}}");
            // Waits for the state whose culture is "es", skipping the state sent in answer to
            // "ready".
            var state = window.Page.Next("state", m => (string)m["culture"] == "es");
            Assert.Equal("hide", Part(state, "settings")["afterPlay"]);
            Assert.False(File.Exists(link));
            var saved = LauncherSettings.Load();
            Assert.Equal(new object[] { "es", "hide", "nova", "cobblemon", false, true },
                new object[] { saved.Lang, saved.AfterPlay, saved.Layout, saved.Game, saved.DesktopShortcut, saved.SetupOffered });
            window.Page.Post("{\"type\":\"settings\",\"settings\":{\"desktopShortcut\":true}}");
            // Turning desktopShortcut back on recreates the link, again pointing at InstalledExe.
            window.Page.Next("state", m => (bool)Part(m, "settings")["desktopShortcut"]);
            Assert.Equal(Launcher.InstalledExe, Copies.ShortcutTarget(link));
        }
    }
}
