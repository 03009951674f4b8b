namespace Rentetra.Tester
{
    partial class TesterMainWindow
    {
        private System.ComponentModel.IContainer components = null;

        #region Windows Form Designer generated code

        private void InitializeComponent()
		{
			webBrowser = new System.Windows.Forms.WebBrowser();
			label1 = new System.Windows.Forms.Label();
			textBoxUrl = new System.Windows.Forms.TextBox();
			label2 = new System.Windows.Forms.Label();
			textBoxPeriod = new System.Windows.Forms.TextBox();
			checkBoxRunTest = new System.Windows.Forms.CheckBox();
			SuspendLayout();
			// 
			// webBrowser
			// 
			webBrowser.Location = new System.Drawing.Point(1, 57);
			webBrowser.MinimumSize = new System.Drawing.Size(20, 20);
			webBrowser.Name = "webBrowser";
			webBrowser.Size = new System.Drawing.Size(606, 410);
			webBrowser.TabIndex = 0;
			// 
			// label1
			// 
			label1.AutoSize = true;
			label1.Location = new System.Drawing.Point(9, 11);
			label1.Name = "label1";
			label1.Size = new System.Drawing.Size(32, 13);
			label1.TabIndex = 1;
			label1.Text = "URL:";
			// 
			// textBoxUrl
			// 
			textBoxUrl.Location = new System.Drawing.Point(47, 8);
			textBoxUrl.Name = "textBoxUrl";
			textBoxUrl.Size = new System.Drawing.Size(550, 20);
			textBoxUrl.TabIndex = 2;
			textBoxUrl.Text = "http://support.godaddy.com/?ci=55601";
			// 
			// label2
			// 
			label2.AutoSize = true;
			label2.Location = new System.Drawing.Point(6, 34);
			label2.Name = "label2";
			label2.Size = new System.Drawing.Size(68, 13);
			label2.TabIndex = 3;
			label2.Text = "Timer period:";
			// 
			// textBoxPeriod
			// 
			textBoxPeriod.Location = new System.Drawing.Point(80, 31);
			textBoxPeriod.Name = "textBoxPeriod";
			textBoxPeriod.Size = new System.Drawing.Size(89, 20);
			textBoxPeriod.TabIndex = 4;
			textBoxPeriod.Text = "10000";
			// 
			// checkBoxRunTest
			// 
			checkBoxRunTest.AutoSize = true;
			checkBoxRunTest.Location = new System.Drawing.Point(185, 33);
			checkBoxRunTest.Name = "checkBoxRunTest";
			checkBoxRunTest.Size = new System.Drawing.Size(61, 17);
			checkBoxRunTest.TabIndex = 5;
			checkBoxRunTest.Text = "run test";
			checkBoxRunTest.UseVisualStyleBackColor = true;
			checkBoxRunTest.CheckedChanged += checkBoxRunTest_CheckedChanged;
			// 
			// TesterMainWindow
			// 
			AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			ClientSize = new System.Drawing.Size(609, 468);
			Controls.Add(checkBoxRunTest);
			Controls.Add(textBoxPeriod);
			Controls.Add(label2);
			Controls.Add(textBoxUrl);
			Controls.Add(label1);
			Controls.Add(webBrowser);
			FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			Name = "TesterMainWindow";
			StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			Text = "Rentetra Proxy Tester";
			ResumeLayout(false);
			PerformLayout();
		}

        #endregion

        private System.Windows.Forms.WebBrowser webBrowser;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox textBoxUrl;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox textBoxPeriod;
        private System.Windows.Forms.CheckBox checkBoxRunTest;
    }
}
