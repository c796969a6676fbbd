/*
 * Self-update: reads version.txt at the UpdateUrl appSetting, downloads a newer CodMaxFps.exe into
 * StateDir, swaps it in place of the running exe (the old one is renamed to .old) and restarts it
 * with the same arguments. CleanupLeftovers removes what a swap leaves behind on the next launch.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;

namespace CodMaxFps
{
    internal static class Updater
    {
        public sealed class Result
        {
            public string Error = "";
            public string LocalVersion = "";
            public string RemoteVersion = "";
            public bool Available;
            public bool Downloaded;
        }

        public static string StateDir { get { return Path.Combine(Backup.Dir, "update"); } }

        static string ExePath { get { return Assembly.GetEntryAssembly().Location; } }

        static string DownloadPath(string version) { return Path.Combine(StateDir, "CodMaxFps-" + version + ".exe"); }

        public static string LocalVersion()
        {
            return typeof(Updater).Assembly.GetName().Version.ToString(3);
        }

        /// <summary>Never throws; any failure, an unset address included, goes into Error.</summary>
        public static Result Check(bool download)
        {
            var r = new Result();
            r.LocalVersion = LocalVersion();
            try
            {
                string url = ConfigurationManager.AppSettings["UpdateUrl"];
                if (string.IsNullOrEmpty(url)) throw new InvalidOperationException("no UpdateUrl set in the config");
                if (!url.EndsWith("/")) url += "/";
                using (var wc = new WebClient())
                {
                    string remote = wc.DownloadString(url + "version.txt").Trim();
                    r.RemoteVersion = new Version(remote).ToString();
                    r.Available = new Version(remote) > new Version(r.LocalVersion);
                    if (download && r.Available)
                    {
                        Directory.CreateDirectory(StateDir);
                        wc.DownloadFile(url + "CodMaxFps.exe", DownloadPath(r.RemoteVersion));
                        r.Downloaded = true;
                    }
                }
            }
            catch (Exception ex) { r.Error = ex.Message.Replace(Environment.NewLine, " "); }
            return r;
        }

        /// <summary>
        /// Puts the downloaded build in place of the running exe and starts it with this
        /// process's arguments. On failure the old exe stays in place.
        /// </summary>
        public static bool ApplyAndRestart(string version, out string error)
        {
            error = null;
            string exe = ExePath, old = exe + ".old";
            bool moved = false;
            try
            {
                if (File.Exists(old)) File.Delete(old);
                File.Move(exe, old);
                moved = true;
                File.Copy(DownloadPath(version), exe);
                string[] args = Environment.GetCommandLineArgs();
                var line = new StringBuilder();
                for (int i = 1; i < args.Length; i++) line.Append(i > 1 ? " " : "").Append("\"" + args[i] + "\"");
                Process.Start(new ProcessStartInfo(exe, line.ToString()) { UseShellExecute = false });
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message.Replace(Environment.NewLine, " ");
                try { if (moved) { if (File.Exists(exe)) File.Delete(exe); File.Move(old, exe); } } catch {}
                return false;
            }
        }

        /// <summary>Deletes the .old exe and any downloaded build. Never throws.</summary>
        public static void CleanupLeftovers()
        {
            try { string old = ExePath + ".old"; if (File.Exists(old)) File.Delete(old); } catch {}
            try
            {
                if (Directory.Exists(StateDir))
                    foreach (string f in Directory.GetFiles(StateDir, "CodMaxFps-*.exe")) { try { File.Delete(f); } catch {} }
            }
            catch {}
        }
    }
}
