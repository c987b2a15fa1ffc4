/*
 * A fixed-size dialog that shows a title, a version string and credits. Two link labels hand their
 * text to the shell when clicked, and a Help button opens the table of contents of a compiled help
 * file. The constructor replaces the designer placeholders for title and version after the
 * controls exist. The caller sets mPath to the help file's folder before Help is used.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace ArxAddInWiz7
{
	public class AboutBox : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Button button1;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.Label label6;
		private System.Windows.Forms.Label label7;
		private System.Windows.Forms.Label label8;
		private System.Windows.Forms.LinkLabel linkLabel1;
		private System.Windows.Forms.Label label9;
		private System.Windows.Forms.Label label10;
		private System.Windows.Forms.LinkLabel linkLabel2;
		private System.Windows.Forms.Button helpButton;
		/// <summary>
		/// Folder that holds ArxWizardHelp.chm. It starts empty, so unless a caller assigns it, the
		/// help path is just a backslash followed by the file name.
		/// </summary>
		public string mPath;

		/// <summary>
		/// Variable nécessaire au concepteur.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public AboutBox()
		{
			//
			// Requis pour la prise en charge du concepteur Windows Forms
			//
			InitializeComponent();

			// The labels are only created inside InitializeComponent, so these assignments must
			// follow that call, and they override its placeholder texts.
			label1.Text = "[ARX Wizards for AutoCAD 2005]";
			label4.Text = "3, 0, 0, 0";
			mPath = "";
		}

		/// <summary>
		/// Nettoyage des ressources utilisées.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if (disposing)
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Code généré par le Concepteur Windows Form
		/// <summary>
		/// Méthode requise pour la prise en charge du concepteur - ne modifiez pas
		/// le contenu de cette méthode avec l'éditeur de code.
		/// </summary>
		private void InitializeComponent()
		{
			this.button1 = new System.Windows.Forms.Button();
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.label3 = new System.Windows.Forms.Label();
			this.label4 = new System.Windows.Forms.Label();
			this.label5 = new System.Windows.Forms.Label();
			this.label6 = new System.Windows.Forms.Label();
			this.label7 = new System.Windows.Forms.Label();
			this.label8 = new System.Windows.Forms.Label();
			this.label9 = new System.Windows.Forms.Label();
			this.linkLabel1 = new System.Windows.Forms.LinkLabel();
			this.label10 = new System.Windows.Forms.Label();
			this.linkLabel2 = new System.Windows.Forms.LinkLabel();
			this.helpButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// button1
			// 
			this.button1.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.button1.Location = new System.Drawing.Point(144, 256);
			this.button1.Name = "button1";
			this.button1.TabIndex = 0;
			this.button1.Text = "Ok";
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(48, 16);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(272, 16);
			this.label1.TabIndex = 1;
			this.label1.Text = "<title>";
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(48, 32);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(384, 16);
			this.label2.TabIndex = 2;
			this.label2.Text = "Copyright © 1998-2003 - Autodesk, Inc. - All rights reserved.";
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(192, 88);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(240, 16);
			this.label3.TabIndex = 4;
			this.label3.Text = "by Autodesk Developer Technical Services";
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(48, 48);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(100, 16);
			this.label4.TabIndex = 3;
			this.label4.Text = "<version>";
			// 
			// label5
			// 
			this.label5.Location = new System.Drawing.Point(216, 104);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(100, 16);
			this.label5.TabIndex = 5;
			this.label5.Text = "Alex Martin";
			// 
			// label6
			// 
			this.label6.Location = new System.Drawing.Point(216, 120);
			this.label6.Name = "label6";
			this.label6.Size = new System.Drawing.Size(100, 16);
			this.label6.TabIndex = 6;
			this.label6.Text = "Chris Novak";
			// 
			// label7
			// 
			this.label7.Location = new System.Drawing.Point(216, 136);
			this.label7.Name = "label7";
			this.label7.Size = new System.Drawing.Size(100, 16);
			this.label7.TabIndex = 7;
			this.label7.Text = "Dana Price";
			// 
			// label8
			// 
			this.label8.Location = new System.Drawing.Point(216, 152);
			this.label8.Name = "label8";
			this.label8.Size = new System.Drawing.Size(100, 16);
			this.label8.TabIndex = 8;
			this.label8.Text = "Robin Hale";
			// 
			// label9
			// 
			this.label9.Location = new System.Drawing.Point(8, 192);
			this.label9.Name = "label9";
			this.label9.Size = new System.Drawing.Size(256, 16);
			this.label9.TabIndex = 9;
			this.label9.Text = "Updates freely available to ADN members on:";
			// 
			// linkLabel1
			// 
			this.linkLabel1.Location = new System.Drawing.Point(264, 192);
			this.linkLabel1.Name = "linkLabel1";
			this.linkLabel1.Size = new System.Drawing.Size(176, 16);
			this.linkLabel1.TabIndex = 10;
			this.linkLabel1.TabStop = true;
			this.linkLabel1.Text = "http://updates.example";
			this.linkLabel1.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabel1_LinkClicked);
			// 
			// label10
			// 
			this.label10.Location = new System.Drawing.Point(8, 216);
			this.label10.Name = "label10";
			this.label10.Size = new System.Drawing.Size(256, 16);
			this.label10.TabIndex = 11;
			this.label10.Text = "Email wishlist and bug reports to:";
			// 
			// linkLabel2
			// 
			this.linkLabel2.Location = new System.Drawing.Point(264, 216);
			this.linkLabel2.Name = "linkLabel2";
			this.linkLabel2.Size = new System.Drawing.Size(176, 16);
			this.linkLabel2.TabIndex = 12;
			this.linkLabel2.TabStop = true;
			this.linkLabel2.Text = "support@mailhost.example";
			this.linkLabel2.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabel2_LinkClicked);
			// 
			// helpButton
			// 
			this.helpButton.Location = new System.Drawing.Point(232, 256);
			this.helpButton.Name = "helpButton";
			this.helpButton.TabIndex = 13;
			this.helpButton.Text = "Help";
			this.helpButton.Click += new System.EventHandler(this.helpButton_Click);
			// 
			// AboutBox
			// 
			this.AcceptButton = this.button1;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.button1;
			this.ClientSize = new System.Drawing.Size(448, 285);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.helpButton,
																		  this.linkLabel2,
																		  this.label10,
																		  this.linkLabel1,
																		  this.label9,
																		  this.label8,
																		  this.label7,
																		  this.label6,
																		  this.label5,
																		  this.label4,
																		  this.label3,
																		  this.label2,
																		  this.label1,
																		  this.button1});
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "AboutBox";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "About...";
			this.ResumeLayout(false);
		}
		#endregion

        #region Event handlers
		
		private void linkLabel1_LinkClicked(object sender,System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			//Open link label's link using default Web browser/mail 
			System.Diagnostics.Process.Start(linkLabel1.Text);
		}

		/// <summary>
		/// Prefixes the label text with the mailto scheme so the shell opens a mail client
		/// addressed to it. linkLabel1 passes its text unchanged, so that text must be a complete
		/// web address.
		/// </summary>
		private void linkLabel2_LinkClicked(object sender,System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			//Open link label's link using default Web browser/mail 
			System.Diagnostics.Process.Start("mailto:"+linkLabel2.Text);
		}

		private void helpButton_Click(object sender, System.EventArgs e)
		{
			// A backslash is inserted between folder and file name, so mPath should not end with a
			// separator.
			Help.ShowHelp(helpButton,mPath+"\\ArxWizardHelp.chm",HelpNavigator.TableOfContents);
		}
		#endregion
	}
}
