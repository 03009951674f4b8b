using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Rentetra.Tester;
using Xunit;

namespace RentetraCentralProxy.Tests
{
    public class TesterWindowTests
    {
        static void PumpMessages(int milliseconds)
        {
            var stopwatch = Stopwatch.StartNew();
            while (stopwatch.ElapsedMilliseconds < milliseconds)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        [Fact]
        public void RunTestReloadsEveryPeriodUntilUnticked()
        {
            using (var window = new TesterMainWindow())
            {
                window.Show();
                Assert.True(window.Visible);
                var timer = (System.Windows.Forms.Timer)typeof(TesterMainWindow).GetField("timer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(window);
                int ticks = 0;
                timer.Tick += (sender, e) => ticks++;

                window.Controls["textBoxPeriod"].Text = "100";
                ((CheckBox)window.Controls["checkBoxRunTest"]).Checked = true;
                PumpMessages(1000);
                Assert.InRange(ticks, 5, 11);

                ((CheckBox)window.Controls["checkBoxRunTest"]).Checked = false;
                int ticksWhenStopped = ticks;
                PumpMessages(500);
                Assert.Equal(ticksWhenStopped, ticks);
            }
        }

        [Fact]
        public void APeriodThatIsNotAWholeNumberThrows()
        {
            using (var window = new TesterMainWindow())
            {
                window.Controls["textBoxPeriod"].Text = "1.5";
                Assert.Throws<FormatException>(() => ((CheckBox)window.Controls["checkBoxRunTest"]).Checked = true);
            }
        }
    }
}
