/*
 * Reads hardware facts from WMI and the registry into one HardwareProfile, then turns them into
 * text advice. Detect fills the fields in a fixed order: the GPU name must be set before the
 * resolution lookup and the tier classification, because both of those key off it. Every section
 * has its own try, so a failed query leaves that field at 0 or "" and detection carries on. The
 * advice methods only read those fields: ResClass, Tier, Vendor and VramGb feed Upscaler,
 * ExpectedFps, TextureSetting and CpuBoundRisk. Those results are combined by Advice and
 * ProfileBlock, and then by one of the two checklist builders that BuildChecklist chooses by
 * GameKey.
 */
using System;
using System.Collections.Generic;
using System.Management;
using Microsoft.Win32;

namespace CodMaxFps {
    // Detects the CPU / GPU / RAM / display and builds a recommendation set *for this
    // specific PC*.
    //
    // The bottleneck moves between the GPU and the CPU with the hardware and the
    // resolution, so one generic list cannot serve every PC and the advice is tailored.
    //
    // Every value here is either read from the OS or a labelled estimate. Specific FPS
    // numbers are ballpark ranges, not promises - the only exact ones are the cap.
    internal sealed class HardwareProfile {
        /// <summary>
        /// Physical cores from the first processor WMI returns; stays 0 when the query fails, and a
        /// 0 switches off every core-count rule in CpuBoundRisk and Advice.
        /// </summary>
        public int Cores;
        public int Threads;
        /// <summary>
        /// Whole gigabytes, rounded from the largest adapter memory figure in the registry; 0 means
        /// unknown, and TextureSetting and Advice treat it that way.
        /// </summary>
        public int VramGb;
        /// <summary>
        /// Current resolution of the WMI video controller whose cleaned name equals GpuName; both
        /// stay 0 when no controller matches, which makes ResLabel "unknown" and ResClass "under
        /// 1080p".
        /// </summary>
        public int ScreenW;
        public int ScreenH;
        /// <summary>
        /// Refresh rate of the adapter chosen in Detect; any value below 60, including 0, makes
        /// FrameCapText fall back to its generic wording.
        /// </summary>
        public int Hz;
        /// <summary>
        /// Total installed memory in whole gigabytes, truncated, so sticks summing to 15.9 GB
        /// report 15.
        /// </summary>
        public long RamGb;
        /// <summary>
        /// Speed of the first memory stick that reports one, in the MT/s units Advice prints.
        /// </summary>
        public int RamSpeed;
        public bool Laptop;

        // Human-readable strings filled in by Detect().
        public string CpuName = "";
        public string GpuName = "";
        public string Vendor = ""; // NVIDIA / AMD / Intel / other
        public string Tier = "unknown"; // ultra / high / mid / entry / integrated / unknown

        // The game the tool found. Named so the checklist can use the right setting names:
        // the same FPS problem is caused by differently named settings in different games
        // (MW4's Particle Resolution vs the others' Particle Quality).
        public string Game = "";       // display name, e.g. "Call of Duty: Modern Warfare 4"
        /// <summary>
        /// Only the value "mw4" changes output: it picks the MW4 checklist and the particle setting
        /// name used in Advice.
        /// </summary>
        public string GameKey = "";    // mw4 / bo7 / bo6 / bocw / wz / hq / cod
        public string GameExe = "";    // the executable the settings were taken from

        /// <summary>
        /// Guards the one-time detection, because WMI queries are slow and two threads reading
        /// Current together should not both run them.
        /// </summary>
        private static readonly object _lock = new object();
        private static HardwareProfile _current;
        /// <summary>
        /// Lazily detected, process-wide profile: the first read runs Detect and every later read
        /// returns that same instance, so a field changed on it is seen by all callers. Detect
        /// itself builds a fresh instance on each call.
        /// </summary>
        public static HardwareProfile Current {
            get {
                if (_current != null) return _current;
                lock (_lock) {
                    if (_current == null) _current = Detect();
                }
                return _current;
            }
        }

        /// <summary>
        /// Builds a profile step by step; any query that throws just leaves its fields at their
        /// defaults, so the result can be partly filled but is never null.
        /// </summary>
        public static HardwareProfile Detect() {
            var p = new HardwareProfile();

            // CPU
            try {
                using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT * FROM Win32_Processor")) {
                    // Only the first processor object is read, and the loop breaks after it.
                    foreach (ManagementObject o in s.Get()) {
                        p.CpuName = Clean(Convert.ToString(o["Name"]));
                        // Each conversion has its own try, so a bad core count still lets the
                        // thread count be read.
                        try { p.Cores = Convert.ToInt32(o["NumberOfCores"]); } catch { }
                        try { p.Threads = Convert.ToInt32(o["NumberOfLogicalProcessors"]); } catch { }
                        break;
                    }
                }
            } catch { }

