/*
 * Downloads and applies numbered incremental patches one version at a time until the stored
 * version matches Program.latestVersion. CheckForPatch asks the patcher interface for patch
 * Version+1 through a shared HTTPFetcher. OnDownloadCompleted unzips the archive, and
 * ProcessUpdateData runs the PATCHDATA.M2H instructions as binary diffs, copies and deletions. The
 * version is then advanced and saved, and the cycle starts again. Progress subscribers see both
 * the download and the patching phase through one event, and the final result or any web error
 * reaches subscribers through DownloadComplete.
 */
using System.Net;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Threading;

namespace Mibemex.Patcher.WebAPIs
{
    public class PatchDownload:IWebAPI
    {
        /// <summary>
        /// One fetcher is reused for every patch request. Its fields are set again before each
        /// download, and its completion handler is attached only once.
        /// </summary>
        HTTPFetcher form = new HTTPFetcher(Program.PATCHER_INTERFACE_URL);

        public string StatusText { get; set; }
        #region UnitySupport -- pass on commands to the form
        /// <summary>
        /// Raised with the WebException and file on a download failure, or with null and a success
        /// message once no further updates remain.
        /// </summary>
        public event HTTPFetcher.HTTPDownloadCompleteDelegate _DownloadComplete;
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
        public event HTTPFetcher.HTTPDownloadProgressDelegate PatchingProgress;
        /// <summary>
        /// One subscription registers the handler on both the fetcher's download progress and
        /// PatchingProgress, so a single progress display covers downloading and patching. Removal
        /// detaches it from both.
        /// </summary>
        public event HTTPFetcher.HTTPDownloadProgressDelegate DownloadProgress
        {
            add
            {
                form.DownloadProgress += value;
                PatchingProgress += value;
            }
            remove
            {
                form.DownloadProgress -= value;
                PatchingProgress -= value;
            }
        }
        #endregion

