/*
 * Appends timestamped, level-tagged lines to a log file that is named after the local day and kept
 * under the common application data folder, and deletes day files older than a five-day window.
 * Info, Error and Version all pass through Write. Write takes one lock, creates the folder if it
 * is missing, prunes old files at most once per local day, then appends the line. Any failure
 * along that path is swallowed, so logging cannot throw into its callers.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace obmeNex
{
    internal static class AdapterLog
    {
        private const int RetainedDays = 5;

        private static readonly object Sync = new object();
        /// <summary>
        /// Local date of the last prune. It is read and written only under Sync, and it limits the
        /// directory scan to the first write of each day.
        /// </summary>
        private static DateTime _lastPrunedDate = DateTime.MinValue;

        public static string LogPath
        {
            get
            {
                string root = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                // The name is rebuilt from the local date on every call, so writes after midnight
                // go to a new file.
                string day = DateTime.Now.ToString("yyyyMMdd");
                return Path.Combine(root, "dorvoRo", "tallatro-service", "logs", "obmeNex-" + day + ".log");
            }
        }

        public static void Info(string message)
        {
            Write("INF", message, null);
        }

        public static void Error(string message, Exception exception)
        {
            Write("ERR", message, exception);
        }

        public static void Version(string context)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            string version = assembly.GetName().Version == null ? string.Empty : assembly.GetName().Version.ToString();
            Info(context + " assembly=" + assembly.FullName + " version=" + version);
        }

        private static void Write(string level, string message, Exception exception)
        {
            try
            {
                lock (Sync)
                {
                    string path = LogPath;
                    string directory = Path.GetDirectoryName(path);
                    if (!string.IsNullOrWhiteSpace(directory))
                    {
                        Directory.CreateDirectory(directory);
                        PruneOldLogs(directory);
                    }

                    // The round-trip timestamp keeps the local offset. When there is an exception,
                    // its text follows the message on its own lines.
                    File.AppendAllText(path, DateTimeOffset.Now.ToString("O") + " [" + level + "] " + message + (exception == null ? string.Empty : Environment.NewLine + exception) + Environment.NewLine);
                }
            }
            catch
            {
            }
        }

        private static void PruneOldLogs(string directory)
        {
            DateTime today = DateTime.Today;
            if (_lastPrunedDate == today)
            {
                return;
            }

            _lastPrunedDate = today;
            // With five retained days the cutoff is today minus four, so today and the four days
            // before it survive and older files are deleted.
            DateTime cutoff = today.AddDays(-(RetainedDays - 1));
            foreach (string path in Directory.GetFiles(directory, "obmeNex-*.log"))
            {
                string name = Path.GetFileNameWithoutExtension(path);
                string suffix = name.Substring("obmeNex-".Length);
                DateTime fileDay;
                // A file whose suffix does not parse as a yyyyMMdd date is kept.
                if (DateTime.TryParseExact(suffix, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out fileDay) && fileDay < cutoff)
                {
                    try
                    {
                        File.Delete(path);
                    }
                    catch
                    {
                    }
                }
            }
        }
    }
}
