/*
 * Drives a three-page wizard: the login page authenticates the entered email and password and
 * stores remembered credentials, the menu page chooses between updating and repairing, and moving
 * on from the menu hides this form and runs the progress window modally. Program.Setup is called
 * in the constructor, so Program.Settings is ready before any handler runs. Every page move goes
 * through changePageTo with a relative step, which also skips the menu when default settings are
 * in use. The chosen download strategy is left in Program.webAPI.
 */
using Mibemex.Patcher.WebAPIs;
using System;
using System.Windows.Forms;
namespace Mibemex.Patcher
{
    public partial class frmMain : Form
    {
        /// <summary>
        /// True only when the loaded setting already held a saved password, so a remembered login
        /// re-saves the password only in that case.
        /// </summary>
        private bool savePasswd = false;

        public frmMain()
        {
            InitializeComponent();
            Icon = Mibemex.Patcher.Properties.Resources.kerbalIconICO;

            Program.Setup();

            // The stored value is either "email" or "email<TAB>password"; an empty setting splits
            // into one empty element, which leaves both boxes blank.
            string[] credentials = Program.Settings.Email.Split(new char[] { '\t' });
            txtEmail.Text = credentials[0];
            if (credentials.Length > 1)
            {
                savePasswd = true;
                txtPassword.Text = credentials[1];
            }
            // Any non-blank stored value counts as a remembered login, so the box starts checked
            // and focus moves to the password.
            chkRememberMe.Checked = !string.IsNullOrWhiteSpace(Program.Settings.Email);
            if (chkRememberMe.Checked)
                txtPassword.Focus();

            cmdNext.Text = "&Login";
            cmdPrevious.Enabled = false;
        }

        private void cmdNext_Click(object sender, EventArgs e)
        {
            bool success = true;
            // Only the login and menu pages do work before advancing; any other page advances
            // without a check.
            switch (wizard.SelectedIndex)
            {
                case 0:
                    success = ProcessLogin();
                    break;
                case 1:
                    success = ProcessMenu();
                    break;
            }
            if (success)
                changePageTo(1);
        }

        private bool ProcessMenu()
        {
            // With default settings the radio choice is ignored and a full download is used.
            if (Program.Settings.UsingDefaultSettings)
            {
                Program.webAPI = new FreshDownload();
            }
            else
            {
                if (radUpdate.Checked)
                    Program.webAPI = new PatchDownload();
                if (radRepair.Checked)
                    Program.webAPI = new Repair();
            }
            return true;
        }

        /// <summary>
        /// page is a relative step of +1 or -1, not a page index; the target page is SelectedIndex
        /// + page.
        /// </summary>
        private void changePageTo(int page)
        {
            Log.Debug("[UI2] Switching to page "+(wizard.SelectedIndex+page)+" from "+wizard.SelectedIndex);
            cmdPrevious.Text = "&Previous";
            cmdPrevious.Enabled = ((wizard.SelectedIndex + page) > 0);
            cmdNext.Text = "&Next";
            cmdNext.Enabled = true;

            // Going forward from the menu leaves the wizard: this form hides, the progress window
            // runs modally, and this form closes once that window returns.
            if (wizard.SelectedIndex == 1)
            {
                if (page < 0)
                    cmdNext.Enabled = true;
                if (page == 1)
                {
                    Hide();
                    frmProgress.Instance=new frmProgress();
                    frmProgress.Instance.ShowDialog();

                    Close();
                    return;
                }
            }

            switch (wizard.SelectedIndex + page)
            {
                case 0:
                    cmdNext.Text = "&Login";
                    break;
                case 1:
                    // Next stays disabled on the menu until ValidateMenu sees a radio button
                    // checked.
                    cmdNext.Enabled=false;
                    ValidateMenu();
                    // Default settings skip the menu. For example, from login (0) with page 1 the
                    // index becomes 1, ProcessMenu picks the fresh download, and the recursive
                    // call, now at index 1 with page 1, opens the progress window.
                    if(Program.Settings.UsingDefaultSettings)
                    {
                        wizard.SelectedIndex+=page;
                        ProcessMenu();
                        changePageTo(1);
                        return;
                    }
                    break;
            }

            wizard.SelectedIndex += page;
        }

        private bool ProcessLogin()
        {
            // Input is disabled during authentication and re-enabled only on failure; on success
            // changePageTo resets the Next button.
            SetPromptUpdateVerification(false);

            Program.CurrentStatus = PatchStatus.GetLatestVersionInfo;
            int newVer;
            string error;
            if (!Mibemex.Patcher.Authentication.Authenticate(
                    Program.Settings.Version, Program.Settings.BuildTarget,
                    txtEmail.Text, txtPassword.Text,
                    out newVer, out error
                ))
            {
                Program.SetError(error);
                SetPromptUpdateVerification(true);
                return false;
            }
            // A --force-version override replaces the latest version reported at login.
            Program.latestVersion = Program.forcedVersion != -1 ? Program.forcedVersion : newVer;

            // Unchecking Remember Me clears the stored credentials, and the settings are saved in
            // every case.
            if (chkRememberMe.Checked)
            {
                if (savePasswd)
                {
                    Program.Settings.Email = txtEmail.Text + "\t" + txtPassword.Text;
                }
                else
                {
                    Program.Settings.Email = txtEmail.Text;
                }
            }
            else
            {
                Program.Settings.Email = "";
            }
            Program.Settings.Save();
            DialogResult = DialogResult.OK;
            return true;
        }

        private void SetPromptUpdateVerification(bool enabled)
        {
            txtEmail.Enabled = enabled;
            txtPassword.Enabled = enabled;
            cmdNext.Enabled = enabled;
        }

        private void radUpdate_CheckedChanged(object sender, EventArgs e)
        {
            ValidateMenu();
        }

        private void ValidateMenu()
        {
            // Next is allowed only once update or repair is chosen, and the chosen option is
            // highlighted.
            this.cmdNext.Enabled = radUpdate.Checked || radRepair.Checked;

            if (radUpdate.Checked)
                radUpdate.BackColor = System.Drawing.Color.Maroon;
            else
                radUpdate.BackColor = System.Drawing.Color.Transparent;

            if (radRepair.Checked)
                radRepair.BackColor = System.Drawing.Color.Maroon;
            else
                radRepair.BackColor = System.Drawing.Color.Transparent;
        }

        private void radRepair_CheckedChanged(object sender, EventArgs e)
        {
            ValidateMenu();
        }

        private void cmdCancel_Click(object sender, EventArgs e)
        {
            // Confirming ends the process at once, and nothing here saves the settings first.
            if (System.Windows.Forms.MessageBox.Show("Are you sure you want to cancel?", "Wait, what?", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                Environment.Exit(0);
            }
        }

        private void cmdPrevious_Click(object sender, EventArgs e)
        {
            bool success = true;
            switch (wizard.SelectedIndex)
            {
                case 0:
                    MessageBox.Show("You shouldn't be seeing this message because the Previous button should be grayed out.  Please yell at Wrench.", "WHAT HAVE YOU DONE?!", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    break;
                case 1:
                    break;
            }
            if (success)
                changePageTo(-1);
        }
    }
}
