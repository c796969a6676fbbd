/*
 * Builds a plain-text self-test report by querying registry values, backup state, checklist text,
 * network details, a short ping, detected executables and the full diagnostic report, appending
 * one labelled line per item to a StringBuilder. Report keeps no state of its own and calls the
 * other classes' static methods in a fixed order. It has no try/catch, so an exception from any
 * call ends it without a report.
 */
using System;
using System.Text;

namespace CodMaxFps
{
    static class SelfTest
    {
        public static string Report()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("CoD Max-FPS Setup - self test");
            // The "u" format prints a trailing Z but does not convert, so the time is taken in UTC.
            sb.AppendLine("Time: " + DateTime.UtcNow.ToString("u"));
            sb.AppendLine("OS: " + Environment.OSVersion.VersionString);
            sb.AppendLine("Admin: " + Program.IsAdmin());
            sb.AppendLine("HwSchMode: " + Regs.GetDword(true, @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers", "HwSchMode", -1));
            sb.AppendLine("GameMode: " + Regs.GetDword(false, @"Software\Microsoft\GameBar", "AutoGameModeEnabled", -1));
            sb.AppendLine("GameDVR_Enabled: " + Regs.GetDword(false, @"System\GameConfigStore", "GameDVR_Enabled", -1));
            sb.AppendLine("NetworkThrottlingIndex: " + Regs.GetDword(true, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile", "NetworkThrottlingIndex", -999));
            sb.AppendLine("SystemResponsiveness: " + Regs.GetDword(true, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile", "SystemResponsiveness", -999));
            sb.AppendLine("MouseSpeed: " + Regs.GetString(false, @"Control Panel\Mouse", "MouseSpeed", "(none)"));
            sb.AppendLine("Backup present: " + Backup.Exists + "  (" + Backup.FilePath + ")");
            sb.AppendLine("Checklist chars: " + Checklist.Text().Length);
            var adapter = NetTools.PrimaryAdapter();
            sb.AppendLine("Adapter: " + adapter.Name + " / " + adapter.Type + " / " + adapter.Speed + " / gw " + adapter.Gateway + " / wifi=" + adapter.Wifi);
            sb.AppendLine("Active interface ids: " + string.Join(", ", NetTools.ActiveInterfaceIds().ToArray()));
            sb.AppendLine("Nagle disabled: " + NetTools.NagleDisabled());
            sb.AppendLine("Bandwidth apps: " + string.Join(", ", NetTools.RunningHogs().ToArray()));
            string host = Diag.PingHost();
            sb.AppendLine("Ping " + host + ": " + NetTools.Measure(host, 3).Summary());
            sb.AppendLine("Detected executables:");
            var found = CoDScanner.Find();
            // An empty list prints one "(none)" line; otherwise each entry gets its own line
            // indented two spaces.
            if (found.Count == 0) sb.AppendLine("  (none)");
            for (int i = 0; i < found.Count; i++) sb.AppendLine("  " + found[i]);
            sb.AppendLine();
            // The whole diagnostic report is built only to print its length; its text is
            // discarded.
            sb.AppendLine("Report length: " + Diag.RunReport().Length + " chars");
            return sb.ToString();
        }
    }
}
