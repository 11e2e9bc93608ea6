/*
 * Asks in a modal dialog whether a changed file should be saved, and hands the answer back through
 * public fields. The caller must set showFilename, filesize and SaveType before showing it,
 * because SaveForm_Load reads them to build the message and preselect a radio button. After it
 * closes, the caller reads SaveType, VersionComment, DontAskAgain, Avbryt and NeverSave.
 */
using System;
using System.Windows.Forms;

namespace OpenProgram2010
{
	public class SaveForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.RadioButton radioButton1;
		private System.Windows.Forms.RadioButton radioButton2;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.TextBox textBox1;
		private System.Windows.Forms.CheckBox checkBox1;
		private System.Windows.Forms.Button button1;
		private System.Windows.Forms.Button button2;
		private System.Windows.Forms.Button button3;

		public string showFilename = "";
		public string sFilename = "";
		public long filesize = 0;
		public int SaveType = 1; // 1 = ny version, 2 = ersätt nuvarande version
		public string VersionComment = "";
		public bool DontAskAgain = false;
		/// <summary>
		/// Starts true, so every way of closing except button1 leaves it true: button2, button3,
		/// Escape through CancelButton, or the close box.
		/// </summary>
		public bool Avbryt = true;
		public bool NeverSave = false;

		public SaveForm()
		{
			InitializeComponent();
		}

		private void SaveForm_Load(object sender, System.EventArgs e)
		{
			string s;
			s = filesize.ToString() + " bytes";
			// Sizes from 1024 up to just under 1048576 bytes are rounded to whole kB, so 2048
			// gives "2 kB"; below 1024 the size stays in bytes.
			if (filesize >= 1024 && filesize < (1024 * 1024)) s = Math.Round((double)filesize / 1024).ToString() + " kB";
			// From 1048576 up one decimal is kept, so 1572864 gives "1.5 MB", written with the
			// current culture's decimal separator.
			if (filesize >= (1024 * 1024)) s = Math.Round((double)filesize / 1024 / 1024, 1).ToString() + " MB";
			label1.Text = "Filen " + showFilename + " (" + s + ") har ändrats. Vill du spara den till Lornerix?";
			// Any SaveType other than 2 selects radioButton1.
			radioButton1.Checked = (SaveType != 2);
			radioButton2.Checked = (SaveType == 2);
		}

		private void button1_Click(object sender, System.EventArgs e)
		{
			SaveType = radioButton2.Checked ? 2 : 1;
			VersionComment = textBox1.Text;
			DontAskAgain = checkBox1.Checked;
			Avbryt = false;
			this.Close();
		}

		private void button2_Click(object sender, System.EventArgs e)
		{
			this.Close();
		}

		private void button3_Click(object sender, System.EventArgs e)
		{
			NeverSave = true;
			this.Close();
		}

		private void InitializeComponent()
		{
			this.label1 = new System.Windows.Forms.Label();
			this.radioButton1 = new System.Windows.Forms.RadioButton();
			this.radioButton2 = new System.Windows.Forms.RadioButton();
			this.label2 = new System.Windows.Forms.Label();
			this.textBox1 = new System.Windows.Forms.TextBox();
			this.checkBox1 = new System.Windows.Forms.CheckBox();
			this.button1 = new System.Windows.Forms.Button();
			this.button2 = new System.Windows.Forms.Button();
			this.button3 = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(12, 9);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(400, 30);
			this.label1.TabIndex = 0;
			// 
			// radioButton1
			// 
			this.radioButton1.AutoSize = true;
			this.radioButton1.Location = new System.Drawing.Point(15, 45);
			this.radioButton1.Name = "radioButton1";
			this.radioButton1.TabIndex = 1;
			this.radioButton1.Text = "Spara som ny version";
			// 
			// radioButton2
			// 
			this.radioButton2.AutoSize = true;
			this.radioButton2.Location = new System.Drawing.Point(15, 68);
			this.radioButton2.Name = "radioButton2";
			this.radioButton2.TabIndex = 2;
			this.radioButton2.Text = "Ersätt nuvarande version";
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(12, 96);
			this.label2.Name = "label2";
			this.label2.TabIndex = 3;
			this.label2.Text = "Versionskommentar:";
			// 
			// textBox1
			// 
			this.textBox1.Location = new System.Drawing.Point(15, 114);
			this.textBox1.Name = "textBox1";
			this.textBox1.Size = new System.Drawing.Size(397, 20);
			this.textBox1.TabIndex = 4;
			// 
			// checkBox1
			// 
			this.checkBox1.AutoSize = true;
			this.checkBox1.Location = new System.Drawing.Point(15, 142);
			this.checkBox1.Name = "checkBox1";
			this.checkBox1.TabIndex = 5;
			this.checkBox1.Text = "Fråga inte igen";
			// 
			// button1
			// 
			this.button1.Location = new System.Drawing.Point(82, 172);
			this.button1.Name = "button1";
			this.button1.Size = new System.Drawing.Size(106, 29);
			this.button1.TabIndex = 6;
			this.button1.Text = "Spara";
			this.button1.UseVisualStyleBackColor = true;
			this.button1.Click += new System.EventHandler(this.button1_Click);
			// 
			// button2
			// 
			this.button2.Location = new System.Drawing.Point(194, 172);
			this.button2.Name = "button2";
			this.button2.Size = new System.Drawing.Size(106, 29);
			this.button2.TabIndex = 7;
			this.button2.Text = "Avbryt";
			this.button2.UseVisualStyleBackColor = true;
			this.button2.Click += new System.EventHandler(this.button2_Click);
			// 
			// button3
			// 
			this.button3.Location = new System.Drawing.Point(306, 172);
			this.button3.Name = "button3";
			this.button3.Size = new System.Drawing.Size(106, 29);
			this.button3.TabIndex = 8;
			this.button3.Text = "Spara aldrig";
			this.button3.UseVisualStyleBackColor = true;
			this.button3.Click += new System.EventHandler(this.button3_Click);
			// 
			// SaveForm
			// 
			this.AcceptButton = this.button1;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.button2;
			this.ClientSize = new System.Drawing.Size(427, 213);
			this.Controls.Add(this.button3);
			this.Controls.Add(this.button2);
			this.Controls.Add(this.button1);
			this.Controls.Add(this.checkBox1);
			this.Controls.Add(this.textBox1);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.radioButton2);
			this.Controls.Add(this.radioButton1);
			this.Controls.Add(this.label1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "SaveForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Spara till Lornerix";
			this.TopMost = true;
			this.Load += new System.EventHandler(this.SaveForm_Load);
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
