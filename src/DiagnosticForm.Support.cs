/*
 * Packs a support archive onto the Desktop from the latest diagnostic report, the user and service
 * log folders, and recent crash records. OnSaveSupport runs inside Job. It reuses lastReport, or
 * first runs a scan on a worker thread that also fills the results table and caches the report
 * text. BuildSupportPackage then stages everything in a fresh temporary folder, redacts it, zips
 * it, and deletes the staging folder in a finally block, whether packing succeeded or threw.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;

namespace PrilaVia
{
    // Button 4: the report, the logs and the crash records, redacted and zipped on the Desktop.
    internal sealed partial class DiagnosticForm
    {
        private Task OnSaveSupport()
        {
            return Job(MilelixButtonNumbers.Label(MilelixButtonId.SaveSupport), async delegate
            {
                MaintenanceResult log = new MaintenanceResult();
                log.CreateFolder("Support");
                // lastReport is null when no report text is stored yet. In that case a scan is run
                // here, so the package still gets a report.
                string report = lastReport;
                if (report == null)
                {
                    // The scan runs on the thread pool with Report as its progress callback;
                    // Report marshals back to the UI thread itself. After the await, execution
                    // resumes on the form's thread, so ShowResults can touch the grid.
                    UnifiedOutcome outcome = new UnifiedOutcome { Scan = await Task.Run(() => DiagnosticEngine.Scan(Report, log)) };
                    ShowResults(outcome.Scan);
                    report = lastReport = ReportText(outcome, log);
                }
                Report(90, "ساخت بستهٔ پشتیبانی…");
                // The timestamp has one-second resolution. A second package made within the same
                // second gets the same name, and BuildSupportPackage deletes the earlier file
                // first. The invariant culture keeps the name independent of the user's culture
                // settings.
                string zip = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    "PrilaVia-support-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".zip");
                // Order matters: index 0 becomes logs/user in the package, and every later folder
                // becomes logs/service-N by its list position.
                List<string> logs = new List<string> { MilelixCrashRecords.UserLogFolder() };
                logs.AddRange(DiagnosticEngine.ServiceLogFolders());
                await Task.Run(() => BuildSupportPackage(report, logs,
                    MilelixCrashRecords.Folders(MilelixCrashRecords.UserLogFolder()), zip, log));
                Report(100, "بستهٔ پشتیبانی: " + zip);
                MilelixDialogs.Notice(this, MilelixButtonNumbers.Label(MilelixButtonId.SaveSupport), "بستهٔ پشتیبانی روی میزکار ذخیره شد:" + Environment.NewLine + zip);
            });
        }

        /// <summary>
        /// Gathers report.txt, each log folder under logs/ and the recent crash records under
        /// crash-records/, redacts the whole folder and zips it into zip.
        /// </summary>
        internal static void BuildSupportPackage(string report, IList<string> logFolders,
            IEnumerable<KeyValuePair<string, string>> crashFolders, string zip, MaintenanceResult log)
        {
            // A GUID-named staging folder keeps separate runs from sharing or clobbering each
            // other's files.
            string folder = Path.Combine(Path.GetTempPath(), "PrilaVia-support-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                // UTF-8 without a byte-order mark.
                File.WriteAllText(Path.Combine(folder, "report.txt"), report, new System.Text.UTF8Encoding(false));
                for (int i = 0; i < logFolders.Count; i++)
                {
                    // A missing folder is skipped, but the index still advances. If folder 1 is
                    // absent, folder 2 still lands in service-2.
                    if (!Directory.Exists(logFolders[i])) continue;
                    string target = Path.Combine(folder, "logs", (i == 0 ? "user" : "service-" + i.ToString(CultureInfo.InvariantCulture)));
                    foreach (string file in Directory.GetFiles(logFolders[i], "*", SearchOption.AllDirectories))
                    {
                        // The crash records go to their own folder below.
                        if (MilelixCrashRecords.IsRecord(new FileInfo(file))) continue;
                        // The relative path starts one character past the root, to skip the
                        // separator. TrimEnd makes "C:\L\" and "C:\L" give the same offset; for
                        // C:\L\a\b.log the copy goes to target\a\b.log.
                        string copy = Path.Combine(target, file.Substring(logFolders[i].TrimEnd('\\', '/').Length + 1));
                        Directory.CreateDirectory(Path.GetDirectoryName(copy));
                        // ReadWrite and Delete sharing let files that another process still holds
                        // open for writing be read and copied.
                        using (FileStream source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                        using (FileStream output = File.Create(copy)) source.CopyTo(output);
                    }
                }
                // Crash records found in crashFolders from the last 30 days are copied into their
                // own package folder. Find is also given 50 as its further argument. The returned
                // count is only used in the log line.
                int crashes = MilelixCrashRecords.CopyTo(MilelixCrashRecords.Find(crashFolders, DateTime.Now.AddDays(-30), 50),
                    Path.Combine(folder, MilelixCrashRecords.PackageFolder));
                // Redaction runs after all copies and before zipping, so the archive is built only
                // from the redacted folder. Only machine and user names of at least three
                // characters are passed; empty or shorter ones are dropped.
                SupportRedactor.RedactFolder(folder, new[] { Environment.MachineName, Environment.UserName }.Where(s => !string.IsNullOrEmpty(s) && s.Length >= 3).ToArray());
                Directory.CreateDirectory(Path.GetDirectoryName(zip));
                // ZipFile.CreateFromDirectory throws when the destination already exists, so an
                // earlier file with the same name is removed first.
                if (File.Exists(zip)) File.Delete(zip);
                ZipFile.CreateFromDirectory(folder, zip);
                log.Log("Support package: " + zip + " (" + crashes + " crash records)");
            }
            finally { try { Directory.Delete(folder, true); } catch (Exception) { } }
        }
    }
}
