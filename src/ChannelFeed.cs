/*
 * Turns the two release feeds on the website into ChannelFeed objects. FeedSet.Load fetches
 * latest.json and beta.json in parallel through Fetch, which never throws and instead records the
 * HTTP outcome as text, not found, offline or a problem message. Load then parses each text with
 * ChannelFeed.Parse. Only trouble with the official feed ends up in Error; trouble with the beta
 * feed is only logged and leaves Beta null. ToJson turns a parsed feed back into a plain
 * dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

// One release of one channel, as the website publishes it (latest.json, beta.json): version, date, notes,
// the notes of earlier versions, the bundle split in pieces and the size/hash to verify it.
internal class ChannelFeed {
    public bool Beta;
    public string Version, Date, BetaName, Sha256;
    public long Size;
    public object Notes;     // notes for the latest version: string or {es,en}
    public object History;   // the notes of the versions already released: [{ version, date, notes }, ...]
    /// <summary>
    /// Each entry pairs the string at position 0 of a piece array with the number at position 1, in
    /// feed order; stays empty when the zip block is missing or lacks sha256 or pieces.
    /// </summary>
    public readonly List<KeyValuePair<string, long>> Pieces = new List<KeyValuePair<string, long>>();
    // The launcher's own auto-update: the package it advertises (and the hash it has to verify first).
    public string LauncherUrl, LauncherSha256, LauncherVersion;
    public long LauncherSize;

    public static ChannelFeed Parse(string text, bool beta) {
        var serializer = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };
        var root = serializer.DeserializeObject(text) as Dictionary<string, object>;
        // A root that is not a JSON object (an array or a number, say) also fails here, because
        // the cast to a dictionary yields null.
        if (root == null || !(Get(root, "version") is string)) throw new Exception(Launcher.T("it has no version", "no tiene versión"));
        // Missing notes and history default to empty arrays, so ToJson never emits null for them.
        var feed = new ChannelFeed {
            Beta = beta,
            Version = (string)root["version"],
            Date = Get(root, "date") as string,
            BetaName = Get(root, "betaName") as string,
            Notes = Get(root, "notes") ?? new object[0],
            History = Get(root, "history") ?? new object[0]
        };
        var zip = Get(root, "zip") as Dictionary<string, object>;
        // sha256 and pieces decide whether the zip block is used at all, but size is then read
        // with the indexer, so a usable zip block must also carry size or Parse throws.
        if (zip != null && Get(zip, "sha256") is string && Get(zip, "pieces") is System.Collections.IEnumerable) {
            // Stored lowercase whatever hex case the feed uses.
            feed.Sha256 = ((string)zip["sha256"]).ToLowerInvariant();
            feed.Size = Convert.ToInt64(zip["size"]);
            foreach (var pair in (System.Collections.IEnumerable)zip["pieces"]) {
                // Each piece is itself a JSON array, e.g. ["part1", 1048576] becomes the pair
                // ("part1", 1048576).
                var parts = ((System.Collections.IEnumerable)pair).Cast<object>().ToList();
                feed.Pieces.Add(new KeyValuePair<string, long>((string)parts[0], Convert.ToInt64(parts[1])));
            }
        }
        var launcher = Get(root, "launcher") as Dictionary<string, object>;
        // A self-update needs both url and version; sha256 may be absent and stays null.
        if (launcher != null && Get(launcher, "url") is string && Get(launcher, "version") is string) {
            feed.LauncherUrl = (string)launcher["url"];
            feed.LauncherVersion = (string)launcher["version"];
            feed.LauncherSha256 = Get(launcher, "sha256") as string;
            // An absent size gives 0, and a value Convert cannot turn into a number is swallowed,
            // also leaving 0.
            try { feed.LauncherSize = Convert.ToInt64(Get(launcher, "size") ?? 0); } catch (Exception) { }
        }
        return feed;
    }

    static object Get(Dictionary<string, object> d, string key) {
        object value;
        return d.TryGetValue(key, out value) ? value : null;
    }

    // Back out the way it used to look: version, date, size, notes and history.
    public Dictionary<string, object> ToJson() {
        var d = new Dictionary<string, object>();
        d["version"] = Version; d["date"] = Date; d["notes"] = Notes; d["history"] = History;
        // Size 0, as after a feed with no usable zip block, is written as null.
        d["size"] = Size > 0 ? (object)Size : null;
        if (Beta) d["betaName"] = BetaName;
        return d;
    }
}

// The feeds of the two channels, fetched from the website.
internal class FeedSet {
    public ChannelFeed Official, Beta;
    public string Error;  // set when the official version list couldn't even be reached

    public static FeedSet Load(int timeoutMs) {
        var set = new FeedSet();
        var plain = System.Threading.Tasks.Task.Factory.StartNew(delegate { return Fetch("latest.json", timeoutMs); });
        var beta = System.Threading.Tasks.Task.Factory.StartNew(delegate { return Fetch("beta.json", timeoutMs); });
        // Waits up to 3 s beyond the request timeout; a task still running after that counts as no
        // answer.
        System.Threading.Tasks.Task.WaitAll(new System.Threading.Tasks.Task[] { plain, beta }, timeoutMs + 3000);
        // "offline" is a marker value rather than a translated message, unlike the other errors.
        if (!plain.IsCompleted) { set.Error = "offline"; }
        else {
            var f = plain.Result;
            if (f.Text != null) {
                try { set.Official = ChannelFeed.Parse(f.Text, false); }
                catch (Exception e) { set.Error = Launcher.T("The version list on the Pokédex site couldn't be read (", "No se pudo leer la lista de versiones de la web del Pokédex (") + e.Message + ")."; }
            }
            else if (f.Offline) { set.Error = "offline"; }
            else if (f.NotFound) { set.Error = Launcher.T("The Pokédex site has no version to download right now.", "La web del Pokédex no tiene ninguna versión para descargar ahora mismo."); }
            else { set.Error = f.Problem; }
        }
        // Beta failures are never copied into Error, so the official channel's status is
        // unaffected.
        if (beta.IsCompleted && beta.Result.Text != null) {
            try { set.Beta = ChannelFeed.Parse(beta.Result.Text, true); }
            catch (Exception e) { Launcher.Log("beta.json couldn't be read: " + e.Message); }
        }
        Launcher.Log("Feeds: official " + (set.Official == null ? "-" : set.Official.Version) + ", beta " + (set.Beta == null ? "-" : set.Beta.Version) + (set.Error == null ? "" : ", error: " + set.Error));
        return set;
    }

    class Fetched { public string Text, Problem; public bool NotFound, Offline; }

    static Fetched Fetch(string name, int timeoutMs) {
        var f = new Fetched();
        try {
            var req = (HttpWebRequest)WebRequest.Create(Launcher.Site + name + "?t=" + DateTime.UtcNow.Ticks);   // cache-busting: caches must not serve old data
            // Timeout bounds getting the response, ReadWriteTimeout bounds reading its body.
            req.Timeout = timeoutMs; req.ReadWriteTimeout = timeoutMs;
            req.UserAgent = Launcher.UserAgent;
            req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            using (var resp = req.GetResponse())
            using (var reader = new System.IO.StreamReader(resp.GetResponseStream(), Encoding.UTF8)) { f.Text = reader.ReadToEnd(); }
        }
        catch (WebException we) {
            var r = we.Response as HttpWebResponse;
            // 404 is reported separately from other status codes; a WebException with no response
            // at all (DNS failure, refused connection, timeout) counts as offline.
            if (r != null && r.StatusCode == HttpStatusCode.NotFound) { f.NotFound = true; }
            else if (r != null) { f.Problem = Launcher.T("The Pokédex site answered ", "La web del Pokédex respondió ") + (int)r.StatusCode + " (" + r.StatusDescription + ")."; }
            else { f.Offline = true; }
            // Closes the error response so its connection is released.
            if (we.Response != null) we.Response.Close();
        }
        catch (Exception e) { f.Problem = e.Message; }
        // Failures come back as flags or a message, so Load never has to catch around Fetch.
        return f;
    }
}
