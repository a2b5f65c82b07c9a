/*
 * Helper routines for the patcher: platform checks driven by Program.platform, recursive folder
 * creation and deletion, zip extraction kept inside a target folder, MD5 and SHA-1 hex digests of
 * files and strings, temp file naming and byte-size formatting. The methods are stateless apart
 * from one shared empty buffer, which is used to finalize streamed file hashes. UnZip relies on
 * IsInsideFolder, and IsInsideFolder uses IsWindows to choose case-insensitive path comparison.
 * FileMD5String layers BytesToHex over FileMD5Bytes. Several helpers read Program.platform,
 * Program.BUILD_BASE or Program.PATCH_BASE, so those must be set before the helpers are called.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;

using Ionic.Zip;

namespace Mibemex.Patcher
{
	class PatchUtils
	{
		/// <summary>
		/// Zero-length input passed to TransformFinalBlock, so that the streamed MD5 can be
		/// finished without feeding it more data.
		/// </summary>
		static byte[] _emptyBuffer = new byte[0];

		public static bool IsMac()
		{
			return Program.platform.Equals(PlatformID.MacOSX);
		}
		
		public static bool IsNumeric(string strTextEntry)
		{
		// Matches any character outside ASCII 0-9, so "12" passes while "-5", "1.2" and the empty
		// string do not.
		System.Text.RegularExpressions.Regex r = new System.Text.RegularExpressions.Regex( "[^0-9]");
		return (!r.IsMatch(strTextEntry))&&(strTextEntry!=string.Empty);
		}
	
		public static bool IsWindows()
		{
		    return Program.platform.Equals(PlatformID.Win32Windows) || Program.platform.Equals(PlatformID.Win32NT);
		}
	
		/// <summary>
		/// Recurses depth-first: files are cleared to Normal attributes first, so read-only files
		/// can be deleted, then subfolders are removed, and finally the folder itself, which by
		/// then is empty.
		/// </summary>
		public static bool DeleteDirectory(string target_dir)
        {
            string[] files = Directory.GetFiles(target_dir);
            string[] dirs = Directory.GetDirectories(target_dir);

            foreach (string file in files)
            {
                File.SetAttributes(file, FileAttributes.Normal);
                File.Delete(file);
            }

            foreach (string dir in dirs)
            {
                DeleteDirectory(dir);
            }

            Directory.Delete(target_dir, false);
		return false;
        }
	
	    /// <summary>
	    /// Picks the game executable name by platform, resolved against the current working
	    /// directory. On success it launches the game and ends the patcher process with exit code
	    /// 0; otherwise it reports through Program.SetError and returns.
	    /// </summary>
	    private void StartGame()
        {
            frmProgress.Instance.StatusText = "About to start game...";

            var app = string.Empty;
            if (IsWindows())
            {
                app = "KSP.exe";
            }
            else if (IsMac())
            {
                app = "KSP.app";
            } else
            {
                Program.SetError("Unsupported platform!");    
                return;
            }

            Program.CurrentStatus = PatchStatus.StartingGame;

            if (!File.Exists(app))
            {
                Program.SetError("Could not find the application when trying to execute the game!");
                return;
            }

            var gameProcess = new Process();
            gameProcess.StartInfo.FileName = app;
            gameProcess.Start();

            Environment.Exit(0);
        }
	
	
	    public static void UnZip(string file, string outputFolder)
        {
            using (ZipFile zip = ZipFile.Read(file))
            {
                foreach (ZipEntry e in zip)
                {
                    string filePath = Path.Combine(outputFolder, e.FileName);
                    // Entries whose combined path resolves outside outputFolder, for example
                    // through "..", are logged and skipped.
                    if (!IsInsideFolder(outputFolder, filePath))
                    {
                        Log.Debug("SKIP " + e.FileName + ": outside of " + outputFolder);
                        continue;
                    }
                    // Entry names ending in "/" are directory entries, so they only create a
                    // folder.
                    if (e.FileName.EndsWith("/"))
                    {
                        Log.Debug("MKDIR " + e.FileName + ": " + filePath);
                        Directory.CreateDirectory(filePath);
                    }
                    else
                    {
                        var path = Path.GetDirectoryName(filePath);
						Log.Debug(filePath);
                        Directory.CreateDirectory(path);
                        if (!Directory.Exists(path))
                        {
                            continue;
                        }
                        // FileMode.Create overwrites any existing file at the target path.
                        using (var stream = new FileStream(filePath, FileMode.Create))
                        {
                            e.Extract(stream);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Resolves both paths to absolute form and checks for a prefix match. The trailing
        /// separator stops "C:\out" from matching "C:\outside\x". The second clause accepts the
        /// base folder itself, since "C:\out" plus a separator equals the root.
        /// </summary>
        internal static bool IsInsideFolder(string baseFolder, string path)
        {
            var separator = Path.DirectorySeparatorChar.ToString();
            var root = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
            if (!root.EndsWith(separator))
                root += separator;
            var full = Path.GetFullPath(path);
            var comparison = IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            return full.StartsWith(root, comparison) || (full + separator).Equals(root, comparison);
        }
	
	
	/// <summary>
	/// Creates every parent folder of a file path, but not its last segment, which is treated as
	/// the file name. For "a/b/c.txt" it creates "a", then "a/b". A leading "/" produces an empty
	/// first segment, which is skipped, so "/usr/x" yields "/usr".
	/// </summary>
	public static void EnsureFolders(string path)
	{
		path = path.Replace('\\','/');

		var folders = path.Split('/');
		for (int i = 0; i < folders.Length-1; ++i)
		{
			var partPath = folders[i];
			if (i > 0)
			{
				// Rebuilds the prefix up to segment i by prepending the earlier segments.
				for (var j = i-1; j >= 0; --j)
					partPath = folders[j] +'/'+partPath;
			}

			if (partPath == string.Empty)
				continue;
			
			if (!Directory.Exists(partPath))
				Directory.CreateDirectory(partPath);
		}
	}
	
	
	
	  public static string GetUnityPlatformName()
        {
            // Any platform other than Windows or Mac gets a descriptive string such as "Unknown
            // (Unix)" rather than an exception.
            switch (Program.platform)
            {
                case PlatformID.Win32Windows:
                case PlatformID.Win32NT:
                    return "WindowsPlayer";
                case PlatformID.MacOSX:
                    return "OSXPlayer";
                default:
                    return "Unknown (" + Program.platform.ToString() + ")";
            }
        }

        public static byte[] FileMD5Bytes(string file, int bufferSize = 65536)//Default bufferSize is 64 KB
        {
            using (Stream stream = File.OpenRead(file))
            {
                using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
                {
                    byte[] buffer = new byte[bufferSize];
                    int bytesRead;
                    // Hashes the file in chunks so it is never loaded whole; md5.Hash is only
                    // valid after TransformFinalBlock.
                    while ((bytesRead = stream.Read(buffer, 0, bufferSize)) > 0)
                        md5.TransformBlock(buffer, 0, bytesRead, buffer, 0);
                    md5.TransformFinalBlock(_emptyBuffer, 0, 0);

                    return md5.Hash;
                }
            }
        }

        public static string FileMD5String(string file)
        {
            return BytesToHex(FileMD5Bytes(file, 65536));
        }

       
        /// <summary>
        /// Returns the full path of the first file GetFiles reports in currentDir, or an empty
        /// string if there are none. GetFiles does not guarantee any order.
        /// </summary>
        public static string GetMacApp2(string currentDir)
        {
            Log.Debug("Getfile for:" + currentDir);
            var appdir = new DirectoryInfo(currentDir);
            foreach(var appdiritem in appdir.GetFiles("*"))
            {
                Log.Debug("AMcfile: " + appdiritem.FullName);
                return appdiritem.FullName;
            } 
            return string.Empty;           
        }

        /// <summary>
        /// Emits two lowercase hex digits per byte, padding values under 16 with a zero: 10 becomes
        /// "0a", and a 16-byte MD5 gives 32 characters.
        /// </summary>
        public static string BytesToHex(byte[] b)
        {
            String hs = string.Empty;
            foreach (byte t in b)
            {
                if (t < 16)
                {
                    hs = hs + "0" + t.ToString("x");
                } else
                {
                    hs += t.ToString("x");
                }
            }
            return hs;
        }

        public static string MD5ForPasswords(string input)
        {
            // Encoding.Default depends on the system code page, so non-ASCII input may hash
            // differently on different machines.
            byte[] data = System.Text.Encoding.Default.GetBytes(input);
            try
            {
                var md5 = new MD5CryptoServiceProvider();
                byte[] bs = md5.ComputeHash(data);
                string s = "";
                foreach (byte t in bs)
                {
                    if (t < 16)
                    {
                        s = s + "0" + t.ToString("x");
                    } else
                    {
                        s += t.ToString("x");
                    }
                }
                return s;
            }
            catch 
            {
                throw;
            }
        }
	
	public static string MD5(string input)
        {
            byte[] data = System.Text.Encoding.Default.GetBytes(input);
            try
            {
                var md5 = new MD5CryptoServiceProvider();
                byte[] bs = md5.ComputeHash(data);
                string s = string.Empty;
                foreach (byte t in bs)
                {
                    if (t < 16)
                    {
                        s = s + "0" + t.ToString("x");
                    } else
                    {
                        s += t.ToString("x");
                    }
                }
                return s;
            }
            catch 
            {

                throw;
            }

        }
	
	  /// <summary>
	  /// Returns a new GUID-based ".tmp" path inside a KSPPatcher folder under the system temp
	  /// path, but does not create the file. When cleanup is true, every file already in that
	  /// folder is deleted first; subfolders are left alone.
	  /// </summary>
	  internal static string GetTempFilename(bool cleanup = true)
        {
            var tempPath = Path.GetTempPath();
            var kspClientDir = Path.Combine(tempPath, "KSPPatcher");
            if (!Directory.Exists(kspClientDir))
            {
                Directory.CreateDirectory(kspClientDir);
            }
            if (cleanup)
            {
                var files = Directory.GetFiles(kspClientDir);
                foreach (string t in files)
                {
                    File.Delete(t);
                }
            }
            var filename = Guid.NewGuid().ToString("D");
            return Path.Combine(kspClientDir, Path.ChangeExtension(filename, "tmp"));
        }

        /// <summary>
        /// Starts at 1024^3 and divides by 1024 per suffix until the value reaches the current
        /// unit. For example, 1536 fails the GB and MB checks and gives "1.5 KB"; 1 gives "1
        /// Bytes". Zero or negative input falls through and returns "0 Bytes".
        /// </summary>
        internal static string FormatBytes(long bytes)
        {
            string[] suffix = { "GB", "MB", "KB", "Bytes" };
            var max = (long) Math.Pow(1024.0, suffix.Length - 1);

            foreach (string t in suffix)
            {
                if (bytes >= max)
                {
                    return string.Format("{0:##.##} {1}", decimal.Divide(bytes, max), t);
                }
                max /= 1024;
            }
            return "0 Bytes";
        }

        internal static string GetBuildFolder(int version)
        {
            return Path.Combine(Program.BUILD_BASE, version.ToString());
        }

        internal static string GetPatchFolder(int version)
        {
            return Path.Combine(Program.PATCH_BASE, version.ToString());
        }
	
	    internal static string SHA1(string key)
        {
            var bytes = Encoding.UTF8.GetBytes(key);
            var shaM = new SHA1Managed();
            // Hashes twice, SHA-1 of the SHA-1 digest, then returns "*" followed by 40 uppercase
            // hex digits.
            var hash = shaM.ComputeHash(shaM.ComputeHash(bytes));
            var hashString = new StringBuilder(hash.Length);
            foreach (byte x in hash)
                hashString.Append(x.ToString("X2"));
            return "*" + hashString.ToString();
        }

        public static string GetMiniPlatformString()
		{
			// Only MacOSX maps to "osx"; every other platform, Unix included, is reported as
			// "win".
			switch(Program.platform)
            {
			case PlatformID.MacOSX:
				return "osx";
			
			case PlatformID.Unix:
			case PlatformID.Win32NT:
			case PlatformID.Win32S:
			case PlatformID.Win32Windows:
			case PlatformID.WinCE:
			case PlatformID.Xbox:
			default:

				return "win";

			}
			
		}
	
	}
}
