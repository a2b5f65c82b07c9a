using System;
using System.Collections.Generic;
using System.IO;

namespace Mibemex.Patcher
{
    /// <summary>
    /// MANIFEST.DAT of a patch package: a "relativePath&lt;TAB&gt;beforeMD5&lt;TAB&gt;afterMD5" line
    /// for each file that the package patches. Paths are relative to the install folder.
    /// </summary>
    public class Manifest
    {
        private readonly Dictionary<string, string[]> hashes = new Dictionary<string, string[]>();

        public Manifest()
        {
        }

        public Manifest(string file)
        {
            foreach (string line in File.ReadAllLines(file))
            {
                string[] bits = line.Split('\t');
                if (bits.Length == 3)
                    hashes[Path.GetFullPath(bits[0])] = new string[] { bits[1], bits[2] };
            }
        }

        /// <summary>
        /// True when the file at path has the before- or after-hash that the manifest holds for it,
        /// or when the manifest doesn't name it.
        /// </summary>
        public bool Check(string path, bool before)
        {
            string hash = GetHashOf(path, before);
            return hash == null || hash.Equals(PatchUtils.FileMD5String(path), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The hash of path before or after patching, null when the manifest doesn't name it. A path
        /// ending in .new stands for the file that it will replace.
        /// </summary>
        public string GetHashOf(string path, bool before)
        {
            if (path.EndsWith(".new"))
                path = path.Substring(0, path.Length - 4);
            string[] pair;
            if (!hashes.TryGetValue(Path.GetFullPath(path), out pair))
                return null;
            return before ? pair[0] : pair[1];
        }
    }
}
