/*
 * Keeps the record of one maintenance operation and checks administrator rights. Log keeps each
 * line in memory under a lock, and once CreateFolder has set LogPath it also appends the line to
 * log.txt in a time-stamped folder under Root. CreateFolder writes every line already held into
 * the new log, so earlier lines are not lost. MaintenanceSecurity reports whether the process runs
 * as an administrator and can throw when it does not.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Principal;
using System.Text;

namespace PrilaVia
{
    /// <summary>
    /// One maintenance operation's record: its lines, its own folder with log.txt, and how it ended.
    /// Lines logged before the folder exists are written to the log once it is created.
    /// </summary>
    internal sealed class MaintenanceResult
    {
        private readonly List<string> lines = new List<string>();
        internal string Folder;
        internal string LogPath;
        internal bool Changed;
        internal bool Success;
        internal string Message = "";
        internal string DataBackupFolder;
        internal bool DataBackupVerified;

        /// <summary>Where every operation's folder is made.</summary>
        internal static string Root
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PrilaVia", "Maintenance"); }
        }

        /// <summary>
        /// Returns a copy taken under the lock, so a caller's enumeration is not disturbed by later
        /// Log calls from other threads.
        /// </summary>
        internal IList<string> Lines { get { lock (lines) return lines.ToArray(); } }

        internal string CreateFolder(string name)
        {
            // Milliseconds in the stamp keep two folders with the same name apart when they are
            // made within the same second.
            string folder = Path.Combine(Root, name + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture));
            Directory.CreateDirectory(folder);
            lock (lines)
            {
                Folder = folder;
                LogPath = Path.Combine(folder, "log.txt");
                // A second call points LogPath at the new folder and writes every held line there
                // again.
                File.WriteAllLines(LogPath, lines, Encoding.UTF8);
            }
            return folder;
        }

        internal void Log(string text)
        {
            string line = DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + " " + text;
            lock (lines)
            {
                lines.Add(line);
                // A log that cannot be written keeps the line in memory only.
                if (LogPath != null)
                    try { File.AppendAllText(LogPath, line + Environment.NewLine, Encoding.UTF8); } catch (Exception) { }
            }
        }
    }

    internal static class MaintenanceSecurity
    {
        internal static bool IsAdministrator
        {
            get
            {
                try
                {
                    using (WindowsIdentity me = WindowsIdentity.GetCurrent())
                        return new WindowsPrincipal(me).IsInRole(WindowsBuiltInRole.Administrator);
                }
                catch (Exception) { return false; }
            }
        }

        internal static void RequireAdministrator()
        {
            if (!IsAdministrator)
                throw new UnauthorizedAccessException("این کار دسترسی مدیر (Administrator) لازم دارد؛ ابزار را با «Run as administrator» اجرا کنید.");
        }
    }
}
