using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CodMaxFps.Tests
{
    public class JobTests
    {
        [Fact]
        public void BackupKeepsFirstValueAndRestoreDeletesMissing()
        {
            Backup.Restore();
            Regs.SetDword(false, Regs.GameBar, "AutoGameModeEnabled", 1);
            Regs.SetDword(false, Regs.GameBar, "AutoGameModeEnabled", 0);
            Regs.SetString(false, Regs.Mouse, "MouseSpeed", "0");
            Assert.Equal(2, Backup.Restore());
            Assert.Null(Regs.Get(false, Regs.GameBar, "AutoGameModeEnabled"));
            Assert.Null(Regs.Get(false, Regs.Mouse, "MouseSpeed"));
        }

        [Fact]
        public void ReportHasDriveBlockAndConfiguredPingHost()
        {
            string report = Diag.RunReport();
            Assert.Contains("GAME DRIVE", report);
            Assert.Contains("127.0.0.1: avg", report);
            Assert.Contains("Checklist chars", SelfTest.Report());
        }

        [Fact]
        public void CheckWithoutServerReportsError()
        {
            Updater.Result r = Updater.Check(true);
            Assert.NotEqual("", r.Error);
            Assert.False(r.Downloaded);
        }
    }
}

namespace CodMaxFps.Tests
{
    public class FormTests
    {
        static System.Windows.Forms.Button Find(System.Windows.Forms.Control c, string text)
        {
            foreach (System.Windows.Forms.Control k in c.Controls)
            {
                if (k is System.Windows.Forms.Button && k.Text == text) return (System.Windows.Forms.Button)k;
                var b = Find(k, text); if (b != null) return b;
            }
            return null;
        }

        [Fact]
        public void PowerPlanButtonThenRevert()
        {
            Backup.Restore();
            using (var f = new MainForm())
            {
                f.Show();
                Find(f, "Use High performance power plan").PerformClick();
                Assert.Equal("High performance", Diag.ActivePlanName());
                Assert.Contains("POWER|SUB_PROCESSOR|PROCTHROTTLEMIN|", File.ReadAllText(Backup.FilePath));
                Find(f, "Revert all changes").PerformClick();
                Assert.False(Backup.Exists);
            }
        }
    }
}
