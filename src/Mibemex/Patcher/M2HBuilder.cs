using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Ionic.Zip;

namespace Mibemex.Patcher
{
    /// <summary>
    /// Builds the patch packages that PatchDownload applies, from the build folders under
    /// Program.BUILD_BASE into the patch folders under Program.PATCH_BASE.
    /// </summary>
    public static class M2HBuilder
    {
        /// <summary>
        /// Makes the package for every pair of successive builds.
        /// </summary>
        public static void RegeneratePatches()
        {
            var versions = new List<int>();
            foreach (string folder in Directory.GetDirectories(Program.BUILD_BASE))
            {
                string name = Path.GetFileName(folder);
                if (PatchUtils.IsNumeric(name))
                    versions.Add(int.Parse(name));
            }
            versions.Sort();
            for (int i = 1; i < versions.Count; i++)
            {
                MakePatches(versions[i - 1], versions[i]);
            }
        }

        /// <summary>
        /// Writes GetPatchFolder(target)/src-target.zip: PATCHDATA.M2H (C: new folder, E: changed
        /// file, N: new file, R: removed file or folder), MANIFEST.DAT with the before and after
        /// hashes of each changed file, each changed file's BSDIFF40 patch and each new file, both
        /// at their paths.
        /// </summary>
        public static void MakePatches(int src, int target)
        {
            string srcFolder = PatchUtils.GetBuildFolder(src);
            string targetFolder = PatchUtils.GetBuildFolder(target);
            Log.General("Making patch " + src + " -> " + target + " from " + srcFolder + " and " + targetFolder);

            List<string> srcEntries = Entries(srcFolder);
            List<string> targetEntries = Entries(targetFolder);
            var m2h = new StringBuilder();
            var manifest = new StringBuilder();
            using (ZipFile zip = new ZipFile())
            {
                foreach (string entry in targetEntries)
                {
                    string before = Path.Combine(srcFolder, entry);
                    string after = Path.Combine(targetFolder, entry);
                    if (Directory.Exists(after))
                    {
                        if (!Directory.Exists(before))
                            m2h.Append("C" + entry + "/\n");
                    }
                    else if (!File.Exists(before))
                    {
                        m2h.Append("N" + entry + "\n");
                        zip.AddEntry(entry, File.ReadAllBytes(after));
                    }
                    else
                    {
                        string beforeHash = PatchUtils.FileMD5String(before);
                        string afterHash = PatchUtils.FileMD5String(after);
                        if (beforeHash != afterHash)
                        {
                            m2h.Append("E" + entry + "\n");
                            manifest.Append(entry + "\t" + beforeHash + "\t" + afterHash + "\n");
                            zip.AddEntry(entry, BSDiff43.CreatePatch(before, after));
                        }
                    }
                }
                var kept = new HashSet<string>(targetEntries);
                foreach (string entry in srcEntries)
                {
                    if (!kept.Contains(entry))
                        m2h.Append("R" + entry + "\n");
                }
                zip.AddEntry("PATCHDATA.M2H", Encoding.UTF8.GetBytes(m2h.ToString()));
                zip.AddEntry("MANIFEST.DAT", Encoding.UTF8.GetBytes(manifest.ToString()));

                string patchFolder = PatchUtils.GetPatchFolder(target);
                Directory.CreateDirectory(patchFolder);
                string package = Path.Combine(patchFolder, src + "-" + target + ".zip");
                zip.Save(package);
                Log.General("Wrote " + package);
            }
        }

        /// <summary>
        /// True for the patcher's own files in an install folder, which neither the patches nor
        /// Repair's manifest carry.
        /// </summary>
        public static bool IgnoreFile(string relativePath)
        {
            return (relativePath.Replace('\\', '/') + "/").StartsWith("Patcher_Data/", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The "/"-separated paths of the files and folders under folder, in order.
        /// </summary>
        private static List<string> Entries(string folder)
        {
            string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var entries = new List<string>();
            foreach (string path in Directory.GetFileSystemEntries(root, "*", SearchOption.AllDirectories))
            {
                string entry = path.Substring(root.Length).Replace('\\', '/');
                if (!IgnoreFile(entry))
                    entries.Add(entry);
            }
            entries.Sort(StringComparer.Ordinal);
            return entries;
        }
    }
}
