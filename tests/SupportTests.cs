/*
 * Tests building the support package, redacting secrets in copied files, and finding and
 * describing crash records. Each test lays out files in a TempFolder, calls the code under test,
 * and checks the exact text or bytes it leaves behind. Record builds crash-record text whose
 * trailing log section holds a password line, so the tests can check that crash records are
 * redacted as well.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;

namespace PrilaVia.Tests
{
    public class SupportTests
    {
        /// <summary>
        /// Builds a crash record from a header, a kind line and the given field lines. It then adds
        /// a last-log section whose quoted password value the redactor should replace.
        /// </summary>
        static string Record(string kind, params string[] fields)
        {
            return "MilelixDesk crash record\nkind: " + kind + "\n" + string.Join("\n", fields) + "\n--- last log lines ---\npassword = 'tail'\n";
        }

        [Fact]
        public void PackageHoldsReportLogsAndCrashRecordsWithSecretsTakenOut()
        {
            using (TempFolder t = new TempFolder())
            {
                string logs = Path.Combine(t.Path, "log");
                t.File("log/MilelixDesk_rCURRENT.log", "started\nconfig: password = 's3cret!' ok\n");
                t.File("log/crash/crash-1.txt", Record("panic", "location: src/a.rs:1:2"));
                string zip = Path.Combine(t.Path, "out", "support.zip");
                // The second log folder does not exist, and the archive is expected to hold
                // nothing from it. Take(1) passes on only the first crash folder that Folders
                // yields.
                DiagnosticForm.BuildSupportPackage("report body", new[] { logs, Path.Combine(t.Path, "none") },
                    MilelixCrashRecords.Folders(logs).Take(1), zip, new MaintenanceResult());
                using (ZipArchive archive = ZipFile.OpenRead(zip))
                {
                    Func<string, string> read = name =>
                    {
                        using (StreamReader r = new StreamReader(archive.GetEntry(name).Open())) return r.ReadToEnd();
                    };
                    // Entry names are switched to forward slashes and sorted ordinally, so the
                    // check holds whatever separator or entry order the archive uses. User logs go
                    // under logs/user/ and crash records under crash-records/.
                    Assert.Equal(new[] { "crash-records/crash-1.txt", "logs/user/MilelixDesk_rCURRENT.log", "report.txt" },
                        archive.Entries.Select(e => e.FullName.Replace('\\', '/')).OrderBy(n => n, StringComparer.Ordinal).ToArray());
                    Assert.Equal("report body", read("report.txt"));
                    // Only the quoted value after "password =" is replaced, its quotes included.
                    // The text around it on the line is kept.
                    Assert.Equal("started\nconfig: password = " + SupportRedactor.Mark + " ok\n", read("logs/user/MilelixDesk_rCURRENT.log"));
                    Assert.EndsWith("--- last log lines ---\npassword = " + SupportRedactor.Mark + "\n", read("crash-records/crash-1.txt"));
                }
            }
        }

        [Fact]
        public void RedactFolderReplacesSecretValuesAndExtraStringsOnly()
        {
            using (TempFolder t = new TempFolder())
            {
                // The expected result keeps CRLF endings and replaces the 2fa value with its
                // quotes. It leaves 'password' alone where it is only a value, cuts the key value
                // at the comma, and keeps api-key untouched.
                string toml = t.File("MilelixDesk2.toml", "[options]\r\n2fa = \"ABC DEF\"\r\napprove-mode = 'password'\r\nkey=xyz,other=1\r\napi-key = keep\r\n");
                string bom = Path.Combine(t.Path, "bom.txt");
                // The byte order mark must survive, while the extra string host-7 and the value
                // after "salt:" are both replaced.
                File.WriteAllBytes(bom, new byte[] { 0xEF, 0xBB, 0xBF }.Concat(Encoding.UTF8.GetBytes("user host-7 salt: abc")).ToArray());
                // A log copied while it is written: its last Persian character is cut.
                byte[] cut = Encoding.UTF8.GetBytes("سلام\npassword = 'رمز'\nپایان");
                File.WriteAllBytes(Path.Combine(t.Path, "cut.log"), cut.Take(cut.Length - 1).ToArray());
                byte[] binary = { 0, 1, 2, (byte)'p', (byte)'a' };
                File.WriteAllBytes(Path.Combine(t.Path, "b.bin"), binary);
                SupportRedactor.RedactFolder(t.Path, new[] { "host-7" });
                Assert.Equal("[options]\r\n2fa = " + SupportRedactor.Mark + "\r\napprove-mode = 'password'\r\nkey=" + SupportRedactor.Mark + ",other=1\r\napi-key = keep\r\n", File.ReadAllText(toml));
                Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }.Concat(Encoding.UTF8.GetBytes("user " + SupportRedactor.Mark + " salt: " + SupportRedactor.Mark)).ToArray(), File.ReadAllBytes(bom));
                // Expected bytes are the redacted text followed by the single lead byte left over
                // from the cut character, unchanged.
                Assert.Equal(Encoding.UTF8.GetBytes("سلام\npassword = " + SupportRedactor.Mark + "\nپایا").Concat(cut.Skip(cut.Length - 2).Take(1)).ToArray(), File.ReadAllBytes(Path.Combine(t.Path, "cut.log")));
                // A file with zero bytes is treated as binary and left exactly as it was.
                Assert.Equal(binary, File.ReadAllBytes(Path.Combine(t.Path, "b.bin")));
            }
        }

        [Fact]
        public void FindKeepsTheNewestRecentRecordsOfEveryFolder()
        {
            using (TempFolder t = new TempFolder())
            {
                string a = t.File("a/crash/crash-1.txt", Record("panic"));
                string b = t.File("b/crash/crash-2.txt", Record("signal", "signal: SIGSEGV"));
                string old = t.File("b/crash/crash-3.txt", Record("panic"));
                // crash-4.txt is empty and notes.txt does not follow the crash-N name. Both keep a
                // current write time, so only their content or name can exclude them.
                t.File("b/crash/crash-4.txt", "");
                t.File("b/crash/notes.txt", Record("panic"));
                DateTime now = DateTime.Now;
                File.SetLastWriteTime(a, now.AddHours(-2));
                File.SetLastWriteTime(b, now.AddHours(-1));
                // With a seven-day cutoff, a (2 hours old) and b (1 hour old) qualify, while
                // crash-3 at 40 days does not.
                File.SetLastWriteTime(old, now.AddDays(-40));
                KeyValuePair<string, string>[] folders =
                {
                    new KeyValuePair<string, string>("", Path.Combine(t.Path, "a", "crash")),
                    new KeyValuePair<string, string>("service-", Path.Combine(t.Path, "b", "crash")),
                    new KeyValuePair<string, string>("system-", Path.Combine(t.Path, "missing"))
                };
                // Expected order is newest first, b then a, and the missing third folder adds
                // nothing. The limit caps the count: 1 gives one record and 0 gives none.
                List<CrashRecordFile> found = MilelixCrashRecords.Find(folders, now.AddDays(-7), 10);
                Assert.Equal(new[] { b, a }, found.Select(r => r.Path).ToArray());
                Assert.Equal("service-", found[0].Origin);
                Assert.Single(MilelixCrashRecords.Find(folders, now.AddDays(-7), 1));
                Assert.Empty(MilelixCrashRecords.Find(folders, now.AddDays(-7), 0));
            }
        }

        [Fact]
        public void LineAndWhatDescribeEachKind()
        {
            // Line joins time, version, build, role name and description with separators. The
            // location path is reduced to its file name, main.rs.
            CrashRecordFile panic = MilelixCrashRecords.Parse(Record("panic", "time: 2026-01-02 03:04:05", "version: 1.2", "build: 57", "role: server", "location: src\\main.rs:42:7", "message: boom"));
            Assert.Equal("2026-01-02 03:04:05 · نسخه 1.2 (ساخت 57) · بخش میزبان (--server) · خطای داخلی برنامه (panic) در main.rs: boom", MilelixCrashRecords.Line(panic));
            // With module "<unknown>", What gives only the exception code, with no module or
            // offset.
            CrashRecordFile native = MilelixCrashRecords.Parse(Record("native-exception", "exception: 0xC0000005", "module: <unknown>", "offset: 0x10"));
            Assert.Equal("خطای 0xC0000005", MilelixCrashRecords.What(native));
            CrashRecordFile module = MilelixCrashRecords.Parse(Record("native-exception", "exception: 0xC0000005", "module: C:\\x\\flutter_windows.dll", "offset: 0x10"));
            // A module path is reduced to its file name and followed by the offset.
            Assert.Equal("خطای 0xC0000005 در flutter_windows.dll +0x10", MilelixCrashRecords.What(module));
            Assert.StartsWith("خرابی در موتور نمایش", MilelixCrashRecords.Advice(new List<CrashRecordFile> { module }));
            Assert.Equal("سیگنال SIGSEGV در نشانی 0x0", MilelixCrashRecords.What(MilelixCrashRecords.Parse(Record("signal", "signal: SIGSEGV", "address: 0x0"))));
            // A kind with no description of its own is returned as the kind text itself.
            Assert.Equal("oom", MilelixCrashRecords.What(MilelixCrashRecords.Parse(Record("oom"))));
            Assert.Equal("بخش نامعلوم", MilelixCrashRecords.RoleName(""));
        }
    }
}
