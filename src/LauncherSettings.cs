using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

// Kept in the profile rather than next to the program, so reinstalling or
// upgrading the launcher does not put the chosen language or shortcut back.
class LauncherSettings
{
    public string Lang = "auto";
    public string AfterPlay = "hide";
    public string Game = "cobblemon";
    public string Channel = "official";
    public string Layout = "keep";
    public bool DesktopShortcut = true;
    public bool SetupOffered;

    static string FilePath { get { return Path.Combine(Launcher.DataDir, "settings.json"); } }

    public static LauncherSettings Load()
    {
        var s = new LauncherSettings();
        try
        {
            if (File.Exists(FilePath))
            {
                // A file whose top level isn't a JSON object gives null here, so every setting
                // keeps its default.
                var d = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(FilePath)) as Dictionary<string, object>;
                s.Apply(d);
                object v;
                // Apply never sets SetupOffered, so it is read from the file only here.
                if (d != null && d.TryGetValue("setupOffered", out v) && v is bool) s.SetupOffered = (bool)v;
            }
        }
        catch (Exception e)
        {
            Launcher.Log("Settings couldn't be read, so the defaults are used: " + e.Message);
        }
        return s;
    }

    public void Apply(Dictionary<string, object> d)
    {
        if (d == null) return;
        // Each key is checked on its own. A missing, non-string or unlisted value keeps the
        // current setting instead of failing the whole file.
        Lang = Pick(d, "lang", Lang, "auto", "en", "es");
        AfterPlay = Pick(d, "afterPlay", AfterPlay, "hide", "close", "stay");
        Game = Pick(d, "game", Game, "cobblemon", "pixelmon", "pokemon");
        Channel = Pick(d, "channel", Channel, "official", "beta");
        Layout = Pick(d, "layout", Layout, "keep", "nova", "core", "device", "guide", "arcade", "quiet");
        object v;
        // Only a real JSON boolean counts, so a string such as "true" is ignored.
        if (d.TryGetValue("desktopShortcut", out v) && v is bool) DesktopShortcut = (bool)v;
    }

    static string Pick(Dictionary<string, object> d, string key, string current, params string[] allowed)
    {
        object v;
        if (!d.TryGetValue(key, out v) || !(v is string) || !allowed.Contains((string)v)) return current;
        return (string)v;
    }

    public void Save()
    {
        Directory.CreateDirectory(Launcher.DataDir);
        var d = ToJson();
        // ToJson leaves setupOffered out, so it is added only for the file.
        d["setupOffered"] = SetupOffered;
        // Written as UTF-8 without a byte order mark.
        File.WriteAllText(FilePath, new JavaScriptSerializer().Serialize(d), new UTF8Encoding(false));
    }

    public Dictionary<string, object> ToJson()
    {
        var d = new Dictionary<string, object>();
        d["lang"] = Lang;
        d["afterPlay"] = AfterPlay;
        d["desktopShortcut"] = DesktopShortcut;
        d["game"] = Game;
        d["channel"] = Channel;
        d["layout"] = Layout;
        return d;
    }
}