        /// <summary>
        /// CheckForPatch runs again for every follow-up patch, and this flag stops
        /// OnDownloadCompleted being attached to the fetcher a second time, which would process
        /// each download more than once.
        /// </summary>
        private bool hasAddedDownloadHandler = false;
        /// <summary>
        /// Replaced for each patch in ProcessUpdateData and read later by ApplyPatch, so it must be
        /// loaded before any diff is applied.
        /// </summary>
        public Manifest manifest;
        /// <summary>
        /// Reports failure by returning false after recording the error with Program.SetError,
        /// instead of throwing. The caller then deletes the folder and exits the process.
        /// </summary>
        bool UnzipUpdate(string file, string tmpFolder)
        {
            try
            {
                PatchUtils.UnZip(file, tmpFolder);
                Log.Debug("Unzipped to:" + tmpFolder);
                Thread.Sleep(500);
            }
            catch (System.Exception ex)
            {
                Program.SetError("Couldn't unzip the latest update, do you have sufficient disk space? " + ex);
                Log.Debug("file=" + file + ", tmpFolder=" + tmpFolder);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Completion handler for the fetcher. It chains unzip, apply, version bump and save, then
        /// either starts the next download or reports success. Each patch round therefore ends back
        /// in this method.
        /// </summary>
        void OnDownloadCompleted(WebException e, string file)
        {
            Log.Debug("DLCOMPLETE");
            // On a download error, subscribers get the exception and nothing is unzipped.
            if (e != null)
            {
                Log.Error(e.ToString());
                _DownloadComplete(e, file);
                return;
            }
            Program.CurrentStatus = PatchStatus.Unzipping;
            Log.General("Unzipping " + file + "...");
            frmProgress.Instance.StatusText = "Unzipping " + file + "...";

            string tmpFolder = Path.GetDirectoryName(file);
            // The folder is named from the version before this patch. With stored Version 7, patch
            // 8 unzips into the temp file's directory under the platform name followed by "7".
            string unzipFolder = Path.Combine(tmpFolder, PatchUtils.GetUnityPlatformName() + Program.Settings.Version);

            Directory.CreateDirectory(unzipFolder);

            if (!UnzipUpdate(file, unzipFolder))
            {
                PatchUtils.DeleteDirectory(unzipFolder);
                System.Environment.Exit(0);
            }
            else
            {
                if (!ProcessUpdateData(unzipFolder))
                {
                    PatchUtils.DeleteDirectory(unzipFolder);
                    System.Environment.Exit(0);
                }
                else
                {
                    // The version advances only after every instruction has been applied, and it
                    // is saved just below. A later failure therefore restarts from the following
                    // patch and does not repeat this one.
                    Program.Settings.Version = Program.GetNextVersion();
                }
            }

            // When an earlier step has left the status as Failed, the settings are not saved and
            // no further patch is requested.
            if (Program.CurrentStatus != PatchStatus.Failed)
            {
                Program.Settings.Save();

                //Check for an additional update:
                if (CheckForAdditionalUpdates())
                {
                    Program.CurrentStatus = PatchStatus.GetLatestVersionInfo;
                    // Starts the next download, whose completion comes back to
                    // OnDownloadCompleted, so patches apply strictly in sequence.
                    CheckForPatch();
                }
                else
                {
                    OnUpdatesComplete();
                }
            }

        }
        void OnUpdatesComplete()
        {
            _DownloadComplete(null, "Updates applied successfully.");
        }
        /// <summary>
        /// Counts files under a Parts folder whose pre-patch hash did not match. The count is not
        /// reset between patches, so the warning shows the total so far. toldAboutPartEdits limits
        /// the message box to one per run.
        /// </summary>
        int partsScrewedWith = 0;
        bool toldAboutPartEdits = false;
        /// <summary>
        /// Each M2H line is one action letter followed by a relative path, and lines of three
        /// characters or fewer are skipped. Every line is validated and sorted into lists first.
        /// Nothing on disk changes until the whole file has been read, and the changes then run in
        /// a fixed order: folders, patches, copies, removals.
        /// </summary>
        bool ProcessUpdateData(string folder)
        {
            Program.CurrentStatus = PatchStatus.Unzipping;
            string filename = Path.Combine(folder, "PATCHDATA.M2H");
            string manifestFile = Path.Combine(folder, "MANIFEST.DAT");
            Log.Debug(manifestFile);
            manifest = new Manifest();
            if (File.Exists(manifestFile))
            {
                manifest = new Manifest(manifestFile);
            }else{
                Log.Warning("No manifest found!  All files listed in the M2H will be patched regardless of integrity!");
            }
            if (File.Exists(filename))
            {
                var patchPathsToResolve = new List<string>();
                var removePathsToResolve = new List<string>();
                var patches = new Dictionary<string, string>();
                var copies = new Dictionary<string, string>();
                var reader = new StreamReader(filename);
                using (reader)
                for (string line = reader.ReadLine(); line != null; line = reader.ReadLine())
                {
                    Log.Debug(line);
                    if (line.Length > 3)
                    {
                        // Break apart the instruction
                        string patchPath = Path.Combine(folder, line.Substring(1));
                        // Substring(1) drops the action letter. For example, "Edata\a.bin" gives
                        // patchPath folder\data\a.bin inside the unzipped patch and entryPath
                        // data\a.bin under the working directory.
                        string entryPath = Path.Combine(Directory.GetCurrentDirectory(), line.Substring(1));
                        string patchParent = Directory.GetParent(patchPath).FullName;
                        string entryParent = Directory.GetParent(entryPath).FullName;

                        // Sanity check to ensure we don't exfiltrate files of the zipfile
                        if (!PatchUtils.IsInsideFolder(folder, patchParent))
                        {
                            Program.SetError("Cannot grab file outside of source folder! " + patchParent + " and " + folder);
                            return false;
                        }
                        // The whole patch is rejected when either parent directory is not inside
                        // its root according to PatchUtils.IsInsideFolder.
                        if (!PatchUtils.IsInsideFolder(Directory.GetCurrentDirectory(), entryParent))
                        {
                            Program.SetError("Cannot write to file outside of current dir!" + entryParent + " and " + Directory.GetCurrentDirectory());
                            return false;
                        }

                        switch (line.Substring(0, 1))
                        {
                            // We might need to make a folder for this.
                            case "C":
                                // Only records the target path, so that EnsureFolders creates its
                                // folders before any file is written.
                                patchPathsToResolve.Add(entryPath);
                                break;

                            // We're going to patch this file.
                            case "E":
                                if (!File.Exists(patchPath))
                                {
                                    Program.SetError("The patch file " + patchPath + " does not exist!");
                                    return false;
                                }
                                if (!File.Exists(entryPath))
                                {
                                    Program.SetError("We're trying to patch" + entryPath + ", but it doesn't exist!");
                                    return false;
                                }
                                // Per the error text below, passing true checks the file against
                                // its expected hash before patching.
                                if (!manifest.Check(entryPath, true))
                                {
                                    if (entryPath.Contains(Path.DirectorySeparatorChar + "Parts" + Path.DirectorySeparatorChar))
                                    {
                                        partsScrewedWith++;
                                        Log.Warning(entryPath + " is in Parts/ and has been messed with;  Skipping.");
                                        // Skips the file without queuing it, so the edited part
                                        // stays as it is and is counted for the warning.
                                        continue;
                                    }
                                    else
                                    {
                                        Program.SetError("Before patching, we were expecting " + entryPath + " to have an MD5 hash of " + manifest.GetHashOf(entryPath, true) + ", but it's actually " + PatchUtils.FileMD5String(entryPath) + "!");
                                        // A mismatch outside Parts ends the process with exit code
                                        // 2 before anything has been written.
                                        System.Environment.Exit(2);
                                    }

                                }
                                // Dictionary.Add throws on a repeated key, so two E lines naming
                                // the same patch file fail here. The same applies to N lines in
                                // copies.
                                patches.Add(patchPath, entryPath);
                                break;

                            // We're going to add some other file that's not a patch.
                            case "N":
                                {
                                    if (File.Exists(patchPath))
                                    {
                                        copies.Add(patchPath, entryPath);
                                    }
                                    else
                                    {
                                        Program.SetError("Copy file does not exist! " + patchPath);
                                        return false;
                                    }
                                }
                                break;
                            // We need to do a removal
                            case "R":
                                removePathsToResolve.Add(entryPath);
                                break;

                            default:
                                {
                                    Program.SetError("Invalid patch data, unknown action: [" + line + "]");
                                    return false;
                                }
                        }

                    }
                }
                reader.Close();

                if (partsScrewedWith > 0 && !toldAboutPartEdits)
                {
                    MessageBox.Show("We've detected some parts have been edited or are corrupt (" + partsScrewedWith + " files total).  Although we're okay with modding stock parts, we can't patch edited parts, so they've been skipped.  If you want them updated, you'll have to run a repair.",
                        "Stock Parts Edited", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    toldAboutPartEdits = true;
                }
                foreach (var path in patchPathsToResolve)
                {
                    Log.Debug("Ensure " + path);
                    PatchUtils.EnsureFolders(path);
                }
                int partNum = 0;
                foreach (KeyValuePair<string, string> p in patches)
                {
                    string patch = p.Key;
                    string entry = p.Value;

                    Log.Debug("Apply patch " + entry + " to " + patch);
                    // The total counts every patch, copy and removal, and partNum keeps counting
                    // across all three loops. For example, 2 patches, 1 copy and 1 removal report
                    // steps 0, 1, 2 and 3 out of 4.
                    PatchingProgress(partNum, patches.Count + copies.Count + removePathsToResolve.Count, "Patching " + patch + "...", 0);
                    if (!ApplyPatch(entry, patch))
                    {
                        // Stops at the first failed patch. Files patched earlier in this loop keep
                        // their new contents, and no copies or removals run.
                        Program.SetError("Could not apply patch. Please post your log at the support forum.");
                        return false;
                    }
                    partNum++;
                }
                foreach (KeyValuePair<string, string> p in copies)
                {
                    string copyFrom = p.Key;
                    string copyTo = p.Value;
                    PatchingProgress(partNum, patches.Count + copies.Count + removePathsToResolve.Count, "Adding " + copyTo + "...", 0);
                    Log.Debug("Copy " + copyFrom + " to " + copyTo);
                    PatchUtils.EnsureFolders(copyTo);
                    // The third argument lets the copy overwrite a file that already exists at the
                    // target.
                    File.Copy(copyFrom, copyTo, true);
                    partNum++;

                }
                foreach (string path in removePathsToResolve)
                {
                    // It's a file or a directory?
                    Log.Debug("Remove: " + path);
                    PatchingProgress(partNum, patches.Count + copies.Count + removePathsToResolve.Count, "Deleting " + path + "...", 0);
                    // A removal entry may name a directory or a file. A path that exists as
                    // neither is passed over without error.
                    if (Directory.Exists(path))
                        PatchUtils.DeleteDirectory(path);
                    else if (File.Exists(path))
                        File.Delete(path);
                    partNum++;
                }
                return true;
            }
            else
            {
                Program.SetError("Invalid patch data, no PATCHDATA.M2H file found, or it's corrupt or something! Searched for: [" + filename + "]");
                return false;
            }
        }
        /// <summary>
        /// BSDiff43 writes the result to subject + ".new", and that file is checked against the
        /// post-patch manifest hash. Only after the check passes is it copied over the original, so
        /// a bad result never replaces the file being patched.
        /// </summary>
        bool ApplyPatch(string subject, string patch)
        {
            Log.Debug("Patching " + subject + " with " + patch);
            try
            {
                BSDiff43.ApplyPatch(subject, subject + ".new", patch);

                if (!manifest.Check(subject + ".new", false))
                {
                    Log.Error("MD5 of " + subject + ".new: " + PatchUtils.FileMD5String(subject) + "!=" + manifest.GetHashOf(subject, false));
                    Program.SetError("Verification of patch application failed.  Please post your log on the support forums.");
                    return false;
                }
                else
                {
                    Log.Debug(string.Format("Patching of {0} complete and verified. Expected={1}, OnDisk={2}", subject, manifest.GetHashOf(subject, false), PatchUtils.FileMD5String(subject)));
                }
                File.Copy(subject + ".new", subject, true);
                File.Delete(subject + ".new");
            }
            catch (FileNotFoundException ex)
            {
                Log.Error(string.Format("Could not open '{0}'.", ex.FileName));
                return false;
            }
            catch (System.Exception e)
            {
                // A "Corrupt patch." message returns false without logging, while any other
                // exception is logged first.
                if (e.Message.Equals("Corrupt patch."))
                {
                    return false;
                }
                else
                {
                    Log.Error(e.ToString());
                    return false;
                }
            }

            return true;
        }

        #region PatcherLoop
        /// <summary>
        /// Public entry point that starts the download-and-patch cycle.
        /// </summary>
        public void Download()
        {
            CheckForPatch();
        }
        /// <summary>
        /// Exits the process with code 0 when already up to date. Otherwise it requests the next
        /// version's patch into a new temp file. Completion normally arrives through
        /// OnDownloadCompleted.
        /// </summary>
        private void CheckForPatch()
        {
            if (!NeedsToUpdate())
            {
                Log.Error("Up to date");
                MessageBox.Show("Up to date!");
                System.Environment.Exit(0);
                return;
            }

            // Work out which file to request:
            downloadVersion = Program.Settings.Version + 1;

            Program.CurrentStatus = PatchStatus.Downloading;
            Log.General("Downloading patch #" + downloadVersion);

            form.SetField("act", APIAct.PATCH);
            // Sends BuildTarget without its first four characters as the platform field.
            form.SetField("platform", Program.Settings.BuildTarget.Remove(0, 4));
            form.SetField("patch", downloadVersion.ToString());
            form.SetField("token", Authentication.AuthToken);


            string outFile = PatchUtils.GetTempFilename(true);

            if (!hasAddedDownloadHandler)
            {
                form.DownloadComplete += OnDownloadCompleted;
                hasAddedDownloadHandler = true;
            }

            try
            {
                form.SaveToDisk(outFile);
            }
            catch (WebException e)
            {
                // A WebException thrown while starting the save is handled by Program and passed
                // to subscribers along with the intended output file.
                Program.HandleWebException(e);
                _DownloadComplete(e, outFile);
            }
            catch (System.Exception e)
            {
                // Other exceptions are only logged, and DownloadComplete is not raised for them.
                Log.Error(e.ToString());
            }
        }

        private bool CheckForAdditionalUpdates()
        {
            StatusText = "Checking for further updates";
            return NeedsToUpdate();
        }

        /// <summary>
        /// Tests for inequality, not order, so any difference between latestVersion and the stored
        /// version counts as needing an update.
        /// </summary>
        private bool NeedsToUpdate()
        {
            Log.General("N2U: " + Program.latestVersion + "!=" + Program.Settings.Version);

            return Program.latestVersion != Program.Settings.Version;
        }
        #endregion
        /// <summary>
        /// Set on each CheckForPatch to the stored version plus one, and used only for the request
        /// field and the log line.
        /// </summary>
        int downloadVersion;
    }
}
