using System;
using System.Windows.Forms;

namespace Rentetra.Tester
{
	public partial class TesterMainWindow : Form
	{
		private readonly Timer timer;

		public TesterMainWindow()
		{
			InitializeComponent();
			// The first load happens here, before any test starts.
			Navigate();
			timer = new Timer();
			timer.Tick += timer_Tick;
		}

		private void timer_Tick(object sender, EventArgs e)
		{
			Navigate();
		}

		private void Navigate()
		{
			webBrowser.Url = new Uri(textBoxUrl.Text);
		}

		private void checkBoxRunTest_CheckedChanged(object sender, EventArgs e)
		{
			if (checkBoxRunTest.Checked)
			{
				// Throws if the period text is not a whole number; Timer also rejects zero or
				// negative intervals, so the box must hold a positive millisecond count.
				timer.Interval = int.Parse(textBoxPeriod.Text);
				timer.Start();
			}
			else
				timer.Stop();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}
	}
}
