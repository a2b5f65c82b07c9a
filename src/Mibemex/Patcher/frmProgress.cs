/*
 * Shows a window that reports progress while the patcher downloads and applies an update, a repair
 * kit or a fresh download. The constructor subscribes to the progress and completion events of
 * Program.webAPI, and the form's Load handler starts the download. Each callback may arrive on a
 * worker thread, so it re-invokes itself on the UI thread before touching controls. The labels and
 * progress bar are always rebuilt from Program.webAPI's type and Program.CurrentStatus. The
 * process ends when the download finishes, fails or is cancelled.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Net;
using Mibemex.Patcher.WebAPIs;

namespace Mibemex.Patcher
{
    public class frmProgress : Form
    {
        public delegate void OnDownloadProgressDelegate(long bytesIn, long total, string file, double kbsec);
        public static frmProgress Instance;
        private delegate void SetLatestVersionDelegate(int downloadVersion);
        /// <summary>
        /// Extra detail appended to the status label, but only in the WaitingForServer state.
        /// </summary>
        private string statusText = string.Empty;

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Label lblCurrentStage;
        private System.Windows.Forms.Label lblStatus;
        private System.Windows.Forms.Button cmdCancel;
        private System.Windows.Forms.ProgressBar pgProgress;
        /// <summary>
        /// Latest transfer rate from OnDownloadProgress; shown only while it is positive and
        /// finite.
        /// </summary>
        private double KBps;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
			this.lblCurrentStage = new System.Windows.Forms.Label();
			this.lblStatus = new System.Windows.Forms.Label();
			this.cmdCancel = new System.Windows.Forms.Button();
			this.pgProgress = new System.Windows.Forms.ProgressBar();
			this.SuspendLayout();
			// 
			// lblCurrentStage
			// 
			this.lblCurrentStage.BackColor = System.Drawing.SystemColors.ControlLightLight;
			this.lblCurrentStage.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.lblCurrentStage.Dock = System.Windows.Forms.DockStyle.Top;
			this.lblCurrentStage.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.lblCurrentStage.Location = new System.Drawing.Point(0, 0);
			this.lblCurrentStage.Name = "lblCurrentStage";
			this.lblCurrentStage.Size = new System.Drawing.Size(425, 44);
			this.lblCurrentStage.TabIndex = 1;
			this.lblCurrentStage.Text = "Uh.";
			this.lblCurrentStage.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// lblStatus
			// 
			this.lblStatus.Location = new System.Drawing.Point(9, 53);
			this.lblStatus.Name = "lblStatus";
			this.lblStatus.Size = new System.Drawing.Size(401, 51);
			this.lblStatus.TabIndex = 2;
			this.lblStatus.Text = "If you can see this for a reasonable length of time, something went wrong.";
			this.lblStatus.Click += new System.EventHandler(this.lblStatus_Click);
			// 
			// cmdCancel
			// 
			this.cmdCancel.Location = new System.Drawing.Point(177, 140);
			this.cmdCancel.Name = "cmdCancel";
			this.cmdCancel.Size = new System.Drawing.Size(75, 23);
			this.cmdCancel.TabIndex = 4;
			this.cmdCancel.Text = "&Cancel";
			this.cmdCancel.UseVisualStyleBackColor = true;
			this.cmdCancel.Click += new System.EventHandler(this.cmdCancel_Click);
			// 
			// pgProgress
			// 
			this.pgProgress.Location = new System.Drawing.Point(12, 111);
			this.pgProgress.Name = "pgProgress";
			this.pgProgress.Size = new System.Drawing.Size(401, 23);
			this.pgProgress.TabIndex = 5;
			// 
			// frmProgress
			// 
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
			this.ClientSize = new System.Drawing.Size(425, 175);
			this.Controls.Add(this.pgProgress);
			this.Controls.Add(this.cmdCancel);
			this.Controls.Add(this.lblStatus);
			this.Controls.Add(this.lblCurrentStage);
			this.DoubleBuffered = true;
			this.Font = new System.Drawing.Font("Arial", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.MaximizeBox = false;
			this.Name = "frmProgress";
			this.Text = "Update Progress";
			this.Load += new System.EventHandler(this.frmProgress_Load);
			this.ResumeLayout(false);

		}

        /// <summary>
        /// Write-only; storing the text and refreshing is enough, because UpdateStatusText moves
        /// the refresh onto the UI thread if needed.
        /// </summary>
        public string StatusText {
            set
            {
                statusText = value;
                UpdateStatusText();
            }
        }

        /// <summary>
        /// Rebuilds both labels from shared Program state and the bar's current Value and Maximum,
        /// so it can be called after any change to those without arguments.
        /// </summary>
        private void UpdateStatusText() {
            // This is being called from two separate threads
            if (this.InvokeRequired) {
                // Invoke blocks the calling thread until the UI thread has run the refresh.
                this.Invoke(
                    new MethodInvoker(UpdateStatusText)
                );
                return;
            }

            // Repair is checked before FreshDownload; anything else is treated as an update and
            // titled with Program.DisplayedVersion.
            if (Program.webAPI is Repair)
            {
                lblCurrentStage.Text = "Repairing KSP";
            }
            else if (Program.webAPI is FreshDownload)
            {
                lblCurrentStage.Text = "Downloading KSP";
            }
            else
            {
                lblCurrentStage.Text = string.Format("Applying update {0}", Program.DisplayedVersion);
            }
            switch (Program.CurrentStatus)
            {
                case PatchStatus.Downloading:
                    pgProgress.Style = ProgressBarStyle.Continuous;
                    string what = Program.webAPI is Repair ? "repair kit" : "update package";
                    // Placeholder {3} puts the package word first; with Value 512000 and Maximum
                    // 1024000 the percentage reads 50.
                    lblStatus.Text = string.Format("Downloading {3}...\n{0} / {1} ({2}%)",
                        PatchUtils.FormatBytes(pgProgress.Value),
                        PatchUtils.FormatBytes(pgProgress.Maximum),
                        Math.Round(((double)pgProgress.Value / pgProgress.Maximum) * 100), what);
                    if (KBps > 0.0 && !double.IsInfinity(KBps))
                    {
                        lblStatus.Text += " " + KBps.ToString("0.##") + " KB/s";
                    }
                    break;
                case PatchStatus.Failed:
                    pgProgress.Style = ProgressBarStyle.Continuous;
                    // Clearing the bar on failure keeps a partial download from looking nearly
                    // complete.
                    pgProgress.Value = 0;
                    lblStatus.Text = "Failed!";
                    break;
                case PatchStatus.WaitingForServer:
                    pgProgress.Style = ProgressBarStyle.Marquee;
                    lblStatus.Text = "Waiting on the server...\n" + statusText;
                    break;
                case PatchStatus.GetLatestVersionInfo:
                    pgProgress.Style = ProgressBarStyle.Marquee;
                    lblStatus.Text = "Determining latest version of KSP...";
                    break;
                case PatchStatus.ReadingSettingsFile:
                    pgProgress.Style = ProgressBarStyle.Marquee;
                    lblStatus.Text = "Reading settings...";
                    break;
                case PatchStatus.StartingGame:
                    pgProgress.Style = ProgressBarStyle.Marquee;
                    lblStatus.Text = "Opening KSP...";
                    break;
                case PatchStatus.Unzipping:
                    pgProgress.Style = ProgressBarStyle.Marquee;
                    lblStatus.Text = "Applying patch (may take some time)...";
                    break;
                // Any status without a case shows a marquee and a generic message.
                default:
                    pgProgress.Style = ProgressBarStyle.Marquee;
                    lblStatus.Text = "Unknown state!";
                    break;
            }
        }

        public frmProgress()
        {
            InitializeComponent();
            // Subscribing here, before Load calls Download, ensures no early event is missed;
            // Program.webAPI must already be set when the form is constructed.
            Program.webAPI.DownloadProgress += new HTTPFetcher.HTTPDownloadProgressDelegate(this.OnDownloadProgress);
            Program.webAPI.DownloadComplete += new HTTPFetcher.HTTPDownloadCompleteDelegate(this.OnDownloadComplete);
            this.Icon = Properties.Resources.kerbalIconICO;
        }

        /// <summary>
        /// Runs once the web API reports the end of a download, with either an exception or a
        /// message for the user.
        /// </summary>
        private void OnDownloadComplete(WebException e, string message) {
            if (this.InvokeRequired)
            {
                this.Invoke(
                    new HTTPFetcher.HTTPDownloadCompleteDelegate((_e, _file) => OnDownloadComplete(_e, _file)),
                    new object[] { e, message }
                );
                return;
            }
            // Disabling the form stops the Cancel button from firing while the final dialog is
            // open.
            this.Enabled = false;

            // A download that failed ends the patcher with its error instead of the done box.
            if (e != null)
            {
                Program.SetError("The download failed: " + e.Message + "  Please post your log at the support forum.");
                // Exiting here means the done box below is never reached after an error.
                Environment.Exit(0);
            }

            lblStatus.Text = "All done!";
            // A null or empty message falls back to the repair wording.
            if (string.IsNullOrEmpty(message)) {
                message = "KSP has been successfully repaired.";
            }
            // The dialog has only an OK button; dismissing it with OK ends the process.
            if (MessageBox.Show(
                this, message,
                "Done.", MessageBoxButtons.OK, MessageBoxIcon.Information) == DialogResult.OK)
            {
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Receives byte counts and rate from the fetcher; on the UI thread it updates the bar,
        /// then lets UpdateStatusText rebuild the text.
        /// </summary>
        private void OnDownloadProgress(long bytesDownloaded, long totalBytes, String file, double kbsec)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(
                    new OnDownloadProgressDelegate((bytesIn, total,_file,_kbsec) => OnDownloadProgress(bytesIn, total, _file, _kbsec)),
                    new object[] { bytesDownloaded, totalBytes, file, kbsec }
                );
                return;
            }
            this.KBps = kbsec;
            // A total of -1 means the size is unknown, so the bar switches to marquee and its
            // Value and Maximum keep their previous values.
            if (totalBytes == -1)
            {
                pgProgress.Style = ProgressBarStyle.Marquee;
            }
            else { 
                pgProgress.Style = ProgressBarStyle.Continuous;
                // Maximum is set before Value because ProgressBar rejects a Value outside
                // Minimum..Maximum; a count past the total shows as a full bar.
                pgProgress.Maximum = (int) totalBytes;
                pgProgress.Value = (int) Math.Min(bytesDownloaded, totalBytes);
            }
            UpdateStatusText();
        }

        private void frmProgress_Load(object sender, EventArgs e)
        {
            // Starting the download from Load rather than the constructor means the window handle
            // exists before any callback calls Invoke.
            Program.webAPI.Download();
        }

        private void cmdCancel_Click(object sender, EventArgs e)
        {
            // Answering No leaves the download running and the form open.
            if (MessageBox.Show("Are you sure you want to stop updating?", "Are you sure?",
                MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                Environment.Exit(0);
            }
        }

        private void lblStatus_Click(object sender, EventArgs e)
        {

        }
    }
}
