/*
 * Collects findings for button 1. Scan calls each source in a fixed order through Source, which
 * reports progress, runs the source and turns any exception into a warning result, so the later
 * sources still run. Every source writes into the same DiagnosticScan: it adds DiagnosticResult
 * rows to Results and free evidence text to Report. FindInstalledApplicationsStrict reads the
 * uninstall registrations, and the install and removal steps use the same list. ParseRoutes turns
 * the output of route print -4 into RouteEntry rows for the local-filter evidence. ServiceProfiles
 * and ServiceLogFolders build the Roaming and log paths of the service profiles.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace PrilaVia
{
    /// <summary>The check of button 1: one DiagnosticResult per finding, from each source in turn.</summary>
    internal static class DiagnosticEngine
    {
        /// <summary>
        /// Relative to the hive root. FindInstalledApplicationsStrict opens it in both hives and
        /// both views, and also copies it into each entry's SubKey and RegistryPath.
        /// </summary>
        internal const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        /// <summary>
        /// Accepts a display name that starts with either word, in any case, followed by whitespace
        /// or the end. "MilelixDesk" and "milelixdesk 5.1" match; "MilelixDeskTools" and "My
        /// MilelixDesk" do not.
        /// </summary>
        static readonly Regex ProductName = new Regex(@"^(?:MilelixDesk|dorsandesk)(?:\s|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Text passed to MilelixCrashRecords.Finding together with the seven-day cutoff that
        /// Crashes applies.
        /// </summary>
        internal const string CrashWindow = "در هفت روز گذشته";

        /// <summary>
        /// The Roaming folders of the service profiles that MilelixAppConfig.Locations walks: LocalService,
        /// systemprofile (the real System32 one) and its 32-bit twin.
        /// </summary>
        internal static List<string> ServiceProfiles()
        {
            // GetFolderPath returns an empty string when the folder cannot be resolved. In that
            // case no profile is listed, and ServiceLogFolders then returns an empty list.
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            if (string.IsNullOrWhiteSpace(windows)) return new List<string>();
            // A 32-bit process on 64-bit Windows has System32 redirected to SysWOW64, so it needs
            // the Sysnative alias to reach the real System32. In every other case System32 already
            // is the native folder. On 32-bit Windows the SysWOW64 path below does not exist, and
            // ServiceLogFolders drops it as it drops any missing folder.
            string system32 = Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess ? "Sysnative" : "System32";
            return new List<string>
            {
                Path.Combine(windows, "ServiceProfiles", "LocalService", "AppData", "Roaming"),
                Path.Combine(windows, system32, "config", "systemprofile", "AppData", "Roaming"),
                Path.Combine(windows, "SysWOW64", "config", "systemprofile", "AppData", "Roaming")
            };
        }

        /// <summary>The MilelixDesk log folders of the service profiles that exist.</summary>
        internal static List<string> ServiceLogFolders()
        {
            // Keeps the profile order of ServiceProfiles and drops each log folder that does not
            // exist.
            return ServiceProfiles().Select(p => Path.Combine(p, "MilelixDesk", "log")).Where(Directory.Exists).ToList();
        }

        /// <summary>
        /// The uninstall registrations of MilelixDesk in HKLM and HKCU, 64- and 32-bit views, whose
        /// display name is the product's own. A key seen through two views is listed once.
        /// </summary>
        internal static List<MilelixInstallationInfo> FindInstalledApplicationsStrict()
        {
            // Walks HKLM and then HKCU, each through the 64-bit view and then the 32-bit view, so
            // the list comes out in that order.
            List<MilelixInstallationInfo> found = new List<MilelixInstallationInfo>();
            foreach (RegistryHive hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
                foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
                {
                    // 32-bit Windows has a single registry view, so reading the 64-bit view there
                    // would list the same keys a second time.
                    if (view == RegistryView.Registry64 && !Environment.Is64BitOperatingSystem) continue;
                    using (RegistryKey root = RegistryKey.OpenBaseKey(hive, view))
                    using (RegistryKey uninstall = root.OpenSubKey(UninstallKey))
                    {
                        // A hive without the uninstall key is skipped rather than treated as an
                        // error.
                        if (uninstall == null) continue;
                        foreach (string name in uninstall.GetSubKeyNames())
                            using (RegistryKey k = uninstall.OpenSubKey(name))
                            {
                                // A subkey that cannot be opened gives null, and a missing or
                                // non-string DisplayName gives an empty name. Both are skipped
                                // before the name test.
                                string display = k == null ? null : (k.GetValue("DisplayName") as string ?? "").Trim();
                                if (string.IsNullOrEmpty(display) || !ProductName.IsMatch(display)) continue;
                                // A label for reports, for example
                                // HKLM32\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{name}
                                // for a key read through the 32-bit view of HKLM.
                                string path = (hive == RegistryHive.LocalMachine ? "HKLM" : "HKCU") + (view == RegistryView.Registry64 ? "64" : "32") + "\\" + UninstallKey + "\\" + name;
                                // WindowsInstaller is true only when the value converts to 1. A
                                // missing value falls back to 0 and reads as false.
                                MilelixInstallationInfo info = new MilelixInstallationInfo
                                {
                                    RegistryPath = path, Hive = hive, View = view, SubKey = UninstallKey + "\\" + name, KeyName = name,
                                    DisplayName = display,
                                    DisplayVersion = k.GetValue("DisplayVersion") as string,
                                    InstallLocation = k.GetValue("InstallLocation") as string,
                                    UninstallString = k.GetValue("UninstallString") as string,
                                    QuietUninstallString = k.GetValue("QuietUninstallString") as string,
                                    DisplayIcon = k.GetValue("DisplayIcon") as string,
                                    WindowsInstaller = Convert.ToInt32(k.GetValue("WindowsInstaller", 0), CultureInfo.InvariantCulture) == 1
                                };
                                // HKCU and a 32-bit machine show one key through both views.
                                if (!found.Any(f => f.Hive == hive && string.Equals(f.KeyName, name, StringComparison.OrdinalIgnoreCase)
                                        && (hive == RegistryHive.CurrentUser || !Environment.Is64BitOperatingSystem)))
                                    found.Add(info);
                            }
                    }
                }
            // On 64-bit Windows the two HKLM views are separate keys, so a key name found under
            // both is kept twice, and Installations then reports several installations. In HKCU,
            // or on 32-bit Windows, a name already listed for that hive is not added again.
            return found;
        }

        /// <summary>
        /// Runs every source; a source that fails is reported as its own result and the scan goes on.
        /// report takes (percent, text) for the progress bar.
        /// </summary>
        internal static DiagnosticScan Scan(Action<int, string> report, MaintenanceResult log)
        {
            // The percentages 5, 15, 25, 40, 80 and 90 are shown before each source starts, and
            // 100 after the last one. report is called on whatever thread runs Scan; in OnRun that
            // is a thread-pool thread from Task.Run.
            DiagnosticScan scan = new DiagnosticScan();
            Source(scan, log, report, 5, "نسخه\u200Cهای نصب\u200Cشده", () => Installations(scan));
            Source(scan, log, report, 15, "سرویس", () => Service(scan, log));
            Source(scan, log, report, 25, "DNS", () => Dns(scan));
            Source(scan, log, report, 40, "فیلتر محلی و دسترسی به سرور", () => LocalFilter(scan, log));
            Source(scan, log, report, 80, "خرابی\u200Cهای ثبت\u200Cشده", () => Crashes(scan));
            Source(scan, log, report, 90, MilelixIncomingLimits.Stage, () => Incoming(scan, log));
            report(100, "بررسی تمام شد.");
            // Writes one log line listing every result's level, action and title, in the order the
            // sources added them.
            log.Log("Scan: " + scan.Results.Count + " results; " + string.Join(" | ", scan.Results.Select(r => r.Level + " " + r.ActionKind + " " + r.Title).ToArray()));
            return scan;
        }

        /// <summary>
        /// The progress text is sent before read, so the bar names the source while it runs.
        /// Results a source added before it threw stay in the scan next to the failure row.
        /// </summary>
        static void Source(DiagnosticScan scan, MaintenanceResult log, Action<int, string> report, int percent, string name, Action read)
        {
            report(percent, "بررسی " + name + "…");
            try { read(); }
            catch (Exception ex)
            {
                // The full exception goes to the log; the result's Finding carries only the
                // innermost exception's message.
                log.Log("Scan source " + name + " failed: " + ex);
                scan.Results.Add(new DiagnosticResult
                {
                    Title = "بررسی " + name + " انجام نشد",
                    Level = DiagnosticLevel.Warning,
                    Finding = ex.GetBaseException().Message,
                    Solution = "ابزار را با دسترسی مدیر دوباره اجرا کنید؛ اگر تکرار شد، بستهٔ پشتیبانی را بفرستید."
                });
            }
        }

        /// <summary>
        /// Exactly one registration adds nothing. None adds an error offering the installer
        /// download. Two or more add an error that lists each name and version and asks for removal
        /// followed by reinstall.
        /// </summary>
        static void Installations(DiagnosticScan scan)
        {
            List<MilelixInstallationInfo> all = FindInstalledApplicationsStrict();
            if (all.Count == 0)
                scan.Results.Add(new DiagnosticResult
                {
                    Title = "درسان\u200Cدسک نصب نیست",
                    Level = DiagnosticLevel.Error,
                    Finding = "هیچ نسخهٔ ثبت\u200Cشده\u200Cای از درسان\u200Cدسک روی این رایانه پیدا نشد.",
                    Solution = "درسان\u200Cدسک را دریافت و نصب کنید (" + MilelixButtonNumbers.Ref(MilelixButtonId.Reinstall) + ").",
                    ActionKind = DiagnosticActionKind.DownloadMilelixDeskInstaller
                });
            else if (all.Count > 1)
                scan.Results.Add(new DiagnosticResult
                {
                    Title = "چند نسخهٔ درسان\u200Cدسک نصب است",
                    Level = DiagnosticLevel.Error,
                    Finding = UnifiedSummary.Fa(all.Count) + " نسخه ثبت شده است: " + string.Join("، ", all.Select(i => i.DisplayName + " " + i.DisplayVersion).ToArray()),
                    Solution = "همهٔ نسخه\u200Cها حذف و نسخهٔ جدید نصب شود (" + MilelixButtonNumbers.Ref(MilelixButtonId.FullUninstall) + " و سپس " + MilelixButtonNumbers.Ref(MilelixButtonId.Reinstall) + ").",
                    ActionKind = DiagnosticActionKind.CleanupRegistry
                });
        }

        static void Service(DiagnosticScan scan, MaintenanceResult log)
        {
            string executable = new NativeMilelixServiceSetup(log.Log).FindExecutable(false);
            // Only an installed program can have a service to repair.
            if (executable == null) return;
            MilelixServiceRecord service = new NativeMilelixServiceRepair(log).Read();
            // The service counts as healthy only when it exists and its State is exactly "Running"
            // by ordinal comparison. Any other state, or no service at all, adds one error whose
            // finding quotes the state or says the service is missing.
            if (service.Exists && service.State == "Running") return;
            scan.Results.Add(new DiagnosticResult
            {
                Title = "سرویس درسان\u200Cدسک اجرا نیست",
                Level = DiagnosticLevel.Error,
                Finding = service.Exists ? "سرویس در وضعیت «" + service.State + "» است." : "سرویس درسان\u200Cدسک نصب نشده است.",
                Solution = "سرویس نصب، خودکار و اجرا شود؛ بدون سرویس کسی نمی\u200Cتواند به این رایانه وصل شود.",
                ActionKind = DiagnosticActionKind.RepairService
            });
        }

        static void Dns(DiagnosticScan scan)
        {
            // MilelixDnsProbe.Scan does the lookups. Only an unhealthy scan adds a result. Its
            // finding joins each system answer as "host: addresses", or "host: error" when no
            // address came back.
            MilelixDnsScan dns = MilelixDnsProbe.Scan();
            if (dns.Healthy) return;
            scan.Results.Add(new DiagnosticResult
            {
                Title = "نام سرورها درست تبدیل نمی\u200Cشود (DNS)",
                Level = DiagnosticLevel.Error,
                Finding = string.Join("؛ ", dns.SystemAnswers.Select(a => a.Host + ": " + (a.Addresses.Length > 0 ? string.Join(", ", a.Addresses) : a.Error)).ToArray()),
                Solution = "DNS بررسی و اصلاح شود (" + MilelixButtonNumbers.Ref(MilelixButtonId.CheckDns) + ").",
                ActionKind = DiagnosticActionKind.CheckDns
            });
        }

        static void LocalFilter(DiagnosticScan scan, MaintenanceResult log)
        {
            // Facts about the local filter are gathered first, then the app endpoints are probed.
            // Classify uses both, plus the HTTPS facts, to name one ReachBlock.
            LocalFilterFacts facts = NativeLocalFilter.Collect(log.Log);
            List<ReachProbe> app = NativeServerReach.ProbeAll(MilelixNetworkSettings.AppEndpoints());
            ReachBlock block = MilelixLocalFilter.Classify(app, facts.Https, facts);
            log.Log("LocalFilter: app " + string.Join("; ", app.Select(p => p.Detail).ToArray()) + "; block=" + block);
            // The evidence text, including the parsed routes, goes into Report before the healthy
            // case returns. The saved report therefore carries it even when nothing is blocked.
            scan.Report.Add(MilelixLocalFilter.EvidenceText(facts, DefaultRoutes(log), block, app));
            if (block == ReachBlock.None) return;
            DiagnosticResult r = new DiagnosticResult
            {
                Title = "دسترسی به سرورهای درسان\u200Cدسک",
                Level = MilelixLocalFilter.Level(block),
                Finding = MilelixLocalFilter.Finding(block, facts, app),
                Solution = MilelixLocalFilter.Steps(block, facts),
                ActionKind = block == ReachBlock.LocalFilter ? DiagnosticActionKind.FirewallSettings
                    : block == ReachBlock.DataCenterBlocked ? DiagnosticActionKind.ProxySettings
                    : block == ReachBlock.ServerRefused ? DiagnosticActionKind.None
                    : DiagnosticActionKind.NetworkSettings
            };
            // The comment on OnlyHttpsWorks asks for the explicit second line whenever it holds.
            if (MilelixLocalFilter.OnlyHttpsWorks(app, facts.Https))
            {
                // The verdict line and its steps are placed below the classified finding and
                // solution, each after a newline, so one result carries both.
                r.Finding += "\n" + MilelixLocalFilter.VerdictLine(facts);
                r.Solution += "\n" + MilelixLocalFilter.VerdictSteps(facts);
            }
            scan.Results.Add(r);
        }

        /// <summary>The routes `route print -4` shows; none when it cannot run.</summary>
        static List<RouteEntry> DefaultRoutes(MaintenanceResult log)
        {
            // Any failure to run the command or parse its output is logged and gives an empty
            // route list. The evidence text is still built, only without routes.
            try
            {
                CommandResult r = NativeServerReach.RunPartial(NativeServerReach.System32("route.exe"), "print -4", 10000);
                return ParseRoutes(r.Output);
            }
            catch (Exception ex) { log.Log("Routes: " + ex.GetBaseException().Message); return new List<RouteEntry>(); }
        }

        /// <summary>
        /// The rows of `route print -4`: active rows are "destination mask gateway interface metric",
        /// persistent rows "destination mask gateway metric".
        /// </summary>
        internal static List<RouteEntry> ParseRoutes(string output)
        {
            List<RouteEntry> routes = new List<RouteEntry>();
            bool persistent = false;
            // Null output is read as empty and gives no routes. Splitting on \n and then trimming
            // also strips the \r of Windows line ends.
            foreach (string raw in (output ?? "").Split('\n'))
            {
                string line = raw.Trim();
                // A section header sets the flag for every row below it until the next header. The
                // header line itself has too few cells and is skipped by the check below.
                if (line.StartsWith("Persistent Routes", StringComparison.OrdinalIgnoreCase)) persistent = true;
                else if (line.StartsWith("Active Routes", StringComparison.OrdinalIgnoreCase)) persistent = false;
                string[] cells = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (cells.Length < 4 || !IsAddress(cells[0]) || !IsAddress(cells[1])) continue;
                int metric;
                // NumberStyles.None accepts digits only, so a last cell holding a sign, a word or
                // separators skips the row.
                if (!int.TryParse(cells[cells.Length - 1], NumberStyles.None, CultureInfo.InvariantCulture, out metric)) continue;
                routes.Add(new RouteEntry { Destination = cells[0], Mask = cells[1], Metric = metric, Persistent = persistent, Text = string.Join(" ", cells) + (persistent ? " (persistent)" : "") });
            }
            return routes;
        }

        /// <summary>
        /// Exactly three dots are required because IPAddress.TryParse also accepts short forms such
        /// as "10.1", as well as IPv6 text. Words such as column headings fail the parse.
        /// </summary>
        static bool IsAddress(string s) { System.Net.IPAddress a; return s.Count(c => c == '.') == 3 && System.Net.IPAddress.TryParse(s, out a); }

        static void Crashes(DiagnosticScan scan)
        {
            // Finds records in the folders MilelixCrashRecords.Folders derives from the user log
            // folder, newer than seven days before the current local time. If none are found, no
            // result is added.
            List<CrashRecordFile> records = MilelixCrashRecords.Find(
                MilelixCrashRecords.Folders(MilelixCrashRecords.UserLogFolder()), DateTime.Now.AddDays(-7), 50);
            if (records.Count == 0) return;
            scan.Results.Add(new DiagnosticResult
            {
                Title = "خرابی\u200Cهای ثبت\u200Cشدهٔ درسان\u200Cدسک",
                Level = DiagnosticLevel.Warning,
                Finding = MilelixCrashRecords.Finding(records, CrashWindow),
                Solution = MilelixCrashRecords.Advice(records)
            });
        }

        static void Incoming(DiagnosticScan scan, MaintenanceResult log)
        {
            // A detection error and the found limits are handled independently. The error adds one
            // warning, each limit adds its own result, and a combined text goes to Report only
            // when at least one limit exists.
            MilelixIncomingLimits.Detection d = MilelixIncomingLimits.Detect(new NativeIncomingOps(log));
            if (d.Error != null)
                scan.Results.Add(new DiagnosticResult { Title = MilelixIncomingLimits.Stage, Level = DiagnosticLevel.Warning, Finding = d.Error, Solution = "بستهٔ پشتیبانی را بفرستید." });
            foreach (IncomingLimit l in d.Limits)
                scan.Results.Add(new DiagnosticResult
                {
                    Title = "محدودیت اتصال ورودی: " + l.Title,
                    Level = l.Level,
                    Finding = l.What + " " + l.Effect,
                    Solution = MilelixIncomingLimits.RowSolution(l, d.Ui)
                });
            if (d.Limits.Count > 0) scan.Report.Add(MilelixIncomingLimits.AllTogether(d.Ui, d.Limits.Count));
        }
    }
}
