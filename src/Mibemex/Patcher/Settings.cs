using System.Collections.Generic;
using System.IO;

namespace Mibemex.Patcher
{
    /// <summary>
    /// The patcher's settings file, one "Name=value" line each.
    /// </summary>
    public class Settings
    {
        private readonly string path;

        /// <summary>The installed build, 0 when none.</summary>
        public int Version;
        /// <summary>"email", or "email&lt;TAB&gt;password" when the password is remembered too.</summary>
        public string Email = "";
        /// <summary>The bundle folder name; callers drop its first four characters to get the platform.</summary>
        public string BuildTarget = PatchUtils.IsWindows() ? "KSP_win" : "KSP_osx";
        /// <summary>True when there was no settings file at start, which leads to a fresh install.</summary>
        public bool UsingDefaultSettings;

        public Settings(string path)
        {
            this.path = path;
            UsingDefaultSettings = !File.Exists(path);
            if (UsingDefaultSettings)
            {
                Log.General("No settings file at " + path + ", using the defaults.");
                return;
            }
            var values = new Dictionary<string, string>();
            foreach (string line in File.ReadAllLines(path))
            {
                int split = line.IndexOf('=');
                if (split > 0)
                    values[line.Substring(0, split)] = line.Substring(split + 1);
            }
            string value;
            if (values.TryGetValue("Version", out value))
                int.TryParse(value, out Version);
            if (values.TryGetValue("Email", out value))
                Email = value;
            if (values.TryGetValue("BuildTarget", out value))
                BuildTarget = value;
        }

        public void Save()
        {
            string folder = Path.GetDirectoryName(path);
            if (folder != "")
                Directory.CreateDirectory(folder);
            File.WriteAllLines(path, new string[] {
                "Version=" + Version,
                "Email=" + Email,
                "BuildTarget=" + BuildTarget
            });
        }
    }
}
