/*
 * Describes the drive that holds a folder for the report: root, format, total and free bytes.
 * ProbeFolder never throws; a drive that cannot be read comes back with Known false, and Report
 * then says so instead of printing sizes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace CodMaxFps
{
    internal static class DiskProbe
    {
        internal sealed class Disk
        {
            public string Root = "";
            public string Format = "";
            public long Total;
            public long Free;
            public bool Known;
        }

        /// <summary>
        /// An empty folder means the system drive. Otherwise the drive whose root is the longest
        /// prefix of the folder's full path is chosen.
        /// </summary>
        public static Disk ProbeFolder(string folder)
        {
            var d = new Disk();
            try
            {
                if (string.IsNullOrEmpty(folder))
                {
                    // Mono leaves SystemDirectory empty, so the first fixed ready drive stands in.
                    string sys = Environment.SystemDirectory;
                    if (!string.IsNullOrEmpty(sys)) folder = Path.GetPathRoot(sys);
                    else
                        foreach (DriveInfo di in DriveInfo.GetDrives())
                            if (di.DriveType == DriveType.Fixed && di.IsReady) { folder = di.RootDirectory.FullName; break; }
                }
                if (string.IsNullOrEmpty(folder)) return d;
                string full = Path.GetFullPath(folder);
                DriveInfo best = null;
                foreach (DriveInfo di in DriveInfo.GetDrives())
                {
                    string root = di.RootDirectory.FullName;
                    if (full.StartsWith(root, StringComparison.OrdinalIgnoreCase) &&
                        (full.Length == root.Length || root.EndsWith(Path.DirectorySeparatorChar.ToString()) || full[root.Length] == Path.DirectorySeparatorChar) &&
                        (best == null || root.Length > best.RootDirectory.FullName.Length))
                        best = di;
                }
                if (best == null) return d;
                d.Root = best.RootDirectory.FullName;
                d.Format = best.DriveFormat;
                d.Total = best.TotalSize;
                d.Free = best.AvailableFreeSpace;
                d.Known = d.Total > 0;
            }
            catch { d.Known = false; }
            return d;
        }

        /// <summary>
        /// The report's drive block. Below 15 % free it warns and queues a fix on that drive.
        /// </summary>
        public static string Report(string label, Disk disk, List<string> todo)
        {
            var sb = new StringBuilder();
            sb.AppendLine("GAME DRIVE");
            sb.AppendLine("  Folder ........ " + label);
            if (disk == null || !disk.Known)
            {
                sb.AppendLine("  [WARN] The drive holding this folder could not be read.");
                return sb.ToString();
            }
            sb.AppendLine("  Drive ......... " + disk.Root + "  (" + disk.Format + ")");
            double pct = 100.0 * disk.Free / disk.Total;
            sb.AppendLine("  Space ......... free " + (disk.Free / 1073741824.0).ToString("0.0") + " GB of " +
                (disk.Total / 1073741824.0).ToString("0.0") + " GB (" + pct.ToString("0") + " %)");
            if (pct < 15)
            {
                sb.AppendLine("  [WARN] Less than 15 % free on " + disk.Root);
                todo.Add("Free up space on " + disk.Root + " - CoD updates and shader caches need room, and a nearly full drive slows both.");
            }
            return sb.ToString();
        }
    }
}