            // RAM - sum the sticks, and read their configured speed
            try {
                long total = 0;
                using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT * FROM Win32_PhysicalMemory")) {
                    foreach (ManagementObject o in s.Get()) {
                        object cap = o["Capacity"];
                        if (cap != null) total += Convert.ToInt64(cap);
                        // The speed is taken from the first stick that reports one, with the
                        // configured clock preferred over the rated Speed property; capacity is
                        // still summed over every stick.
                        if (p.RamSpeed == 0) {
                            object sp = o["ConfiguredClockSpeed"];
                            if (sp == null) sp = o["Speed"];
                            if (sp != null) { try { p.RamSpeed = Convert.ToInt32(sp); } catch { } }
                        }
                    }
                }
                // Integer division by 2^30 truncates, e.g. 17,179,869,184 bytes gives 16.
                p.RamGb = total / (1024L * 1024L * 1024L);
            } catch { }

            // GPU - name and refresh rate from the enumerated adapters
            try {
                Diag.Gpu g = Diag.PickGpu(Diag.Gpus());
                // GpuName is cleaned here so it can be compared with the equally cleaned WMI
                // controller names below.
                if (g != null) { p.GpuName = Clean(g.Name); p.Hz = g.Hz; }
            } catch { }

            try {
                using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT * FROM Win32_VideoController")) {
                    foreach (ManagementObject o in s.Get()) {
                        string n = Convert.ToString(o["Name"]);
                        // Matches by cleaned name because the resolution has to come from the same
                        // card that supplied the name and refresh rate; if the GPU step failed,
                        // GpuName is "" and normally nothing matches, so the resolution stays 0.
                        if (n == null || !string.Equals(Clean(n), p.GpuName, StringComparison.OrdinalIgnoreCase)) continue;
                        try { p.ScreenW = Convert.ToInt32(o["CurrentHorizontalResolution"]); } catch { }
                        try { p.ScreenH = Convert.ToInt32(o["CurrentVerticalResolution"]); } catch { }
                        break;
                    }
                }
            } catch { }

            // VRAM - real 64-bit figure from the display class registry key
            p.VramGb = (int)Math.Round(VramBytes() / (1024.0 * 1024.0 * 1024.0));

            string vendor;
            // Runs after the GPU name is set; with an empty name the vendor becomes "other" and
            // the tier becomes "unknown".
            p.Tier = Classify(p.GpuName, out vendor);
            p.Vendor = vendor;

            // Laptop detection via chassis type
            try {
                int ch = 0;
                using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT * FROM Win32_SystemEnclosure")) {
                    foreach (ManagementObject o in s.Get()) {
                        // The chassis property can come back as int[] or as an array of another
                        // element type; both paths take the first entry, and an empty array leaves
                        // ch at 0, which is not a laptop.
                        object v = o["ChassisTypes"];
                        int[] arr = v as int[];
                        if (arr == null) {
                            Array a = v as Array;
                            if (a != null && a.Length > 0) { try { ch = Convert.ToInt32(a.GetValue(0)); } catch { } }
                        }
                        else if (arr.Length > 0) ch = arr[0];
                        break;
                    }
                }
                p.Laptop = ch == 8 || ch == 9 || ch == 10 || ch == 14; // portable/laptop/notebook/sub-notebook
            } catch { }

            // The COD install the tool would point its changes at.
            try {
                // The first path returned is the one described; the title is derived from the path
                // and the key from the title, so the key can only be as specific as the title.
                List<string> found = CoDScanner.Find();
                if (found.Count > 0) {
                    p.GameExe = found[0];
                    p.Game = TitleFromExe(found[0]);
                    p.GameKey = KeyFromTitle(p.Game);
                }
            } catch { }

            return p;
        }

        // The game behind an executable, from its file name or its install path.
        internal static string TitleFromExe(string path) {
            // Tests run in order and the first match wins, so a path that contains both "black ops
            // 7" and "warzone" gets the Black Ops 7 title. Exe names and folder text are both
            // accepted because either one may identify the game.
            string exe = System.IO.Path.GetFileName(path).ToLowerInvariant();
            string low = path.ToLowerInvariant();
            if (exe == "blackops7.exe" || low.Contains("black ops 7")) return "Call of Duty: Black Ops 7";
            if (exe == "blackops6.exe" || low.Contains("black ops 6")) return "Call of Duty: Black Ops 6";
            if (exe == "blackopscoldwar.exe" || low.Contains("cold war")) return "Call of Duty: Black Ops Cold War";
            if (exe == "blackops4.exe") return "Call of Duty: Black Ops 4";
            if (exe == "blackops3.exe") return "Call of Duty: Black Ops III";
            // Checked before the generic "modernwarfare.exe" and "warzone" tests, so an MW4
            // install inside a folder named for another game still resolves to MW4.
            if (exe == "modernwarfare4.exe" || exe == "mw4.exe" ||
                low.Contains("modern warfare 4") || low.Contains("modernwarfare4") ||
                low.Contains("modern warfare iv") || low.Contains("\\mw4\\"))
                return "Call of Duty: Modern Warfare 4";
            if (exe == "modernwarfare.exe" || exe == "iw8.exe") return "Call of Duty: Modern Warfare (2019) / Warzone";
            if (exe == "warzone.exe" || low.Contains("warzone")) return "Call of Duty: Warzone";
            if (exe == "cod.exe" || exe == "codhq.exe" || exe == "modernwarfare2.exe" || exe == "modernwarfare2sp.exe")
                return "Call of Duty HQ (MW2 / MW3 / Warzone / BO6-era)";
            return "Call of Duty";
        }

        private static string KeyFromTitle(string title) {
            // Substring tests in order, first match wins; e.g. the title "Call of Duty: Modern
            // Warfare (2019) / Warzone" contains "Warzone" and becomes "wz". HQ is tested before
            // Warzone because the HQ title names Warzone too.
            if (title.IndexOf("Modern Warfare 4", StringComparison.OrdinalIgnoreCase) >= 0) return "mw4";
            if (title.IndexOf("Black Ops 7", StringComparison.OrdinalIgnoreCase) >= 0) return "bo7";
            if (title.IndexOf("Black Ops 6", StringComparison.OrdinalIgnoreCase) >= 0) return "bo6";
            if (title.IndexOf("Cold War", StringComparison.OrdinalIgnoreCase) >= 0) return "bocw";
            if (title.IndexOf("HQ", StringComparison.OrdinalIgnoreCase) >= 0) return "hq";
            if (title.IndexOf("Warzone", StringComparison.OrdinalIgnoreCase) >= 0) return "wz";
            return "cod";
        }

        /// <summary>
        /// Builds a display string such as "Windows 11 (build 22631)"; any registry failure returns
        /// plain "Windows".
        /// </summary>
        public static string WindowsName() {
            try {
                string product = "", build = "";
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion")) {
                    if (k != null) {
                        product = Convert.ToString(k.GetValue("ProductName"));
                        // Convert.ToString turns a missing value into "", so the length checks
                        // below cover absent values too.
                        build = Convert.ToString(k.GetValue("CurrentBuild"));
                    }
                }
                // ProductName lies: Windows 11 reports "Windows 10 Pro" in that string.
                int b;
                // Build 22000 or higher overrides the product name, e.g. ProductName "Windows 10
                // Pro" with build "22631" becomes "Windows 11".
                if (int.TryParse(build, out b) && b >= 22000) product = "Windows 11";
                return (product.Length > 0 ? product : "Windows") + (build.Length > 0 ? " (build " + build + ")" : "");
            } catch { return "Windows"; }
        }

        /// <summary>
        /// Strips trademark markers and squeezes repeated spaces so names read cleanly and compare
        /// equal across WMI sources; e.g. "Foo(R) Bar(TM)  X" becomes "Foo Bar X".
        /// </summary>
        static string Clean(string s) {
            if (s == null) return "";
            s = s.Replace("(R)", "").Replace("(TM)", "").Replace("(r)", "").Replace("(tm)", "");
            while (s.IndexOf("  ") >= 0) s = s.Replace("  ", " ");
            return s.Trim();
        }

        // Display-class registry key per GPU; MemorySize holds a proper 64-bit figure
        static long VramBytes() {
            try {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Class\\{4d36e968-e325-11ce-bfc1-08002be10318}")) {
                    if (k == null) return 0;
                    long best = 0;
                    foreach (string name in k.GetSubKeyNames()) {
                        int n;
                        // Only numbered subkeys are adapter entries; other subkeys under the class
                        // key are skipped.
                        if (!int.TryParse(name, out n)) continue;
                        using (RegistryKey sub = k.OpenSubKey(name)) {
                            if (sub == null) continue;
                            object v = sub.GetValue("HardwareInformation.qwMemorySize");
                            if (v == null) continue;
                            // A value that does not convert to a 64-bit number is ignored rather
                            // than ending the scan.
                            try { long b = Convert.ToInt64(v); if (b > best) best = b; } catch { }
                        }
                    }
                    return best;
                }
            } catch { return 0; }
        }

        // Rough performance tier from the card's model name. Tiers (not chip numbers)
        // are what the game-settings advice keys off, and they are stable across the
        // many board partners' slightly different product strings.
        static string Classify(string name, out string vendor) {
            // Everything is upper-cased once, so every IndexOf below compares against upper-case
            // literals.
            string n = (name ?? "").ToUpperInvariant();
            if (n.IndexOf("NVIDIA") >= 0 || n.IndexOf("GEFORCE") >= 0 || n.IndexOf("RTX") >= 0 || n.IndexOf("GTX") >= 0)
                vendor = "NVIDIA";
            else if (n.IndexOf("RADEON") >= 0 || n.IndexOf("AMD") >= 0)
                vendor = "AMD";
            else if (n.IndexOf("ARC") >= 0)
                vendor = "Intel";
            else if (n.IndexOf("INTEL") >= 0)
                vendor = "Intel";
            else
                vendor = "other";

            // Integrated first
            if (n.IndexOf("HD GRAPHICS") >= 0 || n.IndexOf("UHD GRAPHICS") >= 0 || n.IndexOf("IRIS") >= 0
                || n.IndexOf("VEGA") >= 0 || n.IndexOf("GRAPHICS 6") >= 0
                || n.IndexOf("MICROSOFT BASIC") >= 0) return "integrated";

            // Lists are checked from the fastest tier down and the first hit wins, e.g. a name
            // containing "4070 TI" matches the high list before the mid list is looked at.
            string[] ultra = { "5090", "5080", "4090", "4080", "7980", "7900 XTX", "7900 XT" };
            string[] high = { "5070 TI", "5070", "4070 TI", "4070", "3090", "3080", "7800 XT", "7700 XT", "6900 XT", "6800 XT" };
            string[] mid = { "5060", "4060", "3070", "3060", "2080", "2070", "6750", "6700", "6600", "7600", "A770", "A750" };
            string[] entry = { "5050", "4050", "3050", "2060", "1660", "1650", "1050", "6500", "6400", "A380", "A580" };
            if (ContainsAny(n, ultra)) return "ultra";
            if (ContainsAny(n, high)) return "high";
            if (ContainsAny(n, mid)) return "mid";
            if (ContainsAny(n, entry)) return "entry";
            // An unrecognised model from one of the two discrete-card vendors is assumed to be
            // mid; any other unrecognised name stays "unknown".
            return vendor == "NVIDIA" || vendor == "AMD" ? "mid" : "unknown";
        }

        /// <summary>
        /// Case-insensitive substring search; true as soon as any needle occurs anywhere in hay.
        /// </summary>
        static bool ContainsAny(string hay, string[] needles) {
            for (int i = 0; i < needles.Length; i++)
                if (hay.IndexOf(needles[i], StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        // ---------------------------------------------------------------- advice

        public string ResClass() {
            // Classified by height alone: 2160 gives 4K, 1440 and 1600 give 1440p, 1080 and 1200
            // give 1080p, and 0 (unknown) falls to "under 1080p".
            if (ScreenH >= 2000) return "4K";
            if (ScreenH >= 1300) return "1440p";
            if (ScreenH >= 1000) return "1080p";
            return "under 1080p";
        }

        public string ResLabel() {
            if (ScreenW <= 0 || ScreenH <= 0) return "unknown";
            // Wider than 16:9 by more than a 40-unit margin counts as ultrawide: 3440x1440 gives
            // 30960 against 23080, so yes; 1920x1080 gives 17280 against 17320, so no.
            bool ultra = ScreenW * 9 > ScreenH * 16 + 40;
            return ScreenW + "x" + ScreenH + " (" + ResClass() + ")" + (ultra ? " (ultrawide)" : "");
        }

        public bool IsNvidia() { return Vendor == "NVIDIA"; }

        public string Upscaler() {
            // This is a LABELLED heuristic, not a prescription: it states the default
            // upscaler per vendor and resolution.
            if (Tier == "integrated") return "FSR/RSR if offered, else Render Resolution 70-80";
            // An integrated tier wins over the vendor; otherwise 4K gets the Balanced preset and
            // every lower class gets the Quality preset.
            string rc = ResClass();
            if (Vendor == "NVIDIA") return rc == "4K" ? "DLSS Balanced" : "DLSS Quality";
            if (Vendor == "AMD") return rc == "4K" ? "FSR 3 Balanced" : "FSR 3 Quality";
            if (Vendor == "Intel") return "XeSS Quality";
            return "whichever upscaler the game offers (Quality)";
        }

        public string ExpectedFps() {
            // Ballpark only, by resolution class and GPU tier.
            string rc = ResClass();
            string band;
            if (rc == "4K") {
                if (Tier == "ultra") band = "130-190";
                else if (Tier == "high") band = "105-150";
                else if (Tier == "mid") band = "80-120";
                else if (Tier == "entry") band = "55-85";
                else if (Tier == "integrated") band = "25-45";
                else band = "unknown";
            }
            else if (rc == "1440p") {
                if (Tier == "ultra") band = "200-270";
                else if (Tier == "high") band = "165-220";
                else if (Tier == "mid") band = "130-180";
                else if (Tier == "entry") band = "95-140";
                else if (Tier == "integrated") band = "45-75";
                else band = "unknown";
            }
            else {
                if (Tier == "ultra") band = "220-290";
                else if (Tier == "high") band = "195-260";
                else if (Tier == "mid") band = "165-225";
                else if (Tier == "entry") band = "130-180";
                else if (Tier == "integrated") band = "70-110";
                else band = "unknown";
            }
            // The laptop note is appended to whatever band was chosen, including "unknown".
            return band + (Laptop ? " (laptop - expect ~15-20% less when it heats up)" : "");
        }

        public string FrameCapText() {
            // Caps three frames under the refresh rate, e.g. 144 Hz gives "141 (monitor 144 Hz
            // minus 3)"; below 60 Hz, or with an unknown rate, it gives generic text instead of a
            // number.
            return Hz >= 60 ? ((Hz - 3).ToString() + " (monitor " + Hz + " Hz minus 3)") : "monitor refresh minus 3 (set the monitor to its real max first)";
        }

        public string TextureSetting() {
            // Texture resolution is the one setting that trades GPU compute for PURE
            // VRAM: it barely moves frame rate once it fits, and stutters when it does not.
            if (Tier == "integrated") return "Low";
            // Thresholds run from the largest down, so 10 GB lands on the 8 GB rule; 0 means the
            // VRAM is unknown and gets the hedged High.
            if (VramGb >= 12) return "High";
            if (VramGb >= 8) return "High (drop to Normal if you see stutter)";
            if (VramGb >= 6) return "Normal";
            if (VramGb >= 4) return "Normal / Low";
            if (VramGb > 0) return "Low";
            return "High (unknown VRAM - drop to Normal on stutter)";
        }

        public bool CpuBoundRisk() {
            // The point of this whole class: on a fast GPU at 1080p the CPU is the wall,
            // and turning the upscaler off or cutting more shadows changes nothing.
            if (Tier == "integrated" || Tier == "unknown") return false;
            // High and ultra cards count as CPU-limited below 4K whatever the core count; mid and
            // entry cards count only when a core count was read and is 6 or fewer.
            if (Tier == "ultra" || Tier == "high") return ResClass() != "4K";
            return Cores > 0 && Cores <= 6;
        }

        /// <summary>
        /// True for any detected discrete tier, i.e. whenever the tier is neither integrated nor
        /// unknown.
        /// </summary>
        public bool HagsUseful() {
            return Tier != "integrated" && Tier != "unknown";
        }

        public List<string> Advice() {
            var a = new List<string>();
            string rc = ResClass();

            // At most one of these GPU-versus-resolution notes is added; high and ultra cards, and
            // entry or mid cards below 4K, get none here.
            if (Tier == "integrated") {
                a.Add("This PC has integrated graphics only. Expect well under 60 FPS in Warzone even on minimum settings; 720p + FSR/DLSS + Render Resolution 70-80 is the only realistic path.");
            }
            else if (Tier == "entry" && rc == "4K") {
                a.Add("Entry-level GPU at 4K: use Performance upscaling or drop to 1440p. Quality upscaling will not hold a playable frame rate at 4K on this card.");
            }
            else if (Tier == "mid" && rc == "4K") {
                a.Add("Mid-range GPU at 4K: DLSS/FSR Balanced or Performance is mandatory, and keep shadows/SSR off to protect frame-time consistency.");
            }

            // The checks below are independent, so one PC can collect several notes; e.g. 6 cores,
            // 16 GB at 2666 MT/s and 8 GB of VRAM adds four.
            if (Cores > 0 && Cores <= 6) {
                a.Add("Only " + Cores + " CPU cores: in Warzone you will be CPU-limited. Particle Quality = Low and On-Demand Texture Streaming = Minimal matter more than any GPU setting here.");
            }
            // Any reported speed under 2933 counts as running without a memory profile; a speed of
            // 0 (unknown) adds nothing.
            if (RamSpeed > 0 && RamSpeed < 2933) {
                a.Add("RAM at " + RamSpeed + " MT/s - enable XMP/EXPO in the BIOS. Warzone's 1% lows improve a lot; this is free performance.");
            }
            if (RamGb > 0 && RamGb <= 16) {
                a.Add("16 GB or less of RAM: close Chrome/Discord overlays. CoD will page to disk and stutter if Windows is also caching other apps.");
            }
            if (VramGb > 0 && VramGb <= 8) {
                a.Add(VramGb + " GB VRAM: use Texture Resolution Normal and VRAM Scale Target 70. Running out of VRAM shows up as hitching, not low FPS.");
            }
            if (Laptop) {
                a.Add("Laptop detected: plug in the charger, set the vendor performance mode, and expect thermal throttling after 20-30 minutes. FPS targets should assume a drop.");
            }
            // The particle setting's name depends on GameKey because MW4 names that menu row
            // differently.
            if (CpuBoundRisk()) {
                a.Add("At " + rc + " with this GPU you are likely CPU-bound, so lowering shadows will not add frames. Cut " +
                    (GameKey == "mw4" ? "Particle Resolution" : "Particle Quality") +
                    ", streaming settings and background apps instead.");
            }

            // Vendor is tested before tier, so an integrated tier reaches the last branch only
            // when the vendor is Intel or other; a card of vendor "other" that is not integrated
            // gets no vendor note.
            if (IsNvidia()) a.Add("NVIDIA: set Reflex to On + Boost, G-Sync on, V-Sync off in-game, and cap frames at " + FrameCapText() + ".");
            else if (Vendor == "AMD") a.Add("AMD: use FSR 3 Quality, enable Radeon Anti-Lag, and set the driver's power profile to gaming/turbo.");
            else if (Vendor == "Intel" && Tier != "integrated") a.Add("Intel Arc: use XeSS Quality; Arc's drivers improve often, so keep them current.");
            else if (Tier == "integrated") a.Add("Integrated graphics: no Reflex/XeSS here - lower Render Resolution and resolution instead. This PC is for the other tabs, not for pushing Warzone frames.");

            // Uses the same 2000-pixel height cut-off as ResClass's 4K; refresh rates of 120 Hz or
            // more, and unknown ones, add nothing.
            if (ScreenH >= 2000 && Hz >= 60 && Hz < 120) {
                a.Add("4K at " + Hz + " Hz: check whether your monitor is running its max refresh rate (DisplayPort, DSC cable) before chasing FPS.");
            }
            return a;
        }

        // The section that goes at the top of the checklist
        public string ProfileBlock() {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("YOUR PROFILE - AND WHAT IT MEANS");
            // Unknown values print as "?"; the core and thread counts appear only when a core
            // count was read.
            sb.AppendLine("  CPU ........... " + (CpuName.Length > 0 ? CpuName : "?") + (Cores > 0 ? "  (" + Cores + "C / " + Threads + "T)" : ""));
            // The tier is printed even when VRAM is unknown, so the reader still sees how the card
            // was rated.
            sb.AppendLine("  GPU ........... " + (GpuName.Length > 0 ? GpuName : "?") + (VramGb > 0 ? "  (" + VramGb + " GB VRAM, " + Tier + " tier)" : "  (" + Tier + " tier)"));
            sb.AppendLine("  RAM ........... " + (RamGb > 0 ? RamGb + " GB" : "?") + (RamSpeed > 0 ? " @ " + RamSpeed + " MT/s" : ""));
            sb.AppendLine("  Display ....... " + ResLabel() + (Hz > 0 ? " @ " + Hz + " Hz" : ""));
            sb.AppendLine("  Form factor ... " + (Laptop ? "laptop" : "desktop"));
            // The game line is omitted when detection found no install.
            if (Game.Length > 0) sb.AppendLine("  Game .......... " + Game);
            sb.AppendLine();
            sb.AppendLine("TAILORED FOR THIS PC");
            sb.AppendLine("  Upscaling ..... " + Upscaler());
            sb.AppendLine("  Expected FPS .. " + ExpectedFps() + "   (ballpark, in-game)");
            sb.AppendLine("  Textures ...... " + TextureSetting());
            sb.AppendLine("  Frame cap ..... " + FrameCapText());
            // Uses the same CpuBoundRisk test as the matching entry in Advice, so this summary
            // line and the bullet below never disagree.
            sb.AppendLine("  Likely limit .. " + (CpuBoundRisk() ? "CPU - CPU settings and background apps matter most" : "GPU - upscaling and effects settings matter most"));
            // Advice is rebuilt on each call rather than cached, so it reflects the fields as they
            // are now.
            List<string> adv = Advice();
            for (int i = 0; i < adv.Count; i++) sb.AppendLine("  * " + adv[i]);
            return sb.ToString();
        }

        public string BuildChecklist() {
            // Only the MW4 key gets its own layout; every other key, including an empty one, gets
            // the generic checklist.
            if (GameKey == "mw4") return BuildMw4Checklist();
            return BuildGenericChecklist();
        }

        string BuildMw4Checklist() {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("CALL OF DUTY: MODERN WARFARE 4 - TAILORED SETTINGS");
            // Stamped with local time at build time, so two checklists made from the same profile
            // differ on this line.
            sb.AppendLine("CodMaxFps.exe  |  " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            sb.AppendLine(new string('=', 68));
            sb.AppendLine();
            // The profile block sits at the top so the tailored values are shown alongside the
            // hardware they were derived from.
            sb.Append(ProfileBlock());
            sb.AppendLine();
            sb.AppendLine(new string('=', 68));
            sb.AppendLine("SET THESE IN-GAME (MW4 names - it renamed most of the menu)");
            sb.AppendLine();
            sb.AppendLine("DISPLAY");
            // The values that depend on hardware come from the same helpers as the profile block,
            // so the menu rows and the summary above always agree.
            sb.AppendLine("  Display Resolution ............ " + ResLabel() + "  (native, no scaling)");
            sb.AppendLine("  Resolution Scaling Technique .. " + Upscaler() + "   (DLSS / FSR / XeSS / Filmic SMAA T2X)");
            sb.AppendLine("  DLSS Preset and Model ......... two separate controls - Preset: Quality, Model: latest/transformer");
            // The extra hint appears only when the detected vendor is NVIDIA.
            sb.AppendLine("  NVIDIA Reflex Low Latency ..... On" + (IsNvidia() ? "  (+ Boost if listed)" : ""));
            sb.AppendLine("  Frame Generation .............. OFF   (the counter goes up, the response does not)");
            sb.AppendLine("  Ray Tracing ................... OFF");
            sb.AppendLine("  V-Sync ........................ OFF");
            sb.AppendLine("  Frame Rate Limit .............. " + FrameCapText());
            sb.AppendLine("  Menu / out-of-focus limits .... set them too, or the menu will cook your GPU");
            sb.AppendLine();
            sb.AppendLine("THE SETTINGS THAT COST FRAMES");
            sb.AppendLine("  Particle Resolution ........... Very Low");
            sb.AppendLine("  Persistent Effects ............ Off");
            sb.AppendLine("  Shadow Quality ................ Very Low");
            sb.AppendLine("  Shadow Filtering Quality ...... Low");
            sb.AppendLine("  Static Reflection Quality ..... Low");
            sb.AppendLine("  Volumetric Quality ............ Low");
            sb.AppendLine("  Terrain Quality ............... Very Low");
            sb.AppendLine("  Weather Grid Volumes Quality .. Low");
            sb.AppendLine("  Deferred Physics Quality ...... Off");
            sb.AppendLine("  Water Quality ................. Off");
            sb.AppendLine("  Shader Quality ................ Low");
            sb.AppendLine("  Shading Quality ............... Low   (separate row from Shader Quality)");
            sb.AppendLine("  Texture Resolution ............ " + TextureSetting());
            sb.AppendLine("  Anisotropic Filtering ......... High  (nearly free, keeps distance readable)");
            sb.AppendLine();
            sb.AppendLine("VISIBILITY");
            sb.AppendLine("  Field of View ................. 110-120");
            sb.AppendLine("  ADS Field of View ............. Independent");
            sb.AppendLine("  Weapon FOV .................... Wide");
            sb.AppendLine("  Motion Blur / Depth of Field .. Off");
            sb.AppendLine("  Film Grain .................... 0");
            sb.AppendLine();
            sb.AppendLine("LOADING / LOBBY (if you always load in last)");
            sb.AppendLine("  Game on an SSD ................ required; a hard drive is the usual cause");
            sb.AppendLine("  Free space .................... keep 15% of the drive free");
            sb.AppendLine("  VRAM Scale Target ............. 70");
            sb.AppendLine("  Texture Streaming ............. Minimal / Low");
            sb.AppendLine("  Defender exclusion ............ enabled by the tool for the game folder");
            sb.AppendLine();
            // The expected band, including any laptop note, is repeated here so the fallback steps
            // are read against it.
            sb.AppendLine("IF YOU MISS THE EXPECTED " + ExpectedFps() + " FPS");
            sb.AppendLine("  GPU-bound (GPU time high) -> " + Upscaler() + " one step down, then Terrain/Shadows");
            sb.AppendLine("  CPU-bound (CPU time high) -> Particle Resolution, background apps, XMP");
            return sb.ToString();
        }

        /// <summary>
        /// Same header and profile block as the MW4 layout, followed by settings under the menu
        /// names the code uses for the other titles.
        /// </summary>
        string BuildGenericChecklist() {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("CALL OF DUTY - TAILORED SETTINGS FOR THIS PC");
            sb.AppendLine("CodMaxFps.exe  |  " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            sb.AppendLine(new string('=', 68));
            sb.AppendLine();
            sb.Append(ProfileBlock());
            sb.AppendLine();
            sb.AppendLine(new string('=', 68));
            sb.AppendLine("SET THESE IN-GAME (CoD resets them after updates)");
            sb.AppendLine();
            sb.AppendLine("LATENCY");
            sb.AppendLine("  Display mode ............ Fullscreen Exclusive");
            sb.AppendLine("  V-Sync ................. OFF");
            // The hint about an equivalent option appears whenever the vendor is not NVIDIA.
            sb.AppendLine("  NVIDIA Reflex .......... On + Boost" + (IsNvidia() ? "" : " (or equivalent low-latency option)"));
            sb.AppendLine("  Frame rate limit ....... " + FrameCapText());
            sb.AppendLine("  Frame Generation ....... OFF  (adds latency and artifacts)");
            sb.AppendLine("  Upscaling .............. " + Upscaler());
            // Sharpening goes up one step at 4K; every lower resolution class gets the 15-25
            // range.
            sb.AppendLine("  Sharpening ............. " + (ResClass() == "4K" ? "20-30" : "15-25") + "   Render resolution: 100");
            sb.AppendLine();
            sb.AppendLine("QUALITY");
            sb.AppendLine("  Texture Resolution ..... " + TextureSetting());
            sb.AppendLine("  Texture Filtering ...... High");
            // "70" only when VRAM is known and 8 GB or less; unknown VRAM (0) falls into the wider
            // 70-75 range.
            sb.AppendLine("  VRAM Scale Target ...... " + (VramGb > 0 && VramGb <= 8 ? "70" : "70-75"));
            sb.AppendLine("  Particles Quality ...... Low        <-- biggest CPU win");
            sb.AppendLine("  Shader Quality ......... Low");
            sb.AppendLine("  Shadow Quality ......... Low / Off");
            sb.AppendLine("  Screen Space Reflections Off");
            sb.AppendLine("  Ambient Occlusion ...... Off");
            sb.AppendLine("  Volumetric Quality ..... Low");
            sb.AppendLine("  Tessellation ........... Off / Near");
            sb.AppendLine("  Dynamic Shadows ........ Off");
            sb.AppendLine("  Deferred Physics ....... Off");
            sb.AppendLine("  Water Quality .......... Low");
            sb.AppendLine("  On-Demand Tex Streaming  Minimal / Optimized");
            sb.AppendLine("  Depth of Field ......... Off");
            sb.AppendLine("  Motion Blur ............ Off (world + weapon)");
            sb.AppendLine("  Bloom / Film Grain ..... Off / 0");
            sb.AppendLine("  Distortion / Subsurface / OIT ... Off");
            sb.AppendLine("  Bullet Impacts ......... On  (incoming-fire cue)");
            sb.AppendLine();
            sb.AppendLine("DISPLAY / VISIBILITY");
            sb.AppendLine("  Field of View .......... 110-120  (120 in Warzone)");
            sb.AppendLine("  ADS Field of View ...... Independent");
            sb.AppendLine("  Weapon FOV ............. Wide");
            sb.AppendLine("  Camera Movement ........ Least");
            sb.AppendLine("  Crosshair color ........ bright cyan / magenta");
            sb.AppendLine();
            sb.AppendLine("PING");
            sb.AppendLine("  VPN / proxy ............ OFF while playing");
            sb.AppendLine("  Matchmaking region ..... nearest to you");
            sb.AppendLine("  Downloads .............. paused during matches");
            sb.AppendLine();
            sb.AppendLine("LOADING / LOBBY (if you always load in last)");
            sb.AppendLine("  Game on an SSD .......... required - a mechanical drive is the usual cause");
            sb.AppendLine("  Free space .............. keep 15% of the drive free");
            sb.AppendLine("  VRAM Scale Target ....... 70");
            sb.AppendLine("  Texture Streaming ....... Minimal / Low");
            sb.AppendLine("  Defender exclusion ...... enabled by the tool for the game folder");
            sb.AppendLine();
            // The closing steps sort the problem by which frame time is high, matching the
            // CPU-versus-GPU split that CpuBoundRisk reports in the profile block.
            sb.AppendLine("IF YOU MISS THE EXPECTED " + ExpectedFps() + " FPS");
            sb.AppendLine("  Check the in-game telemetry: GPU time vs CPU time.");
            sb.AppendLine("  GPU time high -> drop upscaling one step (" + Upscaler() + " -> next step down)");
            sb.AppendLine("  CPU time high -> Particle Quality, streaming settings, close background apps");
            sb.AppendLine("  Stutters only -> Texture Resolution down one notch, VRAM target 70");
            return sb.ToString();
        }
    }
}
