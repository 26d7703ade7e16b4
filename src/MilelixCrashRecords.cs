/*
 * Finds crash-record text files in the user's, the service's and the machine-wide crash folders,
 * reads the header of each into key/value fields, and turns them into report lines, advice and
 * copies for the support package. Folders yields (prefix, folder) pairs; Find reads every
 * crash-*.txt in them through Read and Parse, stamps each record with its prefix and write time,
 * and returns the newest first, capped at max. Finding, Line and What render that list as text,
 * and CopyTo copies the files under their prefixed names and then redacts the target folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace PrilaVia
{
    // Crash records MilelixDesk writes when it breaks itself (a panic, a native
    // exception or a fatal signal): a source of evidence next to the logs and
    // the system event log.
    internal static class MilelixCrashRecords
    {
        /// <summary>
        /// The name of the crash subfolder. Folders appends it to each log folder, and IsRecord
        /// matches a file's parent folder against it.
        /// </summary>
        internal const string FolderName = "crash";
        internal const string PackageFolder = "crash-records";
        /// <summary>
        /// Parse stops at the line that equals this exactly, so later lines in the log tail never
        /// become fields, even when they contain ": ".
        /// </summary>
        const string TailMarker = "--- last log lines ---";

        // Every folder a crash record of this installation can be in, with the
        // prefix its copy gets in the package: "" for the user's own folder,
        // "service-" for the service's log folders, "system-" for the
        // machine-wide one.
        internal static IEnumerable<KeyValuePair<string, string>> Folders(string userLogFolder)
        {
            // The user's folder comes first and has an empty prefix, so copies from it keep their
            // plain file name.
            yield return new KeyValuePair<string, string>(
                "", Path.Combine(userLogFolder, FolderName));
            foreach (string logs in DiagnosticEngine.ServiceLogFolders()) {
                yield return new KeyValuePair<string, string>(
                    "service-", Path.Combine(logs, FolderName));
            }
            // When this path comes back empty, no machine-wide folder is yielded.
            string machine = Environment.GetFolderPath(
                Environment.SpecialFolder.CommonApplicationData);
            if (!string.IsNullOrEmpty(machine)) {
                yield return new KeyValuePair<string, string>(
                    "system-", Path.Combine(machine, "MilelixDesk", FolderName));
            }
        }

        internal static string UserLogFolder()
        {
            return Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.ApplicationData), "MilelixDesk", "log");
        }

        // A file that is a crash record: in a crash folder, named crash-*.txt.
        internal static bool IsRecord(FileInfo file)
        {
            // Only the parent folder's name is compared, ignoring case, so a file named
            // crash-7.TXT in any folder called CRASH qualifies, wherever that folder sits.
            return file != null
                && file.Directory != null
                && string.Equals(file.Directory.Name, FolderName, StringComparison.OrdinalIgnoreCase)
                && file.Name.StartsWith("crash-", StringComparison.OrdinalIgnoreCase)
                && file.Name.EndsWith(".txt", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The since filter compares against LastWriteTime, which is local time, so since must be
        /// local too. A max of zero or less gives an empty list.
        /// </summary>
        internal static List<CrashRecordFile> Find(
            IEnumerable<KeyValuePair<string, string>> folders, DateTime since, int max)
        {
            List<CrashRecordFile> found = new List<CrashRecordFile>();
            foreach (KeyValuePair<string, string> folder in folders) {
                // An I/O or access error inside one folder drops the rest of that folder, but
                // records already collected and the other folders are kept.
                try {
                    if (!Directory.Exists(folder.Value)) {
                        continue;
                    }
                    foreach (FileInfo file in new DirectoryInfo(folder.Value)
                        .GetFiles("crash-*.txt")) {
                        // Empty files are skipped before any read, along with files older than
                        // since.
                        if (file.Length == 0 || file.LastWriteTime < since) {
                            continue;
                        }
                        CrashRecordFile record = Read(file.FullName);
                        if (record == null) {
                            continue;
                        }
                        record.Origin = folder.Key;
                        record.Written = file.LastWriteTime;
                        found.Add(record);
                    }
                } catch (Exception) {
                }
            }
            // Sorting after all folders are gathered makes the cap keep the newest files overall.
            // With 3 user files, 4 service files and max 5, the 5 most recent of all 7 survive.
            return found.OrderByDescending(r => r.Written).Take(max).ToList();
        }

        // The metadata header only: the whole file can run to a log tail, and the
        // finding line is all this scan needs. Read while the writer may still be
        // at it, so the open shares everything.
        internal static CrashRecordFile Read(string path)
        {
            try {
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete))
                using (var reader = new StreamReader(stream, Encoding.UTF8)) {
                    // Only the first 16K characters are parsed. Fields past that are lost, and a
                    // line cut at the boundary keeps a shortened value.
                    char[] buffer = new char[16 * 1024];
                    int read = reader.Read(buffer, 0, buffer.Length);
                    CrashRecordFile record = Parse(new string(buffer, 0, read));
                    if (record != null) {
                        record.Path = path;
                    }
                    return record;
                }
            } catch (Exception) {
                // Any failure gives null, and Find then skips the file as if it were not a record.
                return null;
            }
        }

        // "key: value" lines, up to the tail marker. A record with no kind is not
        // one of ours.
        internal static CrashRecordFile Parse(string text)
        {
            // The ordinal prefix check runs on the decoded text, and StreamReader has already
            // consumed a UTF-8 byte order mark, so such a mark does not make a record fail the
            // check.
            if (string.IsNullOrEmpty(text) || !text.StartsWith("MilelixDesk crash record", StringComparison.Ordinal)) {
                return null;
            }
            CrashRecordFile record = new CrashRecordFile();
            foreach (string raw in text.Split('\n')) {
                string line = raw.TrimEnd('\r');
                if (line == TailMarker) {
                    break;
                }
                // Lines with no ": ", or with one at the very start, are skipped, and that
                // includes the header line. Only the first ": " splits the line, so "time:
                // 12:30:05" gives the value "12:30:05".
                int colon = line.IndexOf(": ", StringComparison.Ordinal);
                if (colon <= 0) {
                    continue;
                }
                string key = line.Substring(0, colon).Trim();
                // The first occurrence of a key wins. With "kind: panic" followed later by "kind:
                // signal", the record stays a panic.
                if (!record.Fields.ContainsKey(key)) {
                    record.Fields[key] = line.Substring(colon + 2).Trim();
                }
            }
            // A record whose kind reads empty is rejected, even if it carries the right header.
            if (record.Get("kind").Length == 0) {
                return null;
            }
            return record;
        }

        /// <summary>
        /// Builds a single line from these parts, joined by " · ": the time field (or the file's
        /// write time when that field is empty), the version with its build, the role name, and the
        /// description from What.
        /// </summary>
        internal static string Line(CrashRecordFile record)
        {
            List<string> parts = new List<string>();
            string time = record.Get("time");
            parts.Add(time.Length > 0 ? time : record.Written.ToString(
                "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            string version = record.Get("version");
            string build = record.Get("build");
            // A build of "0" counts as no build. Version "2.1" with build "57" becomes "2.1 (ساخت
            // 57)".
            if (build.Length > 0 && build != "0") {
                version += " (ساخت " + build + ")";
            }
            // With an empty version but a nonzero build, version already holds " (ساخت N)", so the
            // part is still added.
            if (version.Length > 0) {
                parts.Add("نسخه " + version);
            }
            parts.Add(RoleName(record.Get("role")));
            parts.Add(What(record));
            return string.Join(" · ", parts.ToArray());
        }

        /// <summary>
        /// Describes the failure by kind. A panic gets its location's file name and a message
        /// trimmed to 160 characters. A native exception gets its module only when that is known
        /// and is not "&lt;unknown&gt;". A signal gets its address when one is present. Any other
        /// kind is returned as written.
        /// </summary>
        internal static string What(CrashRecordFile record)
        {
            switch (record.Get("kind")) {
            case "panic": {
                string cause = record.Get("message");
                return "خطای داخلی برنامه (panic) در " + FileName(record.Get("location"))
                    + (cause.Length > 0 ? ": " + Short(cause, 160) : "");
            }
            case "native-exception": {
                string module = FileName(record.Get("module"));
                // A module of "C:\x\foo.dll" with offset "0x1a2b" gives " در foo.dll +0x1a2b". An
                // empty offset drops the "+" part.
                string where = module.Length > 0 && module != "<unknown>"
                    ? " در " + module
                    + (record.Get("offset").Length > 0 ? " +" + record.Get("offset") : "") : "";
                return "خطای " + record.Get("exception") + where;
            }
            case "signal":
                return "سیگنال " + record.Get("signal")
                    + (record.Get("address").Length > 0 ? " در نشانی " + record.Get("address") : "");
            default:
                return record.Get("kind");
            }
        }

        /// <summary>
        /// Known role codes get a readable name, an empty role gets the "unknown part" label, and
        /// any other value passes through unchanged.
        /// </summary>
        internal static string RoleName(string role)
        {
            switch (role) {
            case "main": return "پنجرهٔ اصلی";
            case "server": return "بخش میزبان (--server)";
            case "service": return "سرویس";
            case "cm": return "پنجرهٔ مدیریت اتصال (--cm)";
            case "tray": return "آیکن کنار ساعت";
            case "": return "بخش نامعلوم";
            default: return role;
            }
        }

        /// <summary>
        /// The count covers the whole list, but only the first five records are listed, and these
        /// are the newest when the list comes from Find. The window text is inserted into the
        /// sentence exactly as given.
        /// </summary>
        internal static string Finding(List<CrashRecordFile> records, string window)
        {
            StringBuilder lines = new StringBuilder();
            lines.Append("درسان\u200Cدسک " + records.Count.ToString(CultureInfo.InvariantCulture)
                + " بار خرابی خودش را " + window + " ثبت کرده است");
            // The "last five" note appears only above five records. Exactly five gives a plain
            // colon.
            lines.Append(records.Count > 5 ? " (پنج مورد آخر):" : ":");
            foreach (CrashRecordFile record in records.Take(5)) {
                lines.Append("\n• " + Line(record));
            }
            return lines.ToString();
        }

        /// <summary>
        /// If any record's module file name matches the named DLL, ignoring case, the advice starts
        /// by pointing at the display engine. Both versions then refer the user to the
        /// crash-records folder of the package.
        /// </summary>
        internal static string Advice(List<CrashRecordFile> records)
        {
            bool native = records.Any(r => FileName(r.Get("module")).Equals(
                "flutter_windows.dll", StringComparison.OrdinalIgnoreCase));
            return (native
                ? "خرابی در موتور نمایش برنامه (flutter_windows.dll) است؛ درسان\u200Cدسک را به\u200Cروز کنید. "
                : "درسان\u200Cدسک را به\u200Cروز کنید. ")
                + "پروندهٔ هر خرابی در پوشهٔ «crash-records» بستهٔ گزارش است؛"
                + " اگر تکرار شد، بسته را برای پشتیبانی بفرستید.";
        }

        /// <summary>
        /// A record that fails to copy is skipped without stopping the loop. The return value
        /// counts only the successful copies, and redaction runs only when that count is above
        /// zero.
        /// </summary>
        internal static int CopyTo(
            IEnumerable<CrashRecordFile> records, string target)
        {
            int copied = 0;
            foreach (CrashRecordFile record in records) {
                try {
                    Directory.CreateDirectory(target);
                    // The origin prefix keeps files from different folders apart, so crash-1.txt
                    // from a service folder becomes service-crash-1.txt. Files with identical
                    // prefixed names overwrite each other through File.Create.
                    string name = record.Origin + Path.GetFileName(record.Path);
                    using (FileStream source = new FileStream(record.Path, FileMode.Open,
                               FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    using (FileStream file = File.Create(Path.Combine(target, name))) {
                        source.CopyTo(file);
                    }
                    copied++;
                } catch (Exception) {
                }
            }
            if (copied > 0) {
                try {
                    // Redaction covers every file in the target folder, not only the copies made
                    // here.
                    SupportRedactor.RedactFolder(target, new string[0]);
                } catch (Exception) {
                }
            }
            return copied;
        }

        static string FileName(string path)
        {
            if (string.IsNullOrEmpty(path)) {
                return "";
            }
            int slash = Math.Max(path.LastIndexOf('\\'), path.LastIndexOf('/'));
            string name = slash >= 0 ? path.Substring(slash + 1) : path;
            int colon = name.IndexOf(':');
            return colon > 0 ? name.Substring(0, colon) : name;
        }

        /// <summary>
        /// Text of exactly max characters is returned unchanged. Longer text keeps max characters
        /// and gets an ellipsis.
        /// </summary>
        static string Short(string text, int max)
        {
            return text.Length > max ? text.Substring(0, max) + "…" : text;
        }
    }
}
