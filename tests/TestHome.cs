/*
 * Provides the shared test harness: a temporary home and a site port fixed for the whole run,
 * environment variables that point the launcher at them before any launcher type loads, a local
 * HTTP site, a client for the page's post and poll channel, and a launcher window on its own STA
 * thread. Tests run one at a time because they share the folder, the registry keys and the port.
 * Each test's constructor wipes the folder and the keys.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// The compiler recognises [ModuleInitializer] by this full type name, so declaring it here
    /// makes Use run as a module initializer on frameworks that lack the attribute.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    sealed class ModuleInitializerAttribute : Attribute { }
}

// Every test runs in a fresh test home, with the launcher's site on a port of its own.
public abstract class TestHome
{
    /// <summary>
    /// One folder per run; the GUID keeps parallel runs apart.
    /// </summary>
    public static readonly string Dir = Path.Combine(Path.GetTempPath(), "pokedex-tests-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Chosen once, and every Site binds this port, so only one Site can be open at a time.
    /// </summary>
    public static readonly int SitePort = FreePort();

    // Before any launcher class is touched: nothing reaches the real home or the real registry keys.
    [ModuleInitializer]
    internal static void Use()
    {
        Environment.SetEnvironmentVariable("POKEDEX_TEST_HOME", Dir);
        Environment.SetEnvironmentVariable("POKEDEX_UPDATE_SITE", "http://127.0.0.1:" + SitePort + "/");
    }

    protected TestHome()
    {
        // The false argument keeps DeleteSubKeyTree from throwing when a key is missing.
        if (Directory.Exists(Dir)) Directory.Delete(Dir, true);
        Directory.CreateDirectory(Dir);
        foreach (string key in new[] { Copies.UninstallKey(false), Copies.UninstallKey(true), Launcher.UninstallKey })
            Registry.CurrentUser.DeleteSubKeyTree(key, false);
        // Fresh settings and English keep earlier tests out and let the tests compare English
        // messages.
        Launcher.Settings = new LauncherSettings();
        Launcher.SetLanguage("en");
    }

    public static int FreePort()
    {
        // Port 0 lets the system pick a free port, which is read back and then released for the
        // caller to bind.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public static string Registered(string key, string name)
    {
        // Returns null for a missing key, a missing value or a value that isn't a string.
        using (var k = Registry.CurrentUser.OpenSubKey(key)) return k == null ? null : k.GetValue(name) as string;
    }

    public static string Sha256(byte[] data)
    {
        // Lower-case hex, 64 characters for the 32-byte hash.
        using (var sha = SHA256.Create()) return string.Concat(sha.ComputeHash(data).Select(b => b.ToString("x2")));
    }

    // A release zip as the site publishes it: one top folder, Pokedex.exe, app/index.html with its version.
    public static byte[] Release(string version, bool beta, byte[] exe = null)
    {
        var files = new Dictionary<string, byte[]>
        {
            { "Pokedex.exe", exe ?? Encoding.UTF8.GetBytes("not really an exe") },
            { "app/index.html", Encoding.UTF8.GetBytes("<script>var pokedex = { v: \"" + version + "\" };</script>") }
        };
        if (beta) files["BETA"] = Encoding.UTF8.GetBytes("beta");
        var bytes = new MemoryStream();
        // The archive must be disposed before ToArray so that its central directory is written;
        // each entry sits under "Pokedex-<version>/".
        using (var zip = new ZipArchive(bytes, ZipArchiveMode.Create))
            foreach (var f in files)
                using (var entry = zip.CreateEntry("Pokedex-" + version + "/" + f.Key).Open()) entry.Write(f.Value, 0, f.Value.Length);
        return bytes.ToArray();
    }

    // The feed for a release, in two pieces served beside it.
    public static string Feed(Site site, string version, byte[] zip, string sha256 = null)
    {
        // The second piece takes the remainder; for example, a 101-byte zip splits into 50 and 51
        // bytes.
        int half = zip.Length / 2;
        site.Put("r/" + version + ".1", zip.Take(half).ToArray());
        site.Put("r/" + version + ".2", zip.Skip(half).ToArray());
        return new JavaScriptSerializer().Serialize(new Dictionary<string, object>
        {
            { "version", version }, { "date", "2026-12-01" }, { "notes", "n" },
            { "zip", new Dictionary<string, object> {
                { "sha256", sha256 ?? Sha256(zip) }, { "size", zip.Length },
                { "pieces", new object[] { new object[] { "r/" + version + ".1", half }, new object[] { "r/" + version + ".2", zip.Length - half } } } } }
        });
    }

    // The official Pokédex put in place by the launcher's install job.
    internal static InstallJob InstallOfficial(string version, byte[] exe = null)
    {
        // The site is disposed once the job returns, so later tests need their own Site.
        using (var site = new Site())
        {
            site.Put("latest.json", Feed(site, version, Release(version, false, exe)));
            var job = new InstallJob(false, FeedSet.Load(5000).Official, null);
            job.Run((text, fraction) => { });
            return job;
        }
    }

    // Starts the built launcher the way a person does, its log in a temp folder of its own.
    public static Process StartLauncher(string exe, string temp, int pagePort, params string[] args)
    {
        // Each argument is wrapped in quotes so that paths with spaces stay one argument.
        var start = new ProcessStartInfo(exe, string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false };
        Directory.CreateDirectory(temp);
        start.EnvironmentVariables["TMPDIR"] = temp;
        start.EnvironmentVariables["WEBVIEW2_STANDIN_PORT"] = pagePort.ToString();
        // This keeps the child from inheriting the harness's home when it is given its own.
        if (args.Contains("--test-home")) start.EnvironmentVariables.Remove("POKEDEX_TEST_HOME");
        return Process.Start(start);
    }

    public static bool Within(int seconds, Func<bool> done)
    {
        // Checks every 200 ms, plus once more after the deadline, so a condition met during the
        // last sleep still counts.
        for (var end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(200))
            if (done()) return true;
        return done();
    }
}

// The Pokédex website, serving the files a test made on 127.0.0.1.
public class Site : IDisposable
{
    readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
    readonly HttpListener listener = new HttpListener();

    public Site()
    {
        listener.Prefixes.Add("http://127.0.0.1:" + TestHome.SitePort + "/");
        listener.Start();
        new Thread(() =>
        {
            try
            {
                while (true)
                {
                    // GetContext throws once Dispose closes the listener, and the catch then ends
                    // the thread.
                    var c = listener.GetContext();
                    byte[] body;
                    lock (files) files.TryGetValue(c.Request.Url.AbsolutePath.TrimStart('/'), out body);
                    // Names never put on the site answer 404.
                    if (body == null) c.Response.StatusCode = 404;
                    else c.Response.OutputStream.Write(body, 0, body.Length);
                    c.Response.Close();
                }
            }
            catch (Exception) { }
        }) { IsBackground = true }.Start();
    }

    // Written while the listener's thread reads, so always under the lock.
    public void Put(string name, byte[] body) { lock (files) files[name] = body; }

    public void Put(string name, string text) { Put(name, Encoding.UTF8.GetBytes(text)); }

    public void Dispose() { listener.Close(); }
}

// The launcher's page as the WebView2 stand-in serves it: what the page posts, and what it gets.
public class Page
{
    readonly string address;
    /// <summary>
    /// Counts every message seen so far, so each poll asks only for later ones.
    /// </summary>
    int next;
    readonly JavaScriptSerializer json = new JavaScriptSerializer();

    public Page(int port) { address = "http://127.0.0.1:" + port + "/webview2/"; }

    public void Post(string message)
    {
        using (var web = new WebClient()) web.UploadString(address + "post?page=/index.html", message);
    }

    // The next message of the given type (and kind), skipping the others.
    public Dictionary<string, object> Next(string type, Func<Dictionary<string, object>, bool> kind = null, int seconds = 20)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (DateTime.Now < end)
        {
            string reply;
            using (var web = new WebClient { Encoding = Encoding.UTF8 }) reply = web.DownloadString(address + "poll?from=" + next);
            var d = (Dictionary<string, object>)json.DeserializeObject(reply);
            foreach (Dictionary<string, object> m in (object[])d["messages"])
            {
                // Skipped messages are counted too, so no later Next sees them again.
                next++;
                if ((string)m["type"] == type && (kind == null || kind(m))) return m;
            }
        }
        // Thrown when no matching message arrives before the deadline.
        throw new TimeoutException("No " + type + " message");
    }
}

// The launcher's window with the WebView2 stand-in, on a window thread of its own; its page has said ready.
public class Window : IDisposable
{
    public readonly int Port = TestHome.FreePort();
    public readonly Page Page;
    internal LauncherForm Form;
    readonly Thread thread;

    public Window()
    {
        // The form reads this port when it is created, so it is set before the thread starts.
        Environment.SetEnvironmentVariable("WEBVIEW2_STANDIN_PORT", Port.ToString());
        string ui = Path.Combine(TestHome.Dir, "ui");
        Directory.CreateDirectory(ui);
        // Writes the page embedded in the launcher assembly to a ui folder in the test home, for
        // the form to load.
        using (var page = typeof(Launcher).Assembly.GetManifestResourceStream("ui/index.html"))
        using (var file = File.Create(Path.Combine(ui, "index.html"))) page.CopyTo(file);
        var shown = new ManualResetEvent(false);
        thread = new Thread(() =>
        {
            // The form is created on this STA thread, so all later access to it goes through
            // Invoke or BeginInvoke.
            Form = new LauncherForm(ui, false);
            Form.Shown += (s, e) => shown.Set();
            Application.Run(Form);
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // Waits up to 20 s for Shown, but carries on even if the form never showed.
        shown.WaitOne(20000);
        Page = new Page(Port);
        Page.Post("{\"type\":\"ready\"}");
    }

    /// <summary>
    /// The thread ends when Application.Run returns after the form closes.
    /// </summary>
    public bool Closed(int seconds) { return thread.Join(seconds * 1000); }

    public T On<T>(Func<T> read) { return (T)Form.Invoke(read); }

    public void Dispose()
    {
        // BeginInvoke throws if the form is already closed, and that case is ignored.
        try { Form.BeginInvoke(new Action(Form.Close)); } catch (Exception) { }
        thread.Join(10000);
    }
}
