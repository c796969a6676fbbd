/*
 * Runs the tool's code for real against the registry, powercfg, PowerShell, a local HTTP listener
 * and the built exe started under mono, both through direct helper calls and through clicks on a
 * live MainForm. The tests share that machine state, the static Program switches and Backup's
 * record, so parallel runs are turned off and most tests first call Backup.Restore. TestHelpers
 * supplies the temp folders, process runs, control search, message pump and update server.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CodMaxFps.Tests
{
    public class HelperTests
    {
        [Fact]
        public void RestorePutsBackFirstValuesAndDeletesMissing()
        {
            // Restores first so that leftovers from earlier tests do not add to the count checked
            // below.
            Backup.Restore();
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Regs.GameBar)) k.SetValue("AutoGameModeEnabled", 0, RegistryValueKind.DWord);
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Regs.Mouse)) { k.SetValue("MouseSpeed", "1"); k.DeleteValue("MouseThreshold1", false); }
            Regs.SetDword(false, Regs.GameBar, "AutoGameModeEnabled", 1);
            // The second write adds no backup entry. Restore therefore counts three (Game Mode,
            // MouseSpeed, MouseThreshold1), and Game Mode comes back as the 0 it held before the
            // first write, not the 1 written after it.
            Regs.SetDword(false, Regs.GameBar, "AutoGameModeEnabled", 5);
            Regs.SetString(false, Regs.Mouse, "MouseSpeed", "0");
            Regs.SetString(false, Regs.Mouse, "MouseThreshold1", "0");
            Assert.Equal(3, Backup.Restore());
            Assert.Equal(0, Regs.GetDword(false, Regs.GameBar, "AutoGameModeEnabled", -1));
            Assert.Equal("1", Regs.GetString(false, Regs.Mouse, "MouseSpeed", null));
            Assert.Null(Regs.Get(false, Regs.Mouse, "MouseThreshold1"));
        }

        /// <summary>
        /// Runs the built exe in its own process with a report path. /scan must exit 0 and write
        /// the drive block and a loopback ping line, /selftest must add the checklist size, and a
        /// path in a missing folder must give exit code 1.
        /// </summary>
        [Fact]
        public void ReportAndSelfTestRunHeadless()
        {
            string dir = TestHelpers.Dir(), report = Path.Combine(dir, "report.txt");
            Assert.Equal(0, TestHelpers.RunExe("/scan", report));
            Assert.Contains("GAME DRIVE", File.ReadAllText(report));
            Assert.Contains("127.0.0.1: avg", File.ReadAllText(report));
            Assert.Equal(0, TestHelpers.RunExe("/selftest", report));
            Assert.Contains("Checklist chars", File.ReadAllText(report));
            Assert.Equal(1, TestHelpers.RunExe("/scan", Path.Combine(dir, "missing", "report.txt")));
        }

        [Fact]
        public void DriveBlockWarnsWhenLowOrUnreadable()
        {
            var todo = new List<string>();
            DiskProbe.Disk d = DiskProbe.ProbeFolder(TestHelpers.Dir());
            Assert.True(d.Known);
            Assert.DoesNotContain("could not be read", DiskProbe.Report("x", d, todo));
            // 10 free of 100 total is 10 %, below 15, so the warning appears and one item is
            // queued. Single also requires that the real drive probed above had at least 15 %
            // free, since that report could have queued an item too.
            string low = DiskProbe.Report("x", new DiskProbe.Disk { Root = "/", Total = 100, Free = 10, Known = true }, todo);
            Assert.Contains("[WARN] Less than 15 % free on /", low);
            Assert.Single(todo);
            Assert.Contains("[WARN] The drive holding this folder could not be read.", DiskProbe.Report("x", new DiskProbe.Disk(), todo));
        }

        [Fact]
        public void ScannerMatchesKnownNamesAndPrefixesOnly()
        {
            string root = TestHelpers.Dir();
            // The expected list leaves out notcod.exe, the copy under cache, and iw8.exe three
            // folders down, at a limit of 2.
            foreach (string f in new[] { "a/cod.exe", "a/b/BlackOps6.exe", "a/modernwarfareX.exe", "a/notcod.exe", "a/cache/cod.exe", "a/b/c/iw8.exe" })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, f)));
                File.WriteAllText(Path.Combine(root, f), "");
            }
            List<string> found = CoDScanner.FindIn(root, 2);
            found.Sort(StringComparer.OrdinalIgnoreCase);
            // Paths are cut to root-relative form and sorted case-insensitively. The expected
            // strings use '/', so they match only where that is the directory separator.
            Assert.Equal(new[] { "a/b/BlackOps6.exe", "a/cod.exe", "a/modernwarfareX.exe" }, found.ConvertAll(p => p.Substring(root.Length + 1)).ToArray());
        }
    }

    public class UpdateTests
    {
        [Fact]
        public void UpdateSwapsRestartsAndCleansUp()
        {
            // The update swaps a copy in a temp folder, not the test's own assembly. The config is
            // copied too because Check reads UpdateUrl from it, and the planted .old file must not
            // block the move.
            string dir = TestHelpers.Dir(), exe = Path.Combine(dir, "CodMaxFps.exe");
            File.Copy(TestHelpers.Exe, exe);
            File.Copy(TestHelpers.Exe + ".config", exe + ".config");
            File.WriteAllText(exe + ".old", "left from an earlier update");
            string log = Path.Combine(Updater.StateDir, "update.log");
            if (File.Exists(log)) File.Delete(log);
            // Two requests: version.txt, answering 9.9.9 as newer, and the exe download, served as
            // the current build's bytes.
            using (TestHelpers.Serve("9.9.9", File.ReadAllBytes(TestHelpers.Exe), 2))
                Assert.Equal(0, TestHelpers.Run(exe, "/update"));
            // Polls for up to 20 s (200 × 100 ms), because the log may still be incomplete when
            // Run returns. The first line records the check and the second carries an error field.
            for (int i = 0; i < 200 && (!File.Exists(log) || File.ReadAllLines(log).Length < 2); i++) Thread.Sleep(100);
            string[] lines = File.ReadAllLines(log);
            Assert.Contains("remote=9.9.9 available=True downloaded=True", lines[0]);
            Assert.Contains("error=", lines[1]);
            Assert.False(File.Exists(exe + ".old"));
            Assert.Empty(Directory.GetFiles(Updater.StateDir, "*.exe"));
        }

        [Fact]
        public void CheckComparesVersions()
        {
            // A remote 5.0.0 counts as not newer and gives no error; one request suffices because
            // nothing is downloaded. Once the listener has stopped, Check reports the connection
            // failure in Error instead of throwing.
            using (TestHelpers.Serve("5.0.0", new byte[0], 1))
            {
                Updater.Result r = Updater.Check(true);
                Assert.Equal("", r.Error);
                Assert.False(r.Available || r.Downloaded);
            }
            Assert.NotEqual("", Updater.Check(true).Error);
        }

        [Fact]
        public void WindowOffersNewerBuild()
        {
            // The constructor queues the update check on Shown. PumpUntil lets the BeginInvoke
            // from that thread run, so the button can appear within about 15 s.
            using (TestHelpers.Serve("9.9.9", new byte[0], 1))
            using (var f = new MainForm())
            {
                f.Show();
                Assert.True(TestHelpers.PumpUntil(() => TestHelpers.Find<Button>(f, b => b.Text == "Update to v9.9.9" && b.Visible) != null));
            }
        }
    }

    public class FormTests
    {
        static Button Button(Control f, string text)
        {
            // Selects each enclosing tab page so that the button's page is the one showing.
            // PerformClick does nothing for a button that cannot be selected, and a button on a
            // hidden page is not visible.
            Button b = TestHelpers.Find<Button>(f, k => k.Text == text);
            for (Control c = b; c != null; c = c.Parent)
                if (c is TabPage) ((TabControl)c.Parent).SelectedTab = (TabPage)c;
            return b;
        }

        static string Report() { return Diag.RunReport(); }

        [Fact]
        public void SwitchesPickTabAndAutoRunsReport()
        {
            try
            {
                // Main sets static switches that every later MainForm reads. The finally block
                // resets them so that other tests open on the first tab, skip the auto-run and
                // still check for updates.
                Program.Main(new[] { "/tab:3", "/auto", "/tab:9", "/noupdate", "/update" });
                Assert.Equal(2, Environment.ExitCode);
                Assert.True(Program.AutoRun && Program.NoUpdate);
                using (var f = new MainForm())
                {
                    f.Show();
                    TabControl tabs = TestHelpers.Find<TabControl>(f, t => true);
                    Assert.Equal(2, tabs.SelectedIndex);
                    Assert.Equal("System Network Report Checklist", string.Join(" ", Array.ConvertAll(new[] { 0, 1, 2, 3 }, i => tabs.TabPages[i].Text)));
                    Assert.NotNull(TestHelpers.Find<TextBox>(f, t => t.Text == Checklist.Text()));
                    Assert.True(TestHelpers.PumpUntil(() => TestHelpers.Find<TextBox>(f, t => t.Text.Contains("WINDOWS GAMING STATE")) != null));
                }
            }
            finally { Program.StartTab = 0; Program.AutoRun = false; Program.NoUpdate = false; Environment.ExitCode = 0; }
        }

        [Fact]
        public void TweakButtonsPassReportChecksAndRevert()
        {
            // Game Mode is set to 0 first, so the report warns before the clicks. The same warning
            // after Revert shows that the revert put that starting value back.
            Backup.Restore();
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Regs.GameBar)) k.SetValue("AutoGameModeEnabled", 0, RegistryValueKind.DWord);
            Assert.Contains("[WARN] Windows Game Mode", Report());
            using (var f = new MainForm())
            {
                f.Show();
                foreach (string b in new[] { "Turn HAGS on", "Turn Game Mode on", "Turn Game DVR off", "Turn power throttling off", "Prioritize the foreground game",
                    "Turn mouse acceleration off", "Disable network throttling", "Apply the multimedia tweak", "Stop Delivery Optimization uploads" })
                    Button(f, b).PerformClick();
                string report = Report();
                foreach (string ok in new[] { "Hardware-accelerated GPU scheduling", "Windows Game Mode", "Game DVR / background recording off", "Network throttling disabled", "Multimedia system responsiveness" })
                    Assert.Contains("[OK] " + ok, report);
                Assert.Equal(1, Regs.GetDword(true, Regs.PowerThrottling, "PowerThrottlingOff", 0));
                Assert.Equal(38, Regs.GetDword(true, Regs.PriorityControl, "Win32PrioritySeparation", 0));
                Assert.Equal("0", Regs.GetString(false, Regs.Mouse, "MouseThreshold2", null));
                Assert.Equal(0, Regs.GetDword(true, Regs.DeliveryOpt, "DODownloadMode", 1));
                Button(f, "Revert all changes").PerformClick();
                Assert.NotNull(TestHelpers.Find<Label>(f, l => l.Text == "Reverted 12 setting(s)."));
                Assert.Contains("[WARN] Windows Game Mode", Report());
            }
        }

        [Fact]
        public void PowerPlanButtonThenRevert()
        {
            Backup.Restore();
            using (var f = new MainForm())
            {
                f.Show();
                // After the click the minimum processor state reads 0x00000064, which is 100.
                // After Revert the test expects the DC index back at 0, and Backup.Exists false
                // shows that Restore cleared its record.
                Button(f, "Use High performance power plan").PerformClick();
                Assert.Contains("[OK] Power plan: High performance", Report());
                Assert.Contains("Current AC Power Setting Index: 0x00000064", PowerTools.Run("powercfg", "/query SCHEME_CURRENT SUB_PROCESSOR PROCTHROTTLEMIN"));
                Button(f, "Revert all changes").PerformClick();
                Assert.Contains("Current DC Power Setting Index: 0x00000000", PowerTools.Run("powercfg", "/query SCHEME_CURRENT SUB_PROCESSOR PROCTHROTTLEMIN"));
                Assert.False(Backup.Exists);
            }
        }

        [Fact]
        public void GameExeFlagAndExclusionThenRevert()
        {
            Backup.Restore();
            string game = Path.Combine(TestHelpers.Dir(), "cod.exe");
            File.WriteAllText(game, "");
            using (var f = new MainForm())
            {
                f.Show();
                // Clicking before a path is chosen shows the RequireExe message in the status
                // line. Typing into the combo then sets the path, and Revert must remove both the
                // Layers value and the Defender exclusion.
                Button(f, "Disable fullscreen optimizations").PerformClick();
                Assert.NotNull(TestHelpers.Find<Label>(f, l => l.Text.StartsWith("Disable fullscreen optimizations failed: choose the game exe first")));
                TestHelpers.Find<ComboBox>(f, c => true).Text = game;
                Button(f, "Disable fullscreen optimizations").PerformClick();
                Button(f, "Add Defender exclusion for its folder").PerformClick();
                Assert.Equal("~ DISABLEDXMAXIMIZEDWINDOWEDMODE", Regs.GetString(false, Regs.Layers, game, null));
                Assert.Contains(Path.GetDirectoryName(game), PowerTools.Run("powershell", "-Command Get-MpPreference"));
                Button(f, "Revert all changes").PerformClick();
                Assert.Null(Regs.Get(false, Regs.Layers, game));
                Assert.DoesNotContain(Path.GetDirectoryName(game), PowerTools.Run("powershell", "-Command Get-MpPreference"));
            }
        }
    }

    static class TestHelpers
    {
        public static readonly string Exe = typeof(Updater).Assembly.Location;

        public static string Dir()
        {
            string d = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>
        /// Quotes each argument so that spaces in paths survive: ("/scan", "/t/r.txt") becomes
        /// "/scan" "/t/r.txt".
        /// </summary>
        public static int RunExe(params string[] args) { return Run(Exe, "\"" + string.Join("\" \"", args) + "\""); }

        public static int Run(string exe, string args)
        {
            using (Process p = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false }))
            {
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        public static T Find<T>(Control c, Func<T, bool> match) where T : Control
        {
            foreach (Control k in c.Controls)
            {
                if (k is T && match((T)k)) return (T)k;
                T t = Find(k, match);
                if (t != null) return t;
            }
            return null;
        }

        public static bool PumpUntil(Func<bool> done)
        {
            // Up to 300 rounds of 50 ms, about 15 s in all; DoEvents runs queued BeginInvoke calls
            // between checks.
            for (int i = 0; i < 300; i++) { if (done()) return true; Application.DoEvents(); Thread.Sleep(50); }
            return false;
        }

        /// <summary>Serves version.txt and CodMaxFps.exe at UpdateUrl for the given number of requests.</summary>
        public static IDisposable Serve(string version, byte[] exe, int requests)
        {
            // Listens on the UpdateUrl prefix and answers exactly the given number of requests,
            // then stops. Version.txt gets the version text and any other path gets the exe bytes.
            // The using block disposes the returned listener, and the catch ends the thread
            // quietly if the listener closes before all requests have come.
            var l = new HttpListener();
            l.Prefixes.Add(System.Configuration.ConfigurationManager.AppSettings["UpdateUrl"]);
            l.Start();
            new Thread(delegate ()
            {
                try
                {
                    for (int i = 0; i < requests; i++)
                    {
                        HttpListenerContext c = l.GetContext();
                        byte[] body = c.Request.Url.AbsolutePath.EndsWith("version.txt") ? System.Text.Encoding.ASCII.GetBytes(version) : exe;
                        c.Response.KeepAlive = false;
                        c.Response.ContentLength64 = body.Length;
                        c.Response.OutputStream.Write(body, 0, body.Length);
                        c.Response.Close();
                    }
                    l.Stop();
                }
                catch {}
            }) { IsBackground = true }.Start();
            return l;
        }
    }
}
