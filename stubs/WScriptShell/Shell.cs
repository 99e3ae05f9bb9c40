// Stand-in for the Windows shell's WScript.Shell COM object, which Mono can't create: only its shortcuts.
// A shortcut here is a plain text file of Name=value lines that only this stand-in reads.
using System.IO;
using System.Linq;

namespace WScriptShell
{
    public class Shell
    {
        public Shortcut CreateShortcut(string path)
        {
            return new Shortcut(path);
        }
    }

    public class Shortcut
    {
        static readonly string[] Names = { "TargetPath", "WorkingDirectory", "IconLocation", "Description" };
        readonly string path;

        public Shortcut(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            foreach (string line in File.ReadAllLines(path))
            {
                int eq = line.IndexOf('=');
                if (eq > 0 && Names.Contains(line.Substring(0, eq))) GetType().GetProperty(line.Substring(0, eq)).SetValue(this, line.Substring(eq + 1));
            }
        }

        public string TargetPath { get; set; }
        public string WorkingDirectory { get; set; }
        public string IconLocation { get; set; }
        public string Description { get; set; }

        public void Save()
        {
            File.WriteAllLines(path, Names.Select(n => n + "=" + GetType().GetProperty(n).GetValue(this)));
        }
    }
}
