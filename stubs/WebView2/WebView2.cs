// Stand-in for Microsoft Edge WebView2 (the Microsoft.Web.WebView2 package), which can't run under Mono.
// It renders nothing: it serves the mapped page folder on 127.0.0.1 for any browser, and carries the
// page's messages both ways through window.chrome.webview, as WebView2 does.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception
    {
    }

    public class CoreWebView2EnvironmentOptions
    {
        /// <summary>
        /// The browser arguments are dropped here, while WebView2 passes them on to the browser
        /// process it starts.
        /// </summary>
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments)
        {
        }
    }

    public class CoreWebView2Environment
    {
        /// <summary>
        /// Does nothing in this stub, unlike WebView2, where it sets the folder the loader DLL is
        /// loaded from.
        /// </summary>
        public static void SetLoaderDllFolderPath(string folderPath)
        {
        }

        /// <summary>
        /// Always succeeds here and ignores every argument, unlike WebView2, which fails with
        /// WebView2RuntimeNotFoundException when no runtime is installed.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public enum CoreWebView2HostResourceAccessKind { Allow }
    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited, RenderProcessUnresponsive }
    public enum CoreWebView2ProcessFailedReason { Unexpected }

    /// <summary>
    /// These settings are only stored and nothing reads them, while WebView2 applies them to the
    /// browser.
    /// </summary>
    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsPinchZoomEnabled { get; set; }
        public bool IsSwipeNavigationEnabled { get; set; }
        public bool IsNonClientRegionSupportEnabled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string json) { Source = source; WebMessageAsJson = json; }
        public string Source { get; private set; }
        public string WebMessageAsJson { get; private set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
        public string Uri { get; private set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; private set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; private set; }
        public CoreWebView2ProcessFailedReason Reason { get; private set; }
        public int ExitCode { get; private set; }
    }

    public class CoreWebView2
    {
        const string Script = @"<script>(function () {
  var target = new EventTarget(), next = NEXT, sent = Promise.resolve();
  window.chrome = window.chrome || {};
  window.chrome.webview = {
    postMessage: function (message) {
      var body = JSON.stringify(message);
      sent = sent.then(function () {
        return fetch('/webview2/post?page=' + encodeURIComponent(location.pathname), { method: 'POST', body: body });
      }).catch(function () { });
    },
    addEventListener: target.addEventListener.bind(target),
    removeEventListener: target.removeEventListener.bind(target)
  };
  (function poll() {
    fetch('/webview2/poll?from=' + next).then(function (r) { return r.json(); }).then(function (reply) {
      next = reply.next;
      reply.messages.forEach(function (m) {
        if (m === null) location.reload();
        else target.dispatchEvent(new MessageEvent('message', { data: m }));
      });
      poll();
    }, function () { setTimeout(poll, 1000); });
  })();
})();</script>";

        readonly WinForms.WebView2 owner;
        readonly Dictionary<string, string> folders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // What the program posted, in order; null asks the page to reload.
        readonly List<string> posted = new List<string>();
        HttpListener listener;
        string host;

        internal CoreWebView2(WinForms.WebView2 owner)
        {
            this.owner = owner;
            Settings = new CoreWebView2Settings();
        }

        public CoreWebView2Settings Settings { get; private set; }
        // There is no browser process of its own.
        public uint BrowserProcessId { get { return 0; } }

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
#pragma warning disable 67 // nothing here opens windows or has processes to fail
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
#pragma warning restore 67

        /// <summary>
        /// The access kind is ignored here, while WebView2 uses it to decide whether pages from
        /// other origins may reach the mapped files.
        /// </summary>
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            folders[hostName] = Path.GetFullPath(folderPath);
        }

        /// <summary>
        /// Gives an empty JSON object for any method, where WebView2 runs the DevTools Protocol
        /// method in the browser and returns its result.
        /// </summary>
        public Task<string> CallDevToolsProtocolMethodAsync(string methodName, string parametersAsJson)
        {
            return Task.FromResult("{}");
        }

        public void Navigate(string uri)
        {
            var args = new CoreWebView2NavigationStartingEventArgs(uri);
            if (NavigationStarting != null) NavigationStarting(this, args);
            if (args.Cancel) return;
            var target = new Uri(uri);
            // WebView2 navigates to any URI, but this stub can serve only hosts mapped to a
            // folder.
            if (!folders.ContainsKey(target.Host)) throw new NotSupportedException("The WebView2 stand-in only shows mapped hosts, not " + uri);
            host = target.Host;
            if (listener == null) Listen();
            string address = listener.Prefixes.First().TrimEnd('/') + target.PathAndQuery;
            Console.WriteLine("WebView2 stand-in: the page is at " + address);
            owner.ShowAddress(address);
        }

        public void Reload()
        {
            PostWebMessageAsJson(null);
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            lock (posted)
            {
                posted.Add(webMessageAsJson);
                Monitor.PulseAll(posted);
            }
        }

        void Listen()
        {
            string port = Environment.GetEnvironmentVariable("WEBVIEW2_STANDIN_PORT");
            if (string.IsNullOrEmpty(port))
            {
                var free = new TcpListener(IPAddress.Loopback, 0);
                free.Start();
                port = ((IPEndPoint)free.LocalEndpoint).Port.ToString();
                free.Stop();
            }
            listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var context = listener.GetContext();
                        ThreadPool.QueueUserWorkItem(_ => Serve(context));
                    }
                }
                catch (Exception) { } // stopped
            }) { IsBackground = true }.Start();
        }

        internal void Stop()
        {
            if (listener != null) listener.Close();
            lock (posted) Monitor.PulseAll(posted);
        }

        void Serve(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                var request = context.Request;
                string path = request.Url.AbsolutePath;
                if (path == "/webview2/post")
                {
                    string json;
                    using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) json = reader.ReadToEnd();
                    var args = new CoreWebView2WebMessageReceivedEventArgs("https://" + host + request.QueryString["page"], json);
                    owner.BeginInvoke(new Action(() => { if (WebMessageReceived != null) WebMessageReceived(this, args); }));
                    Send(response, "text/plain", new byte[0]);
                }
                else if (path == "/webview2/poll")
                {
                    int from = int.Parse(request.QueryString["from"]);
                    List<string> batch;
                    lock (posted)
                    {
                        if (posted.Count <= from) Monitor.Wait(posted, 25000);
                        batch = posted.Skip(from).ToList();
                    }
                    Send(response, "application/json", Encoding.UTF8.GetBytes("{\"next\":" + (from + batch.Count)
                        + ",\"messages\":[" + string.Join(",", batch.Select(m => m ?? "null")) + "]}"));
                }
                else
                {
                    string root = folders[host];
                    string file = Path.GetFullPath(Path.Combine(root, Uri.UnescapeDataString(path).TrimStart('/')));
                    if (!file.StartsWith(root + Path.DirectorySeparatorChar) || !File.Exists(file))
                    {
                        response.StatusCode = 404;
                        response.Close();
                        return;
                    }
                    string type = System.Web.MimeMapping.GetMimeMapping(file);
                    byte[] body = File.ReadAllBytes(file);
                    if (type == "text/html")
                    {
                        string page = Encoding.UTF8.GetString(body), script;
                        lock (posted) script = Script.Replace("NEXT", posted.Count.ToString());
                        int head = page.IndexOf("<head>", StringComparison.OrdinalIgnoreCase);
                        body = Encoding.UTF8.GetBytes(head < 0 ? script + page : page.Insert(head + 6, script));
                        type += "; charset=utf-8";
                    }
                    Send(response, type, body);
                }
            }
            catch (Exception)
            {
                try { response.Abort(); } catch (Exception) { }
            }
        }

        static void Send(HttpListenerResponse response, string type, byte[] body)
        {
            response.ContentType = type;
            response.Headers["Cache-Control"] = "no-store";
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
            response.Close();
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    // Shows the page's local address, which opens it in the system's browser when clicked.
    public class WebView2 : Control
    {
        readonly Label link = new Label
        {
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Color.LightSkyBlue,
            Cursor = Cursors.Hand
        };
        string address;

        public WebView2()
        {
            Controls.Add(link);
            link.Click += (s, e) => { if (address != null) Process.Start("xdg-open", address); };
        }

        public Color DefaultBackgroundColor
        {
            get { return BackColor; }
            set { BackColor = value; }
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>
        /// The environment is ignored, and the task is already complete, while WebView2 starts its
        /// browser with the given environment.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.FromResult(0);
        }

        internal void ShowAddress(string address)
        {
            this.address = address;
            link.Text = "The page is at " + address;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && CoreWebView2 != null) CoreWebView2.Stop();
            base.Dispose(disposing);
        }
    }
}
