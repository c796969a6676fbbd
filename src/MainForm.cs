/*
 * The window: four tabs (System, Network, Report, Checklist) over a status line. Each tweak is a
 * button beside a label that shows the setting's current state; every apply refreshes all states,
 * and a failed apply shows its error in the status line instead of ending the program.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace CodMaxFps
{
    /// <summary>
    /// Builds every tab and control in the constructor. Tweak rows share the refreshers list. Slow
    /// work (the report, the ping test and the update check) runs on background threads that hand
    /// results back through BeginInvoke, because controls may only be changed on the thread that
    /// created them.
    /// </summary>
    internal sealed class MainForm : Form
    {
        readonly TabControl tabs = new TabControl();
        readonly Label status = new Label();
        readonly Button updateButton = new Button();
        /// <summary>
        /// Holds one closure per Tweak row, each rewriting its own state label. RefreshStates runs
        /// them all, so every apply, revert or edit of the exe text rereads every setting.
        /// </summary>
        readonly List<Action> refreshers = new List<Action>();
        readonly ComboBox exeBox = new ComboBox();
        readonly TextBox reportBox = ReadOnlyBox();
        readonly TextBox checklistBox = ReadOnlyBox();
        readonly TextBox pingBox = ReadOnlyBox();
        readonly Button reportButton = new Button();
        readonly Button pingButton = new Button();
        /// <summary>
        /// Set on the UI thread when the background check finds a newer build. ApplyUpdate uses it
        /// only to name that build when a second check no longer downloads it.
        /// </summary>
        string offeredVersion;

        public MainForm()
        {
            Text = "CoD Max-FPS Setup v" + Updater.LocalVersion();
            Size = new Size(820, 640);
            tabs.Dock = DockStyle.Fill;
            tabs.TabPages.Add(SystemTab());
            tabs.TabPages.Add(NetworkTab());
            tabs.TabPages.Add(ReportTab());
            tabs.TabPages.Add(ChecklistTab());
            tabs.SelectedIndex = Program.StartTab;

            var top = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            // The label is shown only when Program.IsAdmin is false. Nothing is disabled, so every
            // tweak stays clickable either way.
            if (!Program.IsAdmin())
                top.Controls.Add(new Label { AutoSize = true, ForeColor = Color.DarkRed, Text = "Not running as administrator: the HKLM tweaks (HAGS, power throttling, priority, network) need the tool run as administrator." });
            updateButton.AutoSize = true;
            updateButton.Visible = false;
            updateButton.Click += delegate { ApplyUpdate(); };
            top.Controls.Add(updateButton);
            var revert = new Button { Text = "Revert all changes", AutoSize = true };
            // Backup.Restore returns how many recorded settings it put back, and the refresh makes
            // the labels show them. The nine registry buttons record twelve: one each for HAGS,
            // Game Mode, power throttling, priority, network throttling, multimedia and Delivery
            // Optimization, two for Game DVR and three for the mouse.
            revert.Click += delegate { int n = Backup.Restore(); RefreshStates(); status.Text = "Reverted " + n + " setting(s)."; };
            top.Controls.Add(revert);

            status.Dock = DockStyle.Bottom;
            status.Height = 40;
            // Order matters for docking: WinForms lays out docked controls from the last added
            // backward. The status line and the top bar therefore take their edges first, and the
            // tabs fill what is left.
            Controls.Add(tabs);
            Controls.Add(top);
            Controls.Add(status);
            // Labels stay empty until this first pass. It must follow the tab builders, because
            // they are what fill the refreshers list.
            RefreshStates();
            checklistBox.Text = Checklist.Text();

            // Shown fires after the window first appears, so an auto-run report starts with the
            // window already up. The update check runs on a background thread so a slow server
            // cannot stall the window, and IsBackground keeps that thread from holding the process
            // open after the form closes.
            Shown += delegate
            {
                if (Program.AutoRun) RunReport();
                if (!Program.NoUpdate) new Thread(CheckForUpdate) { IsBackground = true }.Start();
            };
        }

        static TextBox ReadOnlyBox()
        {
            return new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill, Font = new Font(FontFamily.GenericMonospace, 9) };
        }

        static FlowLayoutPanel Column()
        {
            return new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
        }

        static Button AddButton(Control parent, string text, EventHandler click)
        {
            var b = new Button { Text = text, AutoSize = true };
            b.Click += click;
            parent.Controls.Add(b);
            return b;
        }

        /// <summary>One row: the apply button, then a label showing the current state.</summary>
        void Tweak(Control parent, string text, Func<string> state, Action apply)
        {
            // The state delegate is not run here; the row's label is filled by the next
            // RefreshStates, which the constructor runs once all rows exist.
            var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
            AddButton(row, text, delegate { Apply(text, apply); });
            var l = new Label { AutoSize = true, Padding = new Padding(0, 7, 0, 0) };
            row.Controls.Add(l);
            refreshers.Add(delegate { l.Text = state(); });
            parent.Controls.Add(row);
        }

        void Apply(string what, Action apply)
        {
            // Any exception from the tweak becomes the status text instead of escaping the click
            // handler. The refresh runs after success and failure alike, because a multi-step
            // tweak such as Game DVR may have written its first value before a later step threw.
            try { apply(); status.Text = what + ": done."; }
            catch (Exception ex) { status.Text = what + " failed: " + ex.Message; }
            RefreshStates();
        }

        void RefreshStates()
        {
            foreach (Action r in refreshers) r();
        }

        static string Dword(bool hklm, string sub, string name)
        {
            // Regs.Get returns null for a missing value, which is shown as "(not set)". Any other
            // value is printed as stored, e.g. "HwSchMode = 2".
            object v = Regs.Get(hklm, sub, name);
            return name + " = " + (v == null ? "(not set)" : Convert.ToString(v));
        }

        string SelectedExe { get { return exeBox.Text.Trim(); } }

        TabPage SystemTab()
        {
            var page = new TabPage("System");
            var col = Column();
            col.Controls.Add(new Label { AutoSize = true, Text = "Windows: " + HardwareProfile.WindowsName() });
            Tweak(col, "Turn HAGS on", () => Dword(true, Regs.Graphics, "HwSchMode") + " (2 = on; " +
                (HardwareProfile.Current.HagsUseful() ? "helps on this PC" : "little gain on this PC") + ", needs a restart)",
                () => Regs.SetDword(true, Regs.Graphics, "HwSchMode", 2));
            Tweak(col, "Turn Game Mode on", () => Dword(false, Regs.GameBar, "AutoGameModeEnabled"),
                () => Regs.SetDword(false, Regs.GameBar, "AutoGameModeEnabled", 1));
            Tweak(col, "Turn Game DVR off", () => Dword(false, Regs.DvrConfig, "GameDVR_Enabled") + ", " + Dword(false, Regs.Dvr, "AppCaptureEnabled"),
                () => { Regs.SetDword(false, Regs.DvrConfig, "GameDVR_Enabled", 0); Regs.SetDword(false, Regs.Dvr, "AppCaptureEnabled", 0); });
            Tweak(col, "Turn power throttling off", () => Dword(true, Regs.PowerThrottling, "PowerThrottlingOff"),
                () => Regs.SetDword(true, Regs.PowerThrottling, "PowerThrottlingOff", 1));
            Tweak(col, "Prioritize the foreground game", () => Dword(true, Regs.PriorityControl, "Win32PrioritySeparation") + " (38 wanted)",
                () => Regs.SetDword(true, Regs.PriorityControl, "Win32PrioritySeparation", 38));
            Tweak(col, "Turn mouse acceleration off", () => Dword(false, Regs.Mouse, "MouseSpeed") + ", " + Dword(false, Regs.Mouse, "MouseThreshold1") + ", " + Dword(false, Regs.Mouse, "MouseThreshold2"),
                () => { Regs.SetString(false, Regs.Mouse, "MouseSpeed", "0"); Regs.SetString(false, Regs.Mouse, "MouseThreshold1", "0"); Regs.SetString(false, Regs.Mouse, "MouseThreshold2", "0"); });
            // Order matters: Set works on SCHEME_CURRENT, so it must run after the switch to High
            // performance in order to change that plan. It records the old AC and DC indexes for
            // Revert, then sets both to 100, which powercfg reports as 0x00000064.
            Tweak(col, "Use High performance power plan", () => "Active plan: " + (Diag.ActivePlanName() ?? "unknown"),
                () => { PowerTools.HighPerformance(); PowerTools.Set("SUB_PROCESSOR", "PROCTHROTTLEMIN", 100, 100, true); });

            col.Controls.Add(new Label { AutoSize = true, Padding = new Padding(0, 12, 0, 0), Text = "Game executable (pick one found, Browse a folder, or type the exe path):" });
            var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
            exeBox.Width = 560;
            foreach (string exe in CoDScanner.Find()) exeBox.Items.Add(exe);
            if (exeBox.Items.Count > 0) exeBox.SelectedIndex = 0;
            exeBox.TextChanged += delegate { RefreshStates(); };
            row.Controls.Add(exeBox);
            AddButton(row, "Browse...", delegate { Browse(); });
            col.Controls.Add(row);
            // The Layers value is named by the exe path. Apply goes through RequireExe, so with no
            // exe chosen it fails with a status message instead of writing a value with an empty
            // name.
            Tweak(col, "Disable fullscreen optimizations", () => SelectedExe.Length == 0 ? "no exe chosen" : "Layers flag: " + Regs.GetString(false, Regs.Layers, SelectedExe, "(not set)"),
                () => Regs.SetString(false, Regs.Layers, RequireExe(), "~ DISABLEDXMAXIMIZEDWINDOWEDMODE"));
            // Excludes the folder that holds the exe, not the exe itself. Defender.AddExclusion
            // records that folder for Revert before calling PowerShell.
            Tweak(col, "Add Defender exclusion for its folder", () => SelectedExe.Length == 0 ? "" : "Folder: " + Path.GetDirectoryName(SelectedExe),
                () => Defender.AddExclusion(Path.GetDirectoryName(RequireExe())));
            page.Controls.Add(col);
            return page;
        }

        string RequireExe()
        {
            // Apply shows this message after "failed: ", giving "Disable fullscreen optimizations
            // failed: choose the game exe first".
            if (SelectedExe.Length == 0) throw new InvalidOperationException("choose the game exe first");
            return Path.GetFullPath(SelectedExe);
        }

        void Browse()
        {
            using (var d = new FolderBrowserDialog { Description = "Folder that holds the game" })
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                // Only paths not already listed are added. Setting Text to the first hit fires
                // TextChanged, which refreshes the states. The status line reports the count even
                // when it is zero.
                List<string> found = CoDScanner.FindIn(d.SelectedPath, 6);
                foreach (string exe in found) if (!exeBox.Items.Contains(exe)) exeBox.Items.Add(exe);
                if (found.Count > 0) exeBox.Text = found[0];
                status.Text = found.Count + " game exe(s) found in " + d.SelectedPath;
            }
        }

        TabPage NetworkTab()
        {
            var page = new TabPage("Network");
            var col = Column();
            // Read once, when the tab is built, so the label and the ping target keep this adapter
            // even if the connection changes later. An empty Name means no connected adapter with
            // a gateway was found.
            var ai = NetTools.PrimaryAdapter();
            col.Controls.Add(new Label { AutoSize = true, Text = ai.Name.Length == 0 ? "No connected adapter with a gateway found." :
                "Adapter: " + ai.Name + "  (" + ai.Type + ", " + ai.Speed + ")  gateway " + ai.Gateway + (ai.Wifi ? "\r\nWi-Fi adds jitter and loss - use a cable for CoD if you can." : "") });
            List<string> hogs = NetTools.RunningHogs();
            col.Controls.Add(new Label { AutoSize = true, Text = hogs.Count == 0 ? "No bandwidth-heavy apps running." : "Bandwidth apps running: " + string.Join(", ", hogs.ToArray()) });
            // 0xFFFFFFFF does not fit in an int, so unchecked turns it into -1, the value the
            // label calls off; both name the same 32-bit pattern.
            Tweak(col, "Disable network throttling", () => Dword(true, Regs.Multimedia, "NetworkThrottlingIndex") + " (-1 = off)",
                () => Regs.SetDword(true, Regs.Multimedia, "NetworkThrottlingIndex", unchecked((int)0xFFFFFFFF)));
            Tweak(col, "Apply the multimedia tweak", () => Dword(true, Regs.Multimedia, "SystemResponsiveness") + " (10 wanted)",
                () => Regs.SetDword(true, Regs.Multimedia, "SystemResponsiveness", 10));
            // DisableNagle returns how many adapters it changed. Zero is turned into an exception
            // so the status line shows a failure instead of "done".
            Tweak(col, "Disable Nagle", () => "Nagle disabled: " + (NetTools.NagleDisabled() ? "yes" : "no"),
                () => { int n = NetTools.DisableNagle(); if (n == 0) throw new InvalidOperationException("no active adapter could be changed"); });
            Tweak(col, "Stop Delivery Optimization uploads", () => Dword(true, Regs.DeliveryOpt, "DODownloadMode") + " (0 = no peers)",
                () => Regs.SetDword(true, Regs.DeliveryOpt, "DODownloadMode", 0));
            pingButton.Text = "Ping test (15 s)";
            pingButton.AutoSize = true;
            pingButton.Click += delegate { PingTest(ai.Gateway); };
            col.Controls.Add(pingButton);
            pingBox.Dock = DockStyle.None;
            pingBox.Size = new Size(760, 60);
            col.Controls.Add(pingBox);
            page.Controls.Add(col);
            return page;
        }

        void PingTest(string gateway)
        {
            // The button stays disabled until the worker posts its text back. With a gateway, the
            // two 15-second runs go one after the other, about 30 s in all; with an empty gateway,
            // only the ping host is measured.
            pingButton.Enabled = false;
            pingBox.Text = "Pinging...";
            new Thread(delegate ()
            {
                string text = "";
                if (gateway.Length > 0) text = NetTools.MeasureSustained(gateway, 15).LongSummary() + "\r\n";
                text += NetTools.MeasureSustained(Diag.PingHost(), 15).LongSummary();
                BeginInvoke((Action)delegate { pingBox.Text = text; pingButton.Enabled = true; });
            }) { IsBackground = true }.Start();
        }

        TabPage ReportTab()
        {
            var page = new TabPage("Report");
            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            reportButton.Text = "Run report";
            reportButton.AutoSize = true;
            reportButton.Click += delegate { RunReport(); };
            bar.Controls.Add(reportButton);
            AddButton(bar, "Save...", delegate { SaveAs(reportBox.Text, "report.txt"); });
            page.Controls.Add(reportBox);
            page.Controls.Add(bar);
            return page;
        }

        void RunReport()
        {
            reportButton.Enabled = false;
            reportBox.Text = "Running the report...";
            new Thread(delegate ()
            {
                string text;
                // A failing report becomes the box text, so the button is re-enabled whatever
                // happens.
                try { text = Diag.RunReport(); } catch (Exception ex) { text = "failed: " + ex.Message; }
                BeginInvoke((Action)delegate { reportBox.Text = text; reportButton.Enabled = true; });
            }) { IsBackground = true }.Start();
        }

        TabPage ChecklistTab()
        {
            var page = new TabPage("Checklist");
            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            AddButton(bar, "Save...", delegate { SaveAs(checklistBox.Text, "checklist.txt"); });
            page.Controls.Add(checklistBox);
            page.Controls.Add(bar);
            return page;
        }

        void SaveAs(string text, string name)
        {
            using (var d = new SaveFileDialog { FileName = name, Filter = "Text files|*.txt|All files|*.*" })
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                try { File.WriteAllText(d.FileName, text); status.Text = "Saved " + d.FileName; }
                catch (Exception ex) { status.Text = "Save failed: " + ex.Message; }
            }
        }

        void CheckForUpdate()
        {
            // Check(false) only compares versions and never throws. An error, or a remote version
            // that is equal or older, leaves the button hidden.
            Updater.Result r = Updater.Check(false);
            if (!r.Available) return;
            // BeginInvoke throws when the window's handle is gone, for example when the form
            // closed during the check; the catch drops the result in that case.
            try
            {
                BeginInvoke((Action)delegate
                {
                    offeredVersion = r.RemoteVersion;
                    updateButton.Text = "Update to v" + r.RemoteVersion;
                    updateButton.Visible = true;
                });
            }
            catch {}
        }

        void ApplyUpdate()
        {
            // Checks again with download on, so the build fetched is whatever the server offers
            // now. If the server no longer reports anything newer, Downloaded is false and the
            // message names the earlier offer, e.g. "v9.9.9 is no longer offered". Only a
            // successful ApplyAndRestart closes the window, and only after the new exe has been
            // started.
            Updater.Result r = Updater.Check(true);
            string error = r.Error;
            if (error.Length == 0 && !r.Downloaded) error = "v" + offeredVersion + " is no longer offered";
            if (error.Length == 0 && Updater.ApplyAndRestart(r.RemoteVersion, out error)) { Close(); return; }
            status.Text = "Update failed: " + error;
        }
    }
}
