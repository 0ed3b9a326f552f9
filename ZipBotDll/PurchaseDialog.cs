/*
 * Shows a fixed-size license prompt that first warns how many uses remain, then lets the user open
 * a purchase page, dismiss the prompt, or store a typed key. A saved key is written under the
 * current user's registry entry for the product, and the shared ZipBotLib is asked to recheck the
 * trial before the dialog closes.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;
using System.Diagnostics;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.Win32;

namespace ZipBotDll
{
	public class PurchaseDialog : Form
	{
        private Panel panel = null;
        private TextBox code = null;
        private Button saveKey = null;
        private Button purchase = null;
        private Button ignore = null;

        private ZipBotLib zipbotlib = null;

        public PurchaseDialog(ZipBotLib zbl)
        {
            this.zipbotlib = zbl;
            InitializeComponent();
        }

        /// <summary>
        /// The remaining-uses warning is shown while the form is still being built, before it is
        /// visible; a count of zero or below gives the "no uses" message.
        /// </summary>
        public void InitializeComponent()
        {
            // 
			// PurchaseDialog
			// 
			this.Size = new System.Drawing.Size(258, 315);
            this.MinimumSize = new System.Drawing.Size(258, 315);
            this.MaximumSize = new System.Drawing.Size(258, 315);
			this.Icon = ZipBotDll.Properties.Resource1.robothead2;
			this.Text = "License Prompt";
            if (this.zipbotlib.uses > 0)
            {
                if (this.zipbotlib.uses == 1)
                {
                    MessageBox.Show(this, "You have only (" + this.zipbotlib.uses + ") ZipBot use left !!", "Notice", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                else
                {
                    MessageBox.Show(this, "You have only (" + this.zipbotlib.uses + ") ZipBot uses left !!", "Notice", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            else
            {
                MessageBox.Show(this, "You have NO ZipBot uses left !!", "Notice", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

			this.StartPosition = FormStartPosition.CenterScreen;
			this.FormBorderStyle = FormBorderStyle.FixedToolWindow;

			// 
			// panel
			// 
			this.panel = new System.Windows.Forms.Panel();
			this.panel.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.panel.Location = new System.Drawing.Point(1, 5);
            this.panel.Size = new System.Drawing.Size(this.ClientRectangle.Width, this.ClientRectangle.Height);
			this.panel.AutoScroll = true;
			this.panel.BackgroundImage = global::ZipBotDll.Properties.Resource1.welvevel_zipbot_purchase;
			this.panel.BackColor = this.BackColor;
			this.panel.Refresh();
			this.Controls.Add(this.panel);

			this.code = new System.Windows.Forms.TextBox();
            this.code.Size = new System.Drawing.Size(200, 54);
			this.code.Location = new System.Drawing.Point((this.panel.Width - this.code.Width) / 2, 180);
			this.code.Multiline = true;
			this.panel.Controls.Add(this.code);
			this.code.Show();

			this.purchase = new System.Windows.Forms.Button();
			this.purchase.Text = "Purchase";
			this.purchase.Size = new System.Drawing.Size(80, 25);
			this.purchase.Location = new System.Drawing.Point(42, 143);
			this.purchase.Click += new EventHandler(purchase_Click);
			this.panel.Controls.Add(this.purchase);
			this.purchase.Show();

			this.ignore = new System.Windows.Forms.Button();
			this.ignore.Text = "Ignore";
			this.ignore.Size = new System.Drawing.Size(80, 25);
			this.ignore.Location = new System.Drawing.Point(132, 143);
			this.ignore.Click += new EventHandler(this.ignore_Click);
			this.panel.Controls.Add(this.ignore);
			this.ignore.Show();

			this.saveKey = new System.Windows.Forms.Button();
			this.saveKey.Text = "Save Key";
			this.saveKey.Size = new System.Drawing.Size(80, 25);
			this.saveKey.Location = new System.Drawing.Point((this.panel.Width - this.purchase.Width) / 2, 248);
			this.saveKey.Click += new EventHandler(this.saveKey_Click);
			this.panel.Controls.Add(this.saveKey);
			this.saveKey.Show();
			this.panel.Show();
        }

        private void ignore_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        private void saveKey_Click(object sender, EventArgs e)
        {
			try
			{
				if (this.code != null)
				{
					// Whitespace-only input counts as empty, but the untrimmed text is what gets
					// stored.
					if (this.code.Text.Trim() != "")
					{
						RegistryKey ukey = null;

						// OpenSubKey returns null when the key is absent, so SetValue then throws
						// and the catch shows the save error.
						ukey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\" + ZipBotLib.Manufacturer + "\\" + ZipBotLib.ProductName, true);
						ukey.SetValue("SKEY", this.code.Text);
						this.zipbotlib.CheckTrialTrim();
						this.Close();
					}
					else
					{
						MessageBox.Show(this, "The license key is empty.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
					}
				}
			}
			catch
			{
				MessageBox.Show(this, "Could not save the license key.\nPlease make a backup of your key and email info@welvevel.example with a description of your problem.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
        }

        private void purchase_Click(object sender, EventArgs e)
        {
			try
			{
				// Any failure to launch the browser falls to the catch, which tells the user where
				// to buy instead.
				Process.Start("iexplore.exe", "http://www.welvevel.example/zipbot.html");
			}
			catch
			{
				MessageBox.Show(this, "Could not open internet explorer.\nPlease goto www.welvevel.example to purchase a license for ZipBot.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
        }
	}
}
