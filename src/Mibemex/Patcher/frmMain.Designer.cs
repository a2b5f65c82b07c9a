namespace Mibemex.Patcher
{
	partial class frmMain
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.cmdCancel = new System.Windows.Forms.Button();
			this.cmdPrevious = new System.Windows.Forms.Button();
			this.cmdNext = new System.Windows.Forms.Button();
			this.wizard = new Mibemex.Patcher.WizardPages();
			this.tabLogin = new System.Windows.Forms.TabPage();
			this.chkRememberMe = new System.Windows.Forms.CheckBox();
			this.txtPassword = new System.Windows.Forms.TextBox();
			this.lblPassword = new System.Windows.Forms.Label();
			this.txtEmail = new System.Windows.Forms.TextBox();
			this.lblUsername = new System.Windows.Forms.Label();
			this.tabMenu = new System.Windows.Forms.TabPage();
			this.radRepair = new System.Windows.Forms.RadioButton();
			this.radUpdate = new System.Windows.Forms.RadioButton();
			this.tabProgress = new System.Windows.Forms.TabPage();
			this.pgProgress = new System.Windows.Forms.ProgressBar();
			this.lblStatus = new System.Windows.Forms.Label();
			this.wizard.SuspendLayout();
			this.tabLogin.SuspendLayout();
			this.tabMenu.SuspendLayout();
			this.tabProgress.SuspendLayout();
			this.SuspendLayout();
			// 
			// cmdCancel
			// 
			this.cmdCancel.Location = new System.Drawing.Point(12, 265);
			this.cmdCancel.Name = "cmdCancel";
			this.cmdCancel.Size = new System.Drawing.Size(75, 23);
			this.cmdCancel.TabIndex = 1;
			this.cmdCancel.Text = "&Cancel";
			this.cmdCancel.UseVisualStyleBackColor = true;
			this.cmdCancel.Click += new System.EventHandler(this.cmdCancel_Click);
			// 
			// cmdPrevious
			// 
			this.cmdPrevious.Location = new System.Drawing.Point(259, 265);
			this.cmdPrevious.Name = "cmdPrevious";
			this.cmdPrevious.Size = new System.Drawing.Size(75, 23);
			this.cmdPrevious.TabIndex = 2;
			this.cmdPrevious.Text = "&Previous";
			this.cmdPrevious.UseVisualStyleBackColor = true;
			this.cmdPrevious.Click += new System.EventHandler(this.cmdPrevious_Click);
			// 
			// cmdNext
			// 
			this.cmdNext.Location = new System.Drawing.Point(340, 265);
			this.cmdNext.Name = "cmdNext";
			this.cmdNext.Size = new System.Drawing.Size(75, 23);
			this.cmdNext.TabIndex = 3;
			this.cmdNext.Text = "&Next";
			this.cmdNext.UseVisualStyleBackColor = true;
			this.cmdNext.Click += new System.EventHandler(this.cmdNext_Click);
			// 
			// wizard
			// 
			this.wizard.BackColor = System.Drawing.Color.Transparent;
			this.wizard.Controls.Add(this.tabLogin);
			this.wizard.Controls.Add(this.tabMenu);
			this.wizard.Controls.Add(this.tabProgress);
			this.wizard.Location = new System.Drawing.Point(1, 35);
			this.wizard.Name = "wizard";
			this.wizard.SelectedIndex = 0;
			this.wizard.Size = new System.Drawing.Size(432, 223);
			this.wizard.TabIndex = 0;
			// 
			// tabLogin
			// 
			this.tabLogin.BackColor = System.Drawing.Color.Transparent;
			this.tabLogin.Controls.Add(this.chkRememberMe);
			this.tabLogin.Controls.Add(this.txtPassword);
			this.tabLogin.Controls.Add(this.lblPassword);
			this.tabLogin.Controls.Add(this.txtEmail);
			this.tabLogin.Controls.Add(this.lblUsername);
			this.tabLogin.Location = new System.Drawing.Point(4, 25);
			this.tabLogin.Name = "tabLogin";
			this.tabLogin.Padding = new System.Windows.Forms.Padding(3);
			this.tabLogin.Size = new System.Drawing.Size(424, 194);
			this.tabLogin.TabIndex = 0;
			this.tabLogin.Text = "Login";
			// 
			// chkRememberMe
			// 
			this.chkRememberMe.AutoSize = true;
			this.chkRememberMe.ForeColor = System.Drawing.Color.White;
			this.chkRememberMe.Location = new System.Drawing.Point(170, 114);
			this.chkRememberMe.Name = "chkRememberMe";
			this.chkRememberMe.Size = new System.Drawing.Size(100, 18);
			this.chkRememberMe.TabIndex = 4;
			this.chkRememberMe.Text = "Remember Me?";
			this.chkRememberMe.UseVisualStyleBackColor = true;
			// 
			// txtPassword
			// 
			this.txtPassword.Location = new System.Drawing.Point(170, 88);
			this.txtPassword.Name = "txtPassword";
			this.txtPassword.Size = new System.Drawing.Size(160, 20);
			this.txtPassword.TabIndex = 3;
			this.txtPassword.UseSystemPasswordChar = true;
			// 
			// lblPassword
			// 
			this.lblPassword.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.lblPassword.ForeColor = System.Drawing.Color.White;
			this.lblPassword.Location = new System.Drawing.Point(32, 88);
			this.lblPassword.Name = "lblPassword";
			this.lblPassword.Size = new System.Drawing.Size(132, 20);
			this.lblPassword.TabIndex = 2;
			this.lblPassword.Text = "Password:";
			this.lblPassword.TextAlign = System.Drawing.ContentAlignment.TopRight;
			// 
			// txtEmail
			// 
			this.txtEmail.Location = new System.Drawing.Point(170, 62);
			this.txtEmail.Name = "txtEmail";
			this.txtEmail.Size = new System.Drawing.Size(160, 20);
			this.txtEmail.TabIndex = 1;
			// 
			// lblUsername
			// 
			this.lblUsername.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.lblUsername.ForeColor = System.Drawing.Color.White;
			this.lblUsername.Location = new System.Drawing.Point(29, 62);
			this.lblUsername.Name = "lblUsername";
			this.lblUsername.Size = new System.Drawing.Size(135, 20);
			this.lblUsername.TabIndex = 0;
			this.lblUsername.Text = "Store Email:";
			this.lblUsername.TextAlign = System.Drawing.ContentAlignment.TopRight;
			// 
			// tabMenu
			// 
			this.tabMenu.Controls.Add(this.radRepair);
			this.tabMenu.Controls.Add(this.radUpdate);
			this.tabMenu.Location = new System.Drawing.Point(4, 25);
			this.tabMenu.Name = "tabMenu";
			this.tabMenu.Padding = new System.Windows.Forms.Padding(3);
			this.tabMenu.Size = new System.Drawing.Size(424, 194);
			this.tabMenu.TabIndex = 1;
			this.tabMenu.Text = "tabMenu";
			// 
			// radRepair
			// 
			this.radRepair.BackColor = System.Drawing.Color.Transparent;
			this.radRepair.ForeColor = System.Drawing.Color.White;
			this.radRepair.Image = global::Mibemex.Patcher.Properties.Resources.NewRepair;
			this.radRepair.Location = new System.Drawing.Point(7, 89);
			this.radRepair.Name = "radRepair";
			this.radRepair.Size = new System.Drawing.Size(403, 60);
			this.radRepair.TabIndex = 1;
			this.radRepair.UseVisualStyleBackColor = false;
			this.radRepair.CheckedChanged += new System.EventHandler(this.radRepair_CheckedChanged);
			// 
			// radUpdate
			// 
			this.radUpdate.BackColor = System.Drawing.Color.Transparent;
			this.radUpdate.ForeColor = System.Drawing.Color.White;
			this.radUpdate.Image = global::Mibemex.Patcher.Properties.Resources.NewUpdate;
			this.radUpdate.Location = new System.Drawing.Point(7, 23);
			this.radUpdate.Name = "radUpdate";
			this.radUpdate.Size = new System.Drawing.Size(403, 60);
			this.radUpdate.TabIndex = 0;
			this.radUpdate.UseVisualStyleBackColor = false;
			this.radUpdate.CheckedChanged += new System.EventHandler(this.radUpdate_CheckedChanged);
			// 
			// tabProgress
			// 
			this.tabProgress.Controls.Add(this.pgProgress);
			this.tabProgress.Controls.Add(this.lblStatus);
			this.tabProgress.Location = new System.Drawing.Point(4, 25);
			this.tabProgress.Name = "tabProgress";
			this.tabProgress.Size = new System.Drawing.Size(424, 194);
			this.tabProgress.TabIndex = 2;
			this.tabProgress.Text = "Progress";
			// 
			// pgProgress
			// 
			this.pgProgress.Location = new System.Drawing.Point(13, 115);
			this.pgProgress.Name = "pgProgress";
			this.pgProgress.Size = new System.Drawing.Size(401, 23);
			this.pgProgress.TabIndex = 7;
			// 
			// lblStatus
			// 
			this.lblStatus.ForeColor = System.Drawing.Color.White;
			this.lblStatus.Location = new System.Drawing.Point(10, 57);
			this.lblStatus.Name = "lblStatus";
			this.lblStatus.Size = new System.Drawing.Size(401, 51);
			this.lblStatus.TabIndex = 6;
			this.lblStatus.Text = "If you can see this for a reasonable length of time, something went wrong.";
			// 
			// frmMain
			// 
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
			this.BackgroundImage = global::Mibemex.Patcher.Properties.Resources.MibemexPatcherBG;
			this.ClientSize = new System.Drawing.Size(432, 300);
			this.Controls.Add(this.cmdNext);
			this.Controls.Add(this.cmdPrevious);
			this.Controls.Add(this.cmdCancel);
			this.Controls.Add(this.wizard);
			this.Font = new System.Drawing.Font("Arial", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "frmMain";
			this.Text = "Patcher";
			this.wizard.ResumeLayout(false);
			this.tabLogin.ResumeLayout(false);
			this.tabLogin.PerformLayout();
			this.tabMenu.ResumeLayout(false);
			this.tabProgress.ResumeLayout(false);
			this.ResumeLayout(false);

		}

		#endregion
		
		private WizardPages wizard;
		private System.Windows.Forms.TabPage tabLogin;
		private System.Windows.Forms.CheckBox chkRememberMe;
		private System.Windows.Forms.TextBox txtPassword;
		private System.Windows.Forms.Label lblPassword;
		private System.Windows.Forms.TextBox txtEmail;
		private System.Windows.Forms.Label lblUsername;
		private System.Windows.Forms.TabPage tabMenu;
		private System.Windows.Forms.TabPage tabProgress;
		private System.Windows.Forms.Button cmdCancel;
		private System.Windows.Forms.Button cmdPrevious;
		private System.Windows.Forms.Button cmdNext;
		private System.Windows.Forms.RadioButton radUpdate;
		private System.Windows.Forms.RadioButton radRepair;
		private System.Windows.Forms.ProgressBar pgProgress;
		private System.Windows.Forms.Label lblStatus;
	}
}
