/*
 * Changes the active power plan through powercfg, run the way Diag.ActivePlanName runs it: no
 * shell, no window, output read. Every call throws when powercfg cannot be started or exits
 * non-zero, so Backup.Restore counts only the entries that succeed.
 */
using System;
using System.Diagnostics;
using System.Globalization;

namespace CodMaxFps
{
    internal static class PowerTools
    {
        /// <summary>
        /// Sets a setting's AC and DC indexes on the active plan and reapplies the plan. With
        /// remember, the current indexes are read first and recorded for Revert.
        /// </summary>
        public static void Set(string subgroup, string setting, int ac, int dc, bool remember)
        {
            if (remember)
            {
                string o = Run("powercfg", "/query SCHEME_CURRENT " + subgroup + " " + setting);
                Backup.RememberPower(subgroup, setting, Index(o, "Current AC Power Setting Index:"), Index(o, "Current DC Power Setting Index:"));
            }
            Run("powercfg", "/setacvalueindex SCHEME_CURRENT " + subgroup + " " + setting + " " + ac);
            Run("powercfg", "/setdcvalueindex SCHEME_CURRENT " + subgroup + " " + setting + " " + dc);
            Run("powercfg", "/setactive SCHEME_CURRENT");
        }

        /// <summary>Makes High performance (SCHEME_MIN) the active plan.</summary>
        public static void HighPerformance()
        {
            Run("powercfg", "/setactive SCHEME_MIN");
        }

        /// <summary>Reads the hex value after a label such as "Current AC Power Setting Index: 0x00000005".</summary>
        static int Index(string output, string label)
        {
            int a = output.IndexOf(label, StringComparison.OrdinalIgnoreCase);
            if (a < 0) throw new InvalidOperationException("powercfg printed no " + label);
            string v = output.Substring(a + label.Length).Trim().Split('\r', '\n')[0].Trim();
            if (v.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) v = v.Substring(2);
            return int.Parse(v, NumberStyles.HexNumber);
        }

        /// <summary>Runs a program and returns its output; throws when it fails.</summary>
        internal static string Run(string file, string args)
        {
            var psi = new ProcessStartInfo(file, args);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.CreateNoWindow = true;
            using (var p = Process.Start(psi))
            {
                string o = p.StandardOutput.ReadToEnd();
                if (!p.WaitForExit(30000)) throw new TimeoutException(file + " " + args + " did not finish");
                if (p.ExitCode != 0) throw new InvalidOperationException(file + " " + args + " failed (exit " + p.ExitCode + "): " + o.Trim());
                return o;
            }
        }
    }
}
