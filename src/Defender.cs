/*
 * Adds and removes Microsoft Defender folder exclusions through PowerShell. Both throw when
 * PowerShell cannot be run or fails.
 */
namespace CodMaxFps
{
    internal static class Defender
    {
        /// <summary>Records the path for Revert, then excludes it from scanning.</summary>
        public static void AddExclusion(string path)
        {
            Backup.RememberExclusion(path);
            PowerTools.Run("powershell", "-NoProfile -Command \"Add-MpPreference -ExclusionPath '" + Quote(path) + "'\"");
        }

        public static void RemoveExclusion(string path)
        {
            PowerTools.Run("powershell", "-NoProfile -Command \"Remove-MpPreference -ExclusionPath '" + Quote(path) + "'\"");
        }

        // Inside a single-quoted PowerShell string a quote is written twice.
        static string Quote(string path) { return path.Replace("'", "''"); }
    }
}
