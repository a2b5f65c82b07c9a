/*
 * Downloads the full game package and installs it. Download posts the action, auth token and
 * platform to an HTTPFetcher and saves the response to a temp zip. The fetcher's completion
 * callback unzips it into a temp folder, copies the platform folder over the current working
 * directory, records the latest version in settings and ends the process. Progress subscriptions
 * pass straight through to the fetcher. Completion listeners are held here and called after
 * installing or on failure.
 */
using System.IO;
using System.Net;

namespace Mibemex.Patcher.WebAPIs
{
    public class FreshDownload : IWebAPI
    {
        private HTTPFetcher form = new HTTPFetcher(Program.PATCHER_INTERFACE_URL);

        public event HTTPFetcher.HTTPDownloadProgressDelegate DownloadProgress
        {
            add
            {
                form.DownloadProgress += value;
            }
            remove
            {
                form.DownloadProgress -= value;
            }
        }

        public event HTTPFetcher.HTTPDownloadCompleteDelegate DownloadComplete
        {
            add
            {
                _DownloadComplete += value;
            }
            remove
            {
                _DownloadComplete -= value;
            }
        }
        /// <summary>
        /// Subscribers are kept here instead of on the fetcher. They are called only from
        /// OnDownloadCompleted or from Download's WebException handler.
        /// </summary>
        private HTTPFetcher.HTTPDownloadCompleteDelegate _DownloadComplete;
        private void OnDownloadCompleted(WebException e, string file)
        {
            // On failure nothing is unzipped. The error is logged and passed, with the file path,
            // to listeners.
            if(e != null)
            {
                Log.Error(e.ToString());
                _DownloadComplete(e, file);
                return;
            }
            Program.CurrentStatus = PatchStatus.Unzipping;
            frmProgress.Instance.StatusText = "Unzipping...";
            string tempPath = Path.GetTempPath();
            string directoryName = (PatchUtils.IsWindows() ? "KSP_win" : "KSP_osx");
            string patcherFolder = Path.Combine(tempPath, "KSPPatcher");
            string bundleContentPath = Path.Combine(patcherFolder, directoryName);
            // Clearing the previous extraction keeps files from an older package from being copied
            // along with the new ones.
            if (Directory.Exists(bundleContentPath))
            {
                PatchUtils.DeleteDirectory(bundleContentPath);
            }
            PatchUtils.UnZip(file, patcherFolder);
            // Copies into the current working directory and overwrites files that already exist
            // there.
            CopyRecursive(new DirectoryInfo(bundleContentPath), ".");
            Program.Settings.Version = Program.latestVersion;
            Program.Settings.Save();
            _DownloadComplete(null, "Kerbal Space Program has been installed.");
            // Ends the process right after notifying listeners, so no caller code runs after a
            // successful install.
            System.Environment.Exit(0);
        }
        /// <summary>
        /// Mirrors the tree under from into to. It creates missing subdirectories and overwrites
        /// files, and leaves extra files already in to in place.
        /// </summary>
        private void CopyRecursive(DirectoryInfo from, string to)
        {
            foreach(FileSystemInfo info in from.EnumerateFileSystemInfos())
            {
                if(info is DirectoryInfo)
                {
                    string newPath = Path.Combine(to, info.Name);
                    if (!Directory.Exists(newPath))
                    {
                        Directory.CreateDirectory(newPath);
                    }
                    CopyRecursive((DirectoryInfo)info, newPath);
                }
                else
                {
                    File.Copy(info.FullName, Path.Combine(to, info.Name), true);
                }
            }
        }

        public void Download()
        {
            Program.CurrentStatus = PatchStatus.Downloading;
            form.SetField("act", APIAct.DOWNLOAD);
            form.SetField("token", Authentication.AuthToken);
            form.SetField("platform", PatchUtils.IsWindows() ? "win" : "osx");
            // The completion handler is attached before SaveToDisk starts the transfer.
            form.DownloadComplete += OnDownloadCompleted;
            string zipPath = PatchUtils.GetTempFilename(true);
            try {
                form.SaveToDisk(zipPath);
            } catch (WebException e) {
                Program.HandleWebException(e);
                _DownloadComplete(e, zipPath);
            } catch (System.Exception e) {
                Program.SetError(e.ToString());
            }
        }
    }
}
