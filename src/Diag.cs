using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Text;
using Microsoft.Win32;

namespace CodMaxFps
{
    internal static class Diag
    {
        /// <summary>
        /// Returns the first non-null value of prop across all rows the query yields, converted to
        /// a string. It returns null when no row has the property, when the query matches nothing,
        /// or when WMI throws.
        /// </summary>
        private static string WmiOne(string query, string prop)
        {
            try
            {
                using (var s = new ManagementObjectSearcher(query))
                {
                    foreach (ManagementObject m in s.Get())
                    {
                        // Rows whose property is null are skipped rather than ending the search,
                        // so a later row can still supply the value.
                        object v = m[prop];
                        if (v != null) return Convert.ToString(v);
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Holds one video controller row. String fields start empty rather than null, so callers
        /// can test Length without a null check.
        /// </summary>
        internal sealed class Gpu
        {
            public string Name = "";
            public string DriverVersion = "";
            public string DriverDate = "";
            /// <summary>
            /// Hz stays 0 when the driver reports no refresh rate; callers treat 0 as unknown.
            /// </summary>
            public int Hz;
        }

        /// <summary>
        /// Lists every video controller that has a non-empty name. Any WMI failure yields an empty
        /// or partial list, never an exception.
        /// </summary>
        internal static List<Gpu> Gpus()
        {
            var list = new List<Gpu>();
            try
            {
                using (var s = new ManagementObjectSearcher("SELECT * FROM Win32_VideoController"))
                {
                    foreach (ManagementObject m in s.Get())
                    {
                        var g = new Gpu();
                        g.Name = Convert.ToString(m["Name"]);
                        g.DriverVersion = Convert.ToString(m["DriverVersion"]);
                        try
                        {
                            object dd = m["DriverDate"];
                            // WMI returns the driver date as a CIM datetime string; it is reduced
                            // to yyyy-MM-dd. A malformed value is caught and leaves DriverDate
                            // empty.
                            if (dd != null)
                                g.DriverDate = ManagementDateTimeConverter.ToDateTime(Convert.ToString(dd)).ToString("yyyy-MM-dd");
                        }
                        catch { }
                        try { g.Hz = Convert.ToInt32(m["CurrentRefreshRate"]); }
                        catch { g.Hz = 0; }
                        // Unnamed controllers are dropped, so PickGpu and RunReport can rely on
                        // every Name being non-empty.
                        if (g.Name != null && g.Name.Length > 0) list.Add(g);
                    }
                }
            }
            catch { }
            return list;
        }

        // The card CoD will actually run on: a hybrid laptop often lists the
        // iGPU first. Prefer a discrete NVIDIA/AMD/Intel Arc entry.
        internal static Gpu PickGpu(List<Gpu> gpus)
        {
            // The order of this array sets the priority: a card matching NVIDIA wins over a Radeon
            // even if the Radeon is listed first. "ARC " keeps its trailing space so that only
            // names with a separate word "Arc" match.
            string[] prefer = { "NVIDIA", "GEFORCE", "RADEON", "ARC " };
            for (int p = 0; p < prefer.Length; p++)
                for (int i = 0; i < gpus.Count; i++)
                    if (gpus[i].Name.ToUpperInvariant().IndexOf(prefer[p]) >= 0)
                        return gpus[i];
            // If no preferred brand matches, the first entry that is not a basic display adapter
            // is chosen. Otherwise the first entry is returned, or null for an empty list.
            for (int i = 0; i < gpus.Count; i++)
                if (gpus[i].Name.IndexOf("Basic Display", StringComparison.OrdinalIgnoreCase) < 0)
                    return gpus[i];
            return gpus.Count > 0 ? gpus[0] : null;
        }

        /// <summary>
        /// Matches by case-insensitive substring, so any model name that contains one of these
        /// markers anywhere counts as virtual.
        /// </summary>
        private static bool IsVirtualDisk(string model)
        {
            string[] virt = { "CoveFs", "Virtual", "VBOX", "VMware", "QEMU", "Msft " };
            for (int i = 0; i < virt.Length; i++)
                if (model.IndexOf(virt[i], StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            return false;
        }

        /// <summary>
        /// Lists up to six distinct physical disks and adds an HDD warning if any disk reports
        /// mechanical media. Returns an empty string when the storage namespace cannot be reached.
        /// </summary>
        private static string StorageLine()
        {
            var sb = new StringBuilder();
            bool anyHdd = false;
            // Sandbox/cloud VMs report fake disks on MSFT_PhysicalDisk - skip those.
            var seen = new List<string>();
            try
            {
                // MSFT_PhysicalDisk lives in the Storage namespace, not the default root\cimv2, so
                // an explicit scope is needed.
                var scope = new ManagementScope("\\\\.\\root\\Microsoft\\Windows\\Storage");
                scope.Connect();
                using (var s = new ManagementObjectSearcher(scope,
                    new ObjectQuery("SELECT * FROM MSFT_PhysicalDisk")))
                {
                    int n = 0;
                    foreach (ManagementObject m in s.Get())
                    {
                        string model = Convert.ToString(m["FriendlyName"]);
                        if (model == null) continue;
                        model = model.Trim();
                        if (model.Length == 0 || IsVirtualDisk(model)) continue;
                        // Duplicates are judged by friendly name only, so two identical drive
                        // models appear once, and the second one's media type is never examined.
                        bool dup = false;
                        for (int i = 0; i < seen.Count; i++)
                            if (string.Equals(seen[i], model, StringComparison.OrdinalIgnoreCase)) { dup = true; break; }
                        if (dup) continue;
                        seen.Add(model);
                        int media = -1; try { media = Convert.ToInt32(m["MediaType"]); } catch { }
                        long size = 0; try { size = Convert.ToInt64(m["Size"]); } catch { }
                        // MediaType 4 means SSD and 3 means HDD; 0 and any other value are shown
                        // as "type n/a".
                        string kind = media == 4 ? "SSD" : (media == 3 ? "HDD" : "type n/a");
                        if (media == 3) anyHdd = true;
                        // The six-line cap limits only the output. Disks past the sixth are still
                        // checked for HDD media, because the anyHdd assignment comes first.
                        if (n < 6)
                        {
                            // Integer division by 2^30 truncates to whole GiB: a
                            // 500,107,862,016-byte drive prints as 465 GB.
                            sb.AppendLine("  Disk .......... " + model + "  [" + kind + ", " + (size / (1L << 30)) + " GB]");
                            n++;
                        }
                    }
                }
            }
            catch { }
            // Appended after the catch, so the warning still appears if an exception hit after an
            // HDD was found.
            if (anyHdd) sb.Append("  [WARN] A mechanical HDD is present - make sure CoD is installed on an SSD (texture streaming stutters badly on HDDs).\r\n");
            return sb.ToString();
        }

        public static string RunReport()
        {
            var sb = new StringBuilder();
            var todo = new List<string>();
            sb.AppendLine("CALL OF DUTY - PC PERFORMANCE REPORT");
            sb.AppendLine("Generated " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + " by CodMaxFps.exe v" + Updater.LocalVersion());
            sb.AppendLine(new string('=', 72));
            sb.AppendLine();

            sb.AppendLine("HARDWARE");
            string cpu = WmiOne("SELECT * FROM Win32_Processor", "Name");
            if (cpu != null) sb.AppendLine("  CPU ........... " + cpu.Trim());
            long ramBytes = 0;
            string ramSpeed = null;
            try
            {
                using (var s = new ManagementObjectSearcher("SELECT * FROM Win32_PhysicalMemory"))
                {
                    foreach (ManagementObject m in s.Get())
                    {
                        object cap = m["Capacity"];
                        // Capacity is summed across all memory modules to give total RAM.
                        if (cap != null) ramBytes += Convert.ToInt64(cap);
                        object spd = m["ConfiguredClockSpeed"];
                        if (spd == null) spd = m["Speed"];
                        // Only the first module that reports a speed is used; ConfiguredClockSpeed
                        // is preferred, and Speed is the fallback.
                        if (spd != null && ramSpeed == null) ramSpeed = Convert.ToString(spd);
                    }
                }
            }
            catch { }
            // Shifting by 30 truncates to whole GiB: two 8,589,934,592-byte modules give
            // 17,179,869,184 bytes, which prints as 16 GB.
            sb.AppendLine("  RAM ........... " + (ramBytes > 0 ? (ramBytes >> 30).ToString() : "?") + " GB" +
                (ramSpeed != null ? " @ " + ramSpeed + " MT/s" : ""));
            try
            {
                // A speed string that is not an integer makes Parse throw. The catch then skips
                // the RAM advice, so a bad value adds no fix. For example, 2666 is below 2933 and
                // adds the XMP fix.
                int spd = ramSpeed != null ? int.Parse(ramSpeed) : 0;
                if (spd > 0 && spd < 2933)
                    todo.Add("RAM is reporting " + spd + " MT/s - enable XMP/EXPO in the BIOS if your kit is rated higher. Warzone is very sensitive to RAM speed.");
            }
            catch { }

            var gpus = Gpus();
            var gpu = PickGpu(gpus);
            sb.AppendLine("  GPU ........... " + (gpu != null ? gpu.Name : "?"));
            if (gpu != null)
            {
                sb.AppendLine("  Driver ........ " + gpu.DriverVersion + (gpu.DriverDate.Length > 0 ? "  (" + gpu.DriverDate + ")" : ""));
                if (gpu.Hz > 0) sb.AppendLine("  Display ....... " + gpu.Hz + " Hz reported by the driver");
                // A 60 Hz reading prints the Display line and also adds the refresh-rate fix; 144
                // Hz only prints the line.
                if (gpu.Hz > 0 && gpu.Hz < 120)
                    todo.Add("The driver reports " + gpu.Hz + " Hz. Confirm your monitor is set to its maximum refresh rate in Settings > Display > Advanced display - this is the most common 'why does it not feel smooth' cause.");

                if (gpu.Name.IndexOf("NVIDIA", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    todo.Add("In NVIDIA Control Panel: Power management = Prefer maximum performance, Texture filtering quality = High performance, V-Sync = Off, and set the NVIDIA App DLSS override to the latest transformer model.");
                }
                // DriverDate is empty when WMI had no parsable date, which skips the age check
                // entirely.
                if (gpu.DriverDate.Length > 0)
                {
                    DateTime dd;
                    // TryParse reads the yyyy-MM-dd string written by Gpus. A driver dated more
                    // than 180 days before now adds the update fix.
                    if (DateTime.TryParse(gpu.DriverDate, out dd) && (DateTime.Now - dd).TotalDays > 180)
                        todo.Add("Your GPU driver is from " + gpu.DriverDate + ". A clean-install update is worth trying, especially before a new CoD season.");
                }
            }
            if (gpus.Count > 1)
            {
                // Lists every other adapter by name. Any entry whose name equals the chosen card's
                // is left out, so a second identical card is not listed.
                var others = new StringBuilder();
                for (int i = 0; i < gpus.Count; i++)
                    if (gpu == null || !string.Equals(gpus[i].Name, gpu.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        if (others.Length > 0) others.Append(", ");
                        others.Append(gpus[i].Name);
                    }
                if (others.Length > 0) sb.AppendLine("  Also present .. " + others.ToString());
            }

            sb.Append(StorageLine());
            sb.AppendLine();
            sb.Append(HardwareProfile.Current.ProfileBlock());
            sb.AppendLine();
            sb.AppendLine("WINDOWS GAMING STATE");
            int hags = Regs.GetDword(true, @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers", "HwSchMode", 0);
            // Windows treats an absent Game Mode value as on.
            int gameMode = Regs.GetDword(false, @"Software\Microsoft\GameBar", "AutoGameModeEnabled", 1);
            int gameDvr = Regs.GetDword(false, @"System\GameConfigStore", "GameDVR_Enabled", 1);
            int dvrCapture = Regs.GetDword(false, @"Software\Microsoft\Windows\CurrentVersion\GameDVR", "AppCaptureEnabled", 1);
            int netThr = Regs.GetDword(true, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile", "NetworkThrottlingIndex", 10);
            int sysResp = Regs.GetDword(true, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile", "SystemResponsiveness", 20);
            string plan = ActivePlanName(true);
            // Each Check call writes one OK/WARN line and, on WARN, queues its fix. HAGS passes
            // only when HwSchMode is exactly 2.
            Check(sb, todo, hags == 2, "Hardware-accelerated GPU scheduling (HAGS)", "Turn HAGS on (System tab). Needs a restart.");
            Check(sb, todo, gameMode == 1, "Windows Game Mode", "Turn Game Mode on (System tab).");
            // Both DVR values must be 0 to pass.
            Check(sb, todo, gameDvr == 0 && dvrCapture == 0, "Game DVR / background recording off", "Disable Game DVR (System tab) - it silently costs frames.");
            // A null plan name, from a failed powercfg call, counts as a failed check. High
            // performance and Ultimate Performance pass by GUID, which no language changes, or by name.
            Check(sb, todo, plan != null && Array.Exists(new[] { "8c5e7fda-e8bf-4a96-9a85-a6e23a8c635c", "e9a42b02-d5df-448d-aa00-03f14749eb61", "High performance", "Ultimate Performance" },
                    s => plan.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0),
                "Power plan: High performance", "Switch the power plan to High performance (System tab).");
            // unchecked((int)0xFFFFFFFF) is -1, so this passes only when the DWORD holds all bits
            // set.
            Check(sb, todo, netThr == unchecked((int)0xFFFFFFFF), "Network throttling disabled (multimedia scheduler)", "Apply 'Disable network throttling' on the Network tab.");
            Check(sb, todo, sysResp <= 10, "Multimedia system responsiveness reserved CPU", "Apply the multimedia tweak on the Network tab.");

            sb.AppendLine();
            sb.AppendLine("CALL OF DUTY INSTALL");
            var installs = CoDScanner.Find();
            if (installs.Count == 0)
            {
                sb.AppendLine("  [WARN] No CoD executable found - use Browse on the System tab.");
                todo.Add("Point the System tab at your CoD exe so fullscreen optimizations can be applied.");
            }
            // Each found executable is looked up by its full path as a value name under
            // AppCompatFlags\Layers. Only a flag string containing DISABLEDXMAXIMIZEDWINDOWEDMODE
            // counts as done.
            for (int i = 0; i < installs.Count; i++)
            {
                string exe = installs[i];
                string flags = Regs.GetString(false, @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers", exe, null);
                bool off = flags != null && flags.IndexOf("DISABLEDXMAXIMIZEDWINDOWEDMODE", StringComparison.OrdinalIgnoreCase) >= 0;
                sb.AppendLine("  [" + (off ? "OK" : "WARN") + "] " + exe);
                if (!off)
                {
                    sb.AppendLine("         fullscreen optimizations still enabled");
                    todo.Add("Apply fullscreen-optimization disable for " + Path.GetFileName(exe) + " (System tab).");
                }
            }

            sb.AppendLine();
            // The disk probe targets the first install's folder. With no install, or an empty
            // directory name, it falls back to the Windows folder, and the label passed to Report
            // says so.
            string gameFolder = installs.Count > 0 ? Path.GetDirectoryName(installs[0]) : Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            if (string.IsNullOrEmpty(gameFolder)) gameFolder = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            var disk = DiskProbe.ProbeFolder(gameFolder);
            sb.Append(DiskProbe.Report(installs.Count > 0 ? gameFolder : "(system drive - game not found)", disk, todo));

            sb.AppendLine();
            sb.AppendLine("NETWORK / PING");
            var ai = NetTools.PrimaryAdapter();
            // An empty adapter name is treated as no usable connection, and the Wi-Fi and gateway
            // checks are skipped.
            if (ai.Name == null || ai.Name.Length == 0)
            {
                sb.AppendLine("  [WARN] No connected adapter with a gateway found.");
            }
            else
            {
                sb.AppendLine("  Adapter ....... " + ai.Name + "  (" + ai.Type + ", " + ai.Speed + ")");
                if (ai.Wifi)
                {
                    sb.AppendLine("  [WARN] You are on Wi-Fi.");
                    todo.Add("Play CoD on Ethernet. Wi-Fi adds 5-30ms and a lot of jitter compared to a cable; this is the biggest ping win available.");
                }
                else sb.AppendLine("  [OK] Wired connection.");
                if (ai.Gateway != null && ai.Gateway.Length > 0)
                {
                    var g = NetTools.Measure(ai.Gateway, 6);
                    sb.AppendLine("  " + g.Summary() + "   <- router hop");
                    // Zero replies is reported as harmless router behaviour. Otherwise an average
                    // or jitter above 5 ms on the first hop is blamed on local hardware.
                    if (g.Received == 0)
                        todo.Add("Your router does not reply to ping (normal on some routers) - not necessarily a problem.");
                    else if (g.Avg > 5 || g.Jitter > 5)
                        todo.Add("Your router hop shows " + g.Avg + "ms / " + g.Jitter.ToString("0.0") +
                            "ms jitter. That is local hardware: try a different LAN port, a different cable, and disable Wi-Fi/Ethernet power saving in Device Manager.");
                }
            }
            // The internet probe runs even when no adapter was found, and it sends 8 probes
            // against the gateway's 6. Its thresholds are looser: jitter above 8 ms and average
            // above 60 ms.
            var wan = NetTools.Measure(PingHost(), 8);
            sb.AppendLine("  " + wan.Summary());
            if (wan.Received > 0)
            {
                if (wan.Jitter > 8) todo.Add("Internet jitter is " + wan.Jitter.ToString("0.0") + "ms. Close downloads/streams; if it persists it is your ISP or line, not the game.");
                if (wan.Avg > 60) todo.Add("Baseline latency to the internet is " + wan.Avg + "ms. Check you are not on a VPN/proxy and that your in-game matchmaking region is the nearest one.");
            }
            else sb.AppendLine("  [WARN] Could not ping " + PingHost() + " - ICMP may be blocked; the game may still be fine.");
            var hogs = NetTools.RunningHogs();
            if (hogs.Count > 0)
            {
                sb.AppendLine("  [WARN] Bandwidth-capable apps running: " + string.Join(", ", hogs.ToArray()));
                todo.Add("Close or pause background apps while playing: " + string.Join(", ", hogs.ToArray()) + ". Game/launcher updates and cloud sync are the usual cause of ping spikes mid-match.");
            }
            else sb.AppendLine("  [OK] No obvious background bandwidth users running.");
            // Reported only as information; the Nagle state never adds a fix.
            bool nagle = NetTools.NagleDisabled();
            sb.AppendLine("  Nagle disabled on active adapter: " + (nagle ? "yes" : "no") + "  (small effect - CoD is mostly UDP)");

            sb.AppendLine();
            sb.AppendLine(new string('-', 72));
            sb.AppendLine("WHAT TO DO, HIGHEST IMPACT FIRST");
            sb.AppendLine();
            if (todo.Count == 0)
            {
                sb.AppendLine("  Nothing obvious is wrong. If FPS or ping still feels off, the bottleneck is");
                sb.AppendLine("  in-game settings or server-side - see the in-game checklist.");
            }
            else
            {
                // Numbering starts at 1 and follows append order, so the ranking is the order in
                // which the sections above ran.
                for (int i = 0; i < todo.Count; i++)
                    sb.AppendLine("  " + (i + 1) + ". " + todo[i]);
            }
            sb.AppendLine();
            sb.AppendLine("PING MYTHS (do not waste time on these)");
            sb.AppendLine("  - Changing DNS does not lower in-game ping; it only speeds up name lookups.");
            sb.AppendLine("  - Port forwarding does not help modern CoD matchmaking.");
            sb.AppendLine("  - 'Limit reservable bandwidth' is a myth: 0% and 20% behave identically.");
            sb.AppendLine("  - TCP tweaks barely matter because CoD gameplay traffic is UDP.");
            sb.AppendLine();
            sb.AppendLine("WHAT ACTUALLY LOWERS PING: wired > Wi-Fi, no background downloads, nearest");
            sb.AppendLine("in-game region, router QoS for your PC, and a clean line (no VPN, no repeaters).");
            return sb.ToString();
        }

        private static void Check(StringBuilder sb, List<string> todo, bool pass, string label, string fix)
        {
            sb.AppendLine("  [" + (pass ? "OK" : "WARN") + "] " + label);
            if (!pass) todo.Add(fix);
        }

        /// <summary>The WAN host to ping: App.config's PingHost, or 1.1.1.1 when the key is absent.</summary>
        internal static string PingHost()
        {
            return System.Configuration.ConfigurationManager.AppSettings["PingHost"] ?? "1.1.1.1";
        }

        internal static string ActivePlanName(bool withGuid = false)
        {
            try
            {
                // powercfg prints the active scheme's GUID followed by its name in parentheses.
                // Output is redirected and no window is created, so the probe runs silently.
                var psi = new ProcessStartInfo("powercfg", "/getactivescheme");
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                psi.CreateNoWindow = true;
                using (var p = Process.Start(psi))
                {
                    // Standard output is read to the end before WaitForExit, so a full output pipe
                    // cannot block the child process.
                    string o = p.StandardOutput.ReadToEnd();
                    p.WaitForExit(4000);
                    // Takes the text between the first "(" and the last ")": "Power Scheme GUID:
                    // ... (High performance)" yields "High performance". Without parentheses, or
                    // withGuid, the whole trimmed output is returned instead.
                    int a = o.IndexOf('('), b = o.LastIndexOf(')');
                    if (!withGuid && a >= 0 && b > a) return o.Substring(a + 1, b - a - 1).Trim();
                    return o.Trim();
                }
            }
            catch { return null; }
        }
    }
}
