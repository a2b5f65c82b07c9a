/*
 * Runs a repair: hashes every file under the current directory, sends the manifest to the patcher
 * service, then downloads, unpacks and places each file the service lists. Download does the scan
 * and request on a background task and fills shoppingList. DownloadNextFile and
 * download_DownloadComplete then call each other one entry at a time, each download driven by a
 * fresh HTTPFetcher whose events feed them. currentMD5 links the file being fetched to the copy
 * list unpacked with it, and the two size counters turn per-file progress into overall progress.
 * Dialogs and Environment.Exit end the run when nothing needs repair, the user declines, or an
 * error cannot be recovered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows.Forms;
using Mibemex.Patcher.Installer;
using System.Diagnostics;
using System.Threading.Tasks;
using System.IO;


/// <summary>
/// This file defines the backend of the repair interface.
/// </summary>

namespace Mibemex.Patcher.WebAPIs
{
    public class Repair : IWebAPI
    {
        /// <summary>
        /// Re-raised to the UI as overall progress.
        /// </summary>
        public event HTTPFetcher.HTTPDownloadProgressDelegate DownloadProgress;
        /// <summary>
        /// Reports a final result or an error; on success the file argument carries the message to
        /// show.
        /// </summary>
        public event HTTPFetcher.HTTPDownloadCompleteDelegate DownloadComplete;

        HTTPFetcher download;

        /// <summary>
        /// Entries still to fetch, in server order; a dropped download is put back at the end.
        /// </summary>
        Queue<ShoppingListEntry> shoppingList = new Queue<ShoppingListEntry>();

        /// <summary>
        /// MD5 of the entry being fetched, used to find its copy list after unpacking.
        /// </summary>
        string currentMD5 = String.Empty;

        public void Download()
        {
            //start the repair process
            var t = Task.Factory.StartNew(() =>
            {
                #region Manifest Generation
                Log.General("Generating local repair manifest");
                Program.CurrentStatus = PatchStatus.WaitingForServer;
                //Create the manifest
                frmProgress.Instance.StatusText = "Generating local repair manifest...";

                //Add names and md5 sums to a list
                List<string> filenames = new List<string>();
                List<string> manifestlist = new List<string>();
                filenames.AddRange(Directory.GetFiles(Environment.CurrentDirectory, "*", SearchOption.AllDirectories));

                int manifestCount = 0;
                foreach (string filename in filenames)
                {
                    // Progress here counts files hashed, not bytes.
                    DownloadProgress(manifestCount++, filenames.Count, "Generating manifest...",0);
                    // Strips the directory prefix and the separator after it: with current
                    // directory C:\KSP, C:\KSP\GameData\a.cfg becomes GameData\a.cfg.
                    string trimmedFile = filename.Replace(Environment.CurrentDirectory, "").Substring(1);
                    if (!M2HBuilder.IgnoreFile(trimmedFile))
                    {
                        // Manifest lines read relative-path=MD5 and are joined with newlines for
                        // the upload.
                        manifestlist.Add(trimmedFile + "=" + PatchUtils.FileMD5String(filename));
                    }
                }
                #endregion
  
                //Upload the manifest file
                HTTPFetcher wr = new HTTPFetcher(Program.PATCHER_INTERFACE_URL);

                wr.SetField("token", Authentication.AuthToken);
                wr.SetField("version", Program.Settings.Version.ToString());
                wr.SetField("act", APIAct.REPAIR);
                wr.SetField("manifest", String.Join("\n", manifestlist.ToArray()));
                wr.SetField("platform", Program.Settings.BuildTarget.Remove(0, 4));

                Program.CurrentStatus = PatchStatus.WaitingForServer;
                frmProgress.Instance.StatusText = "Generating repair package... (THIS MAY TAKE A LONG TIME!)";
                Log.General("Waiting for server to verify.");
                DownloadProgress(0, 100, "", 0);

                // The server builds the repair package before answering, so this request must not
                // time out.
                wr.DisableTimeout();

                string result = "";

                try
                {
                    result = wr.GetString();
                }
                catch (WebException x)
                {
                    // A 404 from the service means no repair is needed and ends the program
                    // normally.
                    if (x.Status == WebExceptionStatus.ProtocolError)
                    {
                        HttpWebResponse response = (HttpWebResponse)x.Response;
                        if (response.StatusCode == HttpStatusCode.NotFound)
                        {
                            MessageBox.Show("No repairs are required!");
                            Environment.Exit(0);
                        }
                    }
                    // If this returns, result stays empty, the parsing below finds nothing and the
                    // empty-list branch ends the run.
                    Program.HandleWebException(x);
                }

                Log.Debug("Received: ");
                foreach (string line in result.Split('\n'))
                {
                    Log.Debug(line);
                    // Only lines starting with * describe files, as *md5, path and size separated
                    // by tabs: "*abc", "GameData/x.cfg", "1024" queues md5 abc for GameData/x.cfg
                    // and adds 1024 to totalDLSize. Other lines are only logged.
                    if (line.StartsWith("*"))
                    {
                        string[] bits = line.Split('\t');

                        string md5 = bits[0].Substring(1);
                        string file = bits[1];
                        long size = long.Parse(bits[2]);

                        totalDLSize += size;
                        shoppingList.Enqueue(new ShoppingListEntry() { MD5 = md5, File = file });
                    }
                }

                if (shoppingList.Count == 0)
                {
                    MessageBox.Show("KSP does not need any repairs at the moment.");
                    Environment.Exit(0);
                    return;
                }

                DialogResult choice = MessageBox.Show(shoppingList.Count + " files were found to be corrupt or edited from their original versions.  Would you like to fix these files?", "Corrupted!", MessageBoxButtons.YesNo);

                if (choice == DialogResult.No) { Environment.Exit(0); }

                // Starts the download chain; it continues from the completion handler, not from
                // this task.
                DownloadNextFile();
            });
            // An error inside the task, such as a malformed line from the server, ends the repair
            // with its message.
            t.ContinueWith(task =>
            {
                Program.SetError(task.Exception.InnerException.ToString());
                Environment.Exit(0);
            }, TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Sum of the file sizes of finished downloads, added to the current download's byte count
        /// for overall progress.
        /// </summary>
        long totalDLedSoFar = 0;
        /// <summary>
        /// Sum of the sizes the server reported, used as the overall total.
        /// </summary>
        long totalDLSize = 0;
        // Connections dropped in a row; the repair stops at MAX_DROPPED_CONNECTIONS.
        int droppedConnections = 0;
        const int MAX_DROPPED_CONNECTIONS = 5;

        /// <summary>
        /// Fetches the front entry with a new fetcher that asks for that file by MD5 in the dl
        /// field. SaveToDisk throws here only if the request itself fails; once the response
        /// arrives it returns, and download_DownloadComplete continues the chain from the
        /// background task.
        /// </summary>
        private void DownloadNextFile()
        {
            download = new HTTPFetcher(Program.PATCHER_INTERFACE_URL);
            download.SetField("act", APIAct.REPAIR);
            download.SetField("token", Authentication.AuthToken);
            download.SetField("version", Program.Settings.Version.ToString());
            download.SetField("platform", Program.Settings.BuildTarget.Remove(0, 4));
            download.DisableTimeout();
            download.DownloadProgress += new HTTPFetcher.HTTPDownloadProgressDelegate(download_DownloadProgress);
            download.DownloadComplete += new HTTPFetcher.HTTPDownloadCompleteDelegate(download_DownloadComplete);

            Program.CurrentStatus = PatchStatus.Downloading;

            ShoppingListEntry file = shoppingList.Dequeue();

            download.SetField("dl", file.MD5);
            Log.General("Downloading " + file.File + " (" + file.MD5 + ")...");

            currentMD5 = file.MD5;

            try
            {
                Program.CurrentStatus = PatchStatus.WaitingForServer;
                frmProgress.Instance.StatusText = "Zipping up " + file.File + "...";
                // Resets progress to zero with total -1 while the server prepares the file.
                DownloadProgress(0, -1, "", 0);
                // Writes to a fresh temporary file that download_DownloadComplete unpacks.
                download.SaveToDisk(PatchUtils.GetTempFilename(true));
            }
            catch (WebException e)
            {
                Log.Error(e.Status + " happened.");
                switch (e.Status)
                {
                    case WebExceptionStatus.ReceiveFailure:
                    case WebExceptionStatus.ConnectionClosed:
                    case WebExceptionStatus.KeepAliveFailure:
                        Log.Warning("Connection closed, skipping!");
                        // On a dropped connection the entry is put back at the end of the queue
                        // and the next one is tried, until the connection drops too often in a row.
                        if (++droppedConnections < MAX_DROPPED_CONNECTIONS)
                        {
                            shoppingList.Enqueue(file);
                            download = null;
                            DownloadNextFile();
                            return;
                        }
                        Program.SetError("The server kept closing the connection. Please try the repair again later.");
                        Environment.Exit(0);
                        return;
                }

                // A refused connection has no response to dump.
                if (e.Response != null)
                {
                    Program.DumpResponse(((HttpWebResponse)e.Response), false);
                }
                // Other errors are reported, then passed to this class's DownloadComplete
                // subscribers with an empty file.
                Program.HandleWebException(e);
                DownloadComplete(e, "");
            }
        }

        /// <summary>
        /// Runs on the fetcher's background task. A failed download is passed on unchanged; a
        /// finished one resets the drop counter, is unpacked into the current directory and has its
        /// copy list applied, then the next entry is fetched or success is reported.
        /// </summary>
        void download_DownloadComplete(WebException e, string file)
        {
            if (e != null)
            {
                DownloadComplete(e, file);
                return;
            }
            droppedConnections = 0;
            //stage the delta
            FileInfo outFileInfo;
            try
            {
                outFileInfo = new FileInfo(file);
                // Adds the compressed download size, while totalDLSize was built from
                // server-reported sizes, so the bar can end short of 100% or fill early.
                totalDLedSoFar += outFileInfo.Length;
                PatchUtils.UnZip(file, ".");
            }
            catch (Exception ex)
            {
                Program.SetError(ex.ToString());
                Environment.Exit(0);
                return;
            }

            // The copy list is named by platform string, MD5 and .cpf. Its first line is a source
            // path and each later line a destination that receives a copy, overwriting any
            // existing file; a pair is skipped if either path leaves the install folder.
            string cpfFile = PatchUtils.GetMiniPlatformString() + currentMD5 + ".cpf";
            if (File.Exists(cpfFile))
            {
                string origSource = "";
                using (FileStream fs = File.OpenRead(cpfFile))
                {
                    using (var sr = new StreamReader(fs))
                    {
                        string line = "";
                        int count = 0;
                        while (sr.Peek() >= 0)
                        {
                            line = sr.ReadLine();

                            if (count == 0) //First source is the source, the rest are destinations
                            {
                                Log.Debug("Source = " + line);
                                origSource = line;
                            }
                            else if (!IsInsideInstallFolder(origSource) || !IsInsideInstallFolder(line))
                            {
                                Log.Warning(String.Format("Skipped copying {0} to {1}: path is outside the install folder.", origSource, line));
                            }
                            else
                            {
                                string fileDir = Path.GetDirectoryName(line);
                                // A bare file name has an empty directory and lands in the current
                                // directory.
                                if (fileDir != "" && !Directory.Exists(fileDir))
                                {
                                    Directory.CreateDirectory(fileDir);
                                }

                                File.Copy(origSource, line, true);
                                Log.Debug(String.Format("Copied {0} to {1}.", origSource, line));
                            }
                            count++;
                        }
                    }
                }
                // Deleted after use so it is not applied again by a later entry.
                File.Delete(cpfFile);
            }

            if (shoppingList.Count == 0)
            {
                //last patch!
                DownloadComplete(null, "KSP has been successfully repaired.");
                return;
            }

            DownloadNextFile();
        }

     

        /// <summary>
        /// Resolves the path to absolute form, so relative and .. segments are judged by where they
        /// end up. The trailing separator stops a sibling such as C:\KSP2 from matching base
        /// C:\KSP. Comparison ignores case, and any path GetFullPath rejects counts as outside.
        /// </summary>
        private static bool IsInsideInstallFolder(string path)
        {
            try
            {
                string baseDir = Path.GetFullPath(Environment.CurrentDirectory);
                if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    baseDir += Path.DirectorySeparatorChar;
                }
                string fullPath = Path.GetFullPath(path);
                return fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        void download_DownloadProgress(long bytesDownloaded, long totalBytes, string file, double kbsec)
        {
            Program.CurrentStatus = PatchStatus.Downloading;
            // Adds the bytes of earlier files: 3000 done before plus 500 of the current file,
            // against a total of 10000, reports 3500 of 10000.
            DownloadProgress(totalDLedSoFar + bytesDownloaded, totalDLSize, file, kbsec);
        }
    }
}
