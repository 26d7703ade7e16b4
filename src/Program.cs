/*
 * Gathers facts about local traffic filtering, builds the Persian summary line, finds and edits a
 * TOML settings file, and holds the adapter-check data and the entry point. Collect starts three
 * slow reads on background tasks, does four quicker reads on the calling thread, then waits for
 * the tasks within one shared budget. The settings code first lists every existing copy of the
 * file under the service and user profiles. Decode turns a copy into text and reports whether it
 * was sealed, so Encode can write it back the same way with the same 32-byte key. GetOption and
 * SetOption touch only lines of the [options] table and leave the rest of the text as written.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Globalization;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Net;
using System.Net.NetworkInformation;
using Microsoft.Win32;
using Chaos.NaCl;
using System.Management;

namespace PrilaVia
{
    static class NativeLocalFilter
    {
        /// <summary>
        /// 15 s is less than the 18 s that Collect waits in total, so a stalled netsh can report
        /// its own "netsh timed out" note before Collect gives up with the plain "timed out".
        /// </summary>
        internal const int WfpTimeoutMs = 15000;

        // The security product, firewall filter and HTTPS reads run side by side
        // and share one 18 s budget. A read that does not finish in time leaves
        // its default value in place.
        internal static LocalFilterFacts Collect(Action<string> log)
        {
            // The budget counts from here, so it also covers the synchronous reads done on this
            // thread.
            Stopwatch watch = Stopwatch.StartNew();
            LocalFilterFacts f = new LocalFilterFacts();
            // LongRunning asks for a dedicated thread, since each of these reads can block for
            // seconds.
            Task<List<string>> sec = Task.Factory.StartNew<List<string>>(
                delegate { return NativeServerReach.SecurityProducts(log); },
                TaskCreationOptions.LongRunning);
            Task<LocalFilterFacts> wfp = Task.Factory.StartNew<LocalFilterFacts>(
                delegate { return NativeLocalFilter.Wfp(log); },
                TaskCreationOptions.LongRunning);
            Task<List<ReachProbe>> https = Task.Factory.StartNew<List<ReachProbe>>(
                delegate
                {
                    return NativeServerReach.ProbeAll(MilelixNetworkSettings.HttpsTargets
                        .Select(delegate(string t)
                        {
                            // Targets are "host:port", e.g. "example.org:443" gives Host
                            // "example.org" and Port 443. A target with no colon makes Substring
                            // throw, which faults the task, so Https keeps its default.
                            int colon = t.LastIndexOf(':');
                            return new ReachEndpoint
                            {
                                Host = t.Substring(0, colon),
                                Port = int.Parse(t.Substring(colon + 1), CultureInfo.InvariantCulture),
                                Source = "https"
                            };
                        })
                        .ToList());
                },
                TaskCreationOptions.LongRunning);
            // These four reads run while the three tasks proceed, and their time comes out of the
            // same 18 s.
            f.VpnProxyServices = NativeLocalFilter.Services(log);
            f.VpnProxyPrograms = NativeLocalFilter.Programs(log);
            bool enumerated;
            string enumThrew;
            f.VpnAdapters = NativeServerReach.VpnAdapters(null, out enumerated, out enumThrew);
            f.Proxy = NativeServerReach.ProxyText();
            // Each wait gets only what is left of the 18 s. If 12 s have passed, the first wait
            // gets at most 6 s, and if that task uses 5 of them the next gets at most 1 s. Wait
            // throws when a task faulted, and the catch treats that the same as being late.
            Func<Task, bool> waiting = delegate(Task t)
            {
                try
                {
                    return t.Wait(Math.Max(0, 18000 - (int)watch.ElapsedMilliseconds));
                }
                catch (Exception)
                {
                    return false;
                }
            };
            // Result is read only after a successful finish; otherwise the default stays in f.
            if (waiting(sec) && sec.Status == TaskStatus.RanToCompletion)
                f.SecurityProducts = sec.Result;
            if (waiting(https) && https.Status == TaskStatus.RanToCompletion)
                f.Https = https.Result;
            // A late or failed firewall read leaves WfpRead and WfpProviders at their defaults,
            // with the note "timed out".
            if (waiting(wfp) && wfp.Status == TaskStatus.RanToCompletion)
            { f.WfpRead = wfp.Result.WfpRead; f.WfpProviders = wfp.Result.WfpProviders; f.WfpNote = wfp.Result.WfpNote; }
            else
                f.WfpNote = "timed out";
            // Includes the time spent waiting, so it can exceed the time any single read took.
            f.Ms = watch.ElapsedMilliseconds;
            log("LocalFilter: security=" + f.SecurityProducts.Count + " wfp=" + f.WfpProviders.Count
                + " services=" + f.VpnProxyServices.Count + " programs=" + f.VpnProxyPrograms.Count
                + " adapters=" + f.VpnAdapters.Count + " https_ok=" + f.Https.Count(delegate(ReachProbe p) { return p.Ok; })
                + " ms=" + f.Ms);
            return f;
        }

        /// <summary>
        /// netsh writes the firewall state as XML to a temp file, and ThirdPartyProviders reads the
        /// provider list from it. WfpRead becomes true only after that parse succeeds.
        /// </summary>
        static LocalFilterFacts Wfp(Action<string> log)
        {
            LocalFilterFacts f = new LocalFilterFacts();
            // A fresh GUID in the name keeps two runs from sharing or overwriting one file.
            string path = Path.Combine(Path.GetTempPath(), "milelix-wfp-" + Guid.NewGuid().ToString("N") + ".xml");
            try
            {
                CommandResult r = NativeServerReach.RunPartial(NativeServerReach.System32("netsh.exe"), "wfp show state file=\"" + path + "\"", WfpTimeoutMs);
                if (r.TimedOut) { f.WfpNote = "netsh timed out"; return f; }
                if (!File.Exists(path)) { f.WfpNote = "netsh wrote no file (exit " + r.ExitCode.ToString(CultureInfo.InvariantCulture) + ")"; return f; }
                // The true argument makes the reader detect the encoding from a byte-order mark.
                using (StreamReader reader = new StreamReader(path, true))
                    f.WfpProviders = MilelixLocalFilter.ThirdPartyProviders(reader);
                f.WfpRead = true;
            }
            catch (Exception ex) { f.WfpNote = ex.GetBaseException().Message; log("LocalFilter: wfp " + f.WfpNote); }
            finally { try { if (File.Exists(path)) File.Delete(path); } catch (Exception) { } }
            return f;
        }

        /// <summary>
        /// Lists running services whose name or display name VpnProxyName accepts, each as "Display
        /// [Name]". On any error the entries found so far are still returned.
        /// </summary>
        static List<string> Services(Action<string> log)
        {
            List<string> names = new List<string>();
            try
            {
                using (ManagementObjectSearcher s = new ManagementObjectSearcher("root\\cimv2", "SELECT Name, DisplayName FROM Win32_Service WHERE State = 'Running'"))
                {
                    // Caps the WMI query at 8 s so one slow provider cannot use up Collect's whole
                    // budget.
                    s.Options.Timeout = TimeSpan.FromSeconds(8);
                    using (ManagementObjectCollection rows = s.Get())
                    foreach (ManagementObject o in rows)
                        using (o)
                        {
                            string name = Convert.ToString(o["Name"], CultureInfo.InvariantCulture);
                            string display = Convert.ToString(o["DisplayName"], CultureInfo.InvariantCulture);
                            if (MilelixLocalFilter.VpnProxyName(name, display)) names.Add(display + " [" + name + "]");
                        }
                }
            }
            catch (Exception ex) { log("LocalFilter: services " + ex.GetBaseException().Message); }
            // Case-insensitive dedupe, so one service is listed once.
            return names.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Lists matching running processes as "name.exe". ProcessName has no extension, so ".exe"
        /// is appended.
        /// </summary>
        static List<string> Programs(Action<string> log)
        {
            List<string> names = new List<string>();
            try
            {
                // Each process has its own try, because a process can exit or refuse access while
                // it is being read. That skips the one entry without stopping the scan.
                foreach (Process p in Process.GetProcesses())
                    using (p)
                        try
                        {
                            if (MilelixLocalFilter.VpnProxyName(p.ProcessName, "")) names.Add(p.ProcessName + ".exe");
                        }
                        catch (Exception) { }
            }
            catch (Exception ex) { log("LocalFilter: processes " + ex.GetBaseException().Message); }
            // Two instances of one program collapse to one entry, and the list is sorted
            // case-insensitively.
            return names.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(delegate(string x) { return x; }, StringComparer.OrdinalIgnoreCase).ToList();
        }
    }


    /// <summary>The one-line summary shown under the repair results.</summary>
    static class UnifiedSummary
    {
        /// <summary>Eastern Arabic digits for every number in Persian text.</summary>
        internal static string Fa(int n)
        {
            // Invariant culture keeps the minus sign ASCII. Only the digits are mapped, so -12
            // becomes "-۱۲".
            char[] digits = n.ToString(CultureInfo.InvariantCulture).ToCharArray();
            for (int i = 0; i < digits.Length; i++)
            {
                // Adds the digit's offset to '۰' (U+06F0), so '7' becomes U+06F7.
                if (digits[i] >= '0' && digits[i] <= '9')
                    digits[i] = (char)('۰' + (digits[i] - '0'));
            }
            return new string(digits);
        }

        /// <summary>Three outcomes. Problems and notes are reported apart.</summary>
        internal static string Text(int repairs, int problems, int notes, out SummaryTone tone)
        {
            // Negative counts are clamped to zero, so they never print a minus sign or pick the
            // wrong branch.
            repairs = Math.Max(0, repairs);
            problems = Math.Max(0, problems);
            notes = Math.Max(0, notes);
            string done = repairs > 0 ? Fa(repairs) + " مورد خودکار اصلاح شد" : "";
            string naming = Fa(notes) + " نکته برای بررسی در جدول آمده است (ردیف\u200Cهای «نیازمند بررسی»).";
            // Healthy needs zero problems and zero notes; repairs alone never change the tone. For
            // example, Text(3,0,0) is Healthy and adds the repair clause.
            if (problems == 0 && notes == 0)
            {
                tone = SummaryTone.Healthy;
                return "همه\u200Cچیز سالم است." + (repairs > 0 ? " " + done + "." : "")
                    + "\r\nنتیجه و گزارش روی میزکار ذخیره شد.";
            }
            // Reaching here means notes > 0, so the line naming the notes is always added.
            if (problems == 0)
            {
                tone = SummaryTone.Notes;
                return "مشکلی پیدا نشد" + (repairs > 0 ? "؛ " + done : "") + ".\r\n" + naming;
            }
            // For example, Text(2,1,3) gives Problems and mentions one problem, two repairs and
            // three further notes. The notes clause is left out when notes is 0.
            tone = SummaryTone.Problems;
            return Fa(problems) + " مشکل پیدا شد"
                + (repairs > 0 ? "؛ " + done : "")
                + (notes > 0 ? "؛ " + Fa(notes) + " نکتهٔ دیگر هم برای بررسی هست" : "")
                + ".\r\nراه\u200Cحل هر مورد در جدول و «گزارش نتیجه» آمده است.";
        }

        /// <summary>Counts for the summary line: repair warnings and scan errors are
        /// problems, scan warnings are notes.</summary>
        internal static void Count(UnifiedOutcome o, out int problems, out int notes)
        {
            // Both out values are set before the null check, so a null outcome yields 0 and 0.
            problems = 0;
            notes = 0;
            if (o == null) return;
            // Both repair warnings and the outcome's Warnings count as problems.
            problems = o.RepairWarnings.Count + o.Warnings.Count;
            if (o.Scan == null) return;
            foreach (DiagnosticResult r in o.Scan.Results)
            {
                // Levels other than Error and Warning are not counted.
                if (r.Level == DiagnosticLevel.Error) problems += 1;
                else if (r.Level == DiagnosticLevel.Warning) notes += 1;
            }
        }
    }


    /// <summary>
    /// One existing copy of the settings file. Service is true for copies under the service
    /// profiles and false for user profiles. Label is the Persian text shown for it.
    /// </summary>
    sealed class AppConfigLocation
    {
        internal string Path;
        internal string Label;
        internal bool Service;
    }

    static class MilelixAppConfig
    {
        internal const string FileName = "MilelixDesk2.toml";
        /// <summary>
        /// A 16-byte ASCII prefix that Encode writes and Decode checks to mark a sealed file.
        /// </summary>
        internal static readonly byte[] EncryptedMark = Encoding.ASCII.GetBytes("DORSANDESKCFG00\n");
        static readonly byte[] ZeroNonce = new byte[24];
        /// <summary>
        /// Matches an [options] header with the name bare, double-quoted or single-quoted,
        /// optionally followed by a comment. AnyHeader matches any line starting with '[', so
        /// [[array]] headers also end the table.
        /// </summary>
        static readonly Regex TableHeader = new Regex(@"^\s*\[\s*(?:options|""options""|'options')\s*\]\s*(?:#.*)?$", RegexOptions.CultureInvariant);
        static readonly Regex AnyHeader = new Regex(@"^\s*\[", RegexOptions.CultureInvariant);
        /// <summary>
        /// Matches options defined at the root as a dotted key or a whole value, e.g. options.x = 1
        /// or options = {...}. Parse rejects both layouts.
        /// </summary>
        static readonly Regex RootOptions = new Regex(@"^\s*(?:options|""options""|'options')\s*(?:=|\.)", RegexOptions.CultureInvariant);

        /// <summary>
        /// Returns only files that exist, in this order: the service profiles, then the current
        /// user, then each folder under usersRoot.
        /// </summary>
        internal static List<AppConfigLocation> Locations(string windows, string usersRoot, string currentAppData,
            bool sysnative = false)
        {
            List<AppConfigLocation> result = new List<AppConfigLocation>();
            Action<string, string, bool> add = delegate(string dir, string label, bool service)
            {
                if (string.IsNullOrWhiteSpace(dir)) return;
                string file = Path.Combine(dir, FileName);
                // Paths are compared ignoring case and the first one wins. Because the current
                // user is added before the per-user scan, that copy keeps the "current user"
                // label.
                if (result.Any(delegate(AppConfigLocation l) { return string.Equals(l.Path, file, StringComparison.OrdinalIgnoreCase); })) return;
                if (SafeExists(file))
                    result.Add(new AppConfigLocation { Path = file, Label = label, Service = service });
            };
            // Appends the app's config folder to a roaming AppData folder.
            Func<string, string> roaming = delegate(string dir) { return Path.Combine(dir, "MilelixDesk", "config"); };
            if (!string.IsNullOrWhiteSpace(windows))
            {
                // The service profiles, including the 32-bit twin on 64-bit Windows.
                // [sysnative] is the real 64-bit System32 from a 32-bit process.
                List<KeyValuePair<string, string>> profiles = new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>(Path.Combine(windows, "ServiceProfiles", "LocalService", "AppData", "Roaming"), "سرویس (LocalService)"),
                    new KeyValuePair<string, string>(Path.Combine(windows, sysnative ? "Sysnative" : "System32", "config", "systemprofile", "AppData", "Roaming"), "سرویس (systemprofile)"),
                    new KeyValuePair<string, string>(Path.Combine(windows, "SysWOW64", "config", "systemprofile", "AppData", "Roaming"), "سرویس ۳۲ بیتی (SysWOW64 systemprofile)")
                };
                // Each service profile adds its own file, plus one under each subfolder of its
                // users directory; all of them are marked Service.
                foreach (KeyValuePair<string, string> p in profiles)
                {
                    string profile = roaming(p.Key);
                    add(profile, p.Value, true);
                    foreach (string user in SafeDirectories(Path.Combine(profile, "users")))
                        add(user, p.Value + " — کاربر " + Path.GetFileName(user), true);
                }
            }
            if (!string.IsNullOrWhiteSpace(currentAppData))
                add(roaming(currentAppData), "کاربر فعلی", false);
            // usersRoot is the folder that holds the profiles, so each child's AppData\Roaming is
            // checked.
            foreach (string user in SafeDirectories(usersRoot))
                add(roaming(Path.Combine(user, "AppData", "Roaming")), "کاربر " + Path.GetFileName(user), false);
            return result;
        }

        internal static List<AppConfigLocation> SystemLocations()
        {
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            string currentAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string usersRoot = null;
            try
            {
                string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                // For example, C:\Users\name gives C:\Users as usersRoot. On failure usersRoot
                // stays null and the per-user scan finds nothing.
                if (!string.IsNullOrWhiteSpace(profile)) usersRoot = Path.GetDirectoryName(profile);
            }
            catch (Exception) { }
            // Sysnative is needed only by a 32-bit process on 64-bit Windows, where the file
            // system redirector points System32 at SysWOW64.
            return Locations(windows, usersRoot, currentAppData, Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess);
        }

        static bool SafeExists(string path)
        {
            try { return File.Exists(path); } catch (Exception) { return false; }
        }

        static IEnumerable<string> SafeDirectories(string root)
        {
            // A blank or missing root, or any error, gives an empty list, so callers need no
            // checks of their own.
            if (string.IsNullOrWhiteSpace(root)) return new string[0];
            try
            {
                if (!Directory.Exists(root)) return new string[0];
                // A junction or symlink could send this read anywhere on the disk.
                return Directory.GetDirectories(root).Where(delegate(string d) { return !MilelixDataFiles.IsLink(d); }).ToArray();
            }
            catch (Exception) { return new string[0]; }
        }

        /// <summary>The first 32 bytes of the machine GUID, zero padded.</summary>
        internal static byte[] KeyFrom(string machineGuid)
        {
            // A 36-character GUID string contributes only its first 32 bytes; a shorter string
            // leaves the rest of the key at zero.
            byte[] ascii = Encoding.UTF8.GetBytes(machineGuid ?? "");
            byte[] key = new byte[32];
            Array.Copy(ascii, key, Math.Min(32, ascii.Length));
            return key;
        }

        /// <summary>The key derived from HKLM\SOFTWARE\Microsoft\Cryptography\MachineGuid.</summary>
        internal static byte[] MachineKey()
        {
            // On 64-bit Windows the 64-bit view is opened explicitly, so a 32-bit process does not
            // read the redirected registry view.
            RegistryView view = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Default;
            using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
            using (RegistryKey key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
            {
                string guid = key == null ? null : key.GetValue("MachineGuid") as string;
                // A missing key or value throws, so no key is ever built from an absent GUID.
                if (string.IsNullOrWhiteSpace(guid))
                    throw new IOException("شناسهٔ رایانه (MachineGuid) خوانده نشد.");
                return KeyFrom(guid);
            }
        }

        /// <summary>The stored file is zstd, then XSalsa20-Poly1305 with a zero nonce.
        /// A payload that does not open is read as plain UTF-8.</summary>
        internal static string Decode(byte[] file, byte[] key, out bool encrypted)
        {
            // Checks in this order: the marked form, whose body must open or an exception is
            // thrown; then an unmarked sealed payload; then plain UTF-8. The out flag tells the
            // caller which form to write back.
            if (file == null) throw new ArgumentNullException("file");
            if (StartsWith(file, EncryptedMark))
            {
                byte[] body = new byte[file.Length - EncryptedMark.Length];
                Array.Copy(file, EncryptedMark.Length, body, 0, body.Length);
                byte[] plain = Open(body, key);
                if (plain == null) throw new InvalidDataException("رمز فایل تنظیمات با شناسهٔ این رایانه باز نشد.");
                encrypted = true;
                return Utf8(plain);
            }
            // Only a payload long enough to carry a Poly1305 tag is tried, and the
            // tag is verified before the result is trusted.
            byte[] opened = file.Length > 16 ? Open(file, key) : null;
            if (opened != null)
            {
                encrypted = true;
                return Utf8(opened);
            }
            encrypted = false;
            return Utf8(file);
        }

        internal static byte[] Encode(string text, bool encrypted, byte[] key)
        {
            // The output has no byte-order mark. Unsealed output is just these bytes, and sealed
            // output is the mark plus zstd-then-seal, so Decode(Encode(t, true, k), k) returns t
            // with encrypted true.
            byte[] plain = new UTF8Encoding(false).GetBytes(text);
            if (!encrypted) return plain;
            byte[] body = XSalsa20Poly1305.Encrypt(MilelixZstd.Encode(plain), key, ZeroNonce);
            byte[] file = new byte[EncryptedMark.Length + body.Length];
            Array.Copy(EncryptedMark, file, EncryptedMark.Length);
            Array.Copy(body, 0, file, EncryptedMark.Length, body.Length);
            return file;
        }

        /// <summary>
        /// Returns null when the tag check fails or zstd rejects the data; other exceptions still
        /// propagate.
        /// </summary>
        static byte[] Open(byte[] body, byte[] key)
        {
            byte[] z = XSalsa20Poly1305.TryDecrypt(body, key, ZeroNonce);
            if (z == null) return null;
            try { return MilelixZstd.Decode(z); }
            catch (InvalidDataException) { return null; }
        }

        static string Utf8(byte[] bytes)
        {
            // The second argument makes invalid UTF-8 throw instead of becoming replacement
            // characters.
            return new UTF8Encoding(false, true).GetString(bytes);
        }

        static bool StartsWith(byte[] data, byte[] prefix)
        {
            // The length check keeps a file shorter than the mark from reading past its end.
            if (data.Length < prefix.Length) return false;
            for (int i = 0; i < prefix.Length; i++) if (data[i] != prefix[i]) return false;
            return true;
        }

        static Regex KeyLine(string key)
        {
            string k = Regex.Escape(key);
            // Matches key = value with the key bare or quoted. Group 1 is the indentation and
            // group 2 is everything after '=', trailing comment included. Escape makes a key such
            // as "a.b" match literally.
            return new Regex(@"^(\s*)(?:" + k + @"|""" + k + @"""|'" + k + @"')\s*=\s*(.*)$", RegexOptions.CultureInvariant);
        }

        sealed class Layout
        {
            /// <summary>
            /// The text split on '\n' after CRLF has been normalized; NewLine is what joins it back
            /// together.
            /// </summary>
            internal string[] Lines;
            internal string NewLine;
            /// <summary>
            /// Header is the index of the [options] line and TableEnd the index of the next header,
            /// or the line count; both are -1 when there is no table. Keys holds the table lines
            /// that assign the key.
            /// </summary>
            internal int Header = -1;
            internal int TableEnd = -1;
            internal readonly List<int> Keys = new List<int>();
        }

        static Layout Parse(string text, string key)
        {
            // One CRLF anywhere makes CRLF the join string, so a file with mixed endings is
            // rewritten entirely with CRLF.
            Layout l = new Layout { NewLine = text.Contains("\r\n") ? "\r\n" : "\n" };
            l.Lines = text.Replace("\r\n", "\n").Split('\n');
            Regex wanted = KeyLine(key);
            string multiline = null;
            bool rootOnly = true;
            for (int i = 0; i < l.Lines.Length; i++)
            {
                string line = l.Lines[i];
                // A line inside a multiline string is content, not structure.
                if (multiline == null)
                {
                    if (AnyHeader.IsMatch(line))
                    {
                        // The first header after [options] closes the table. For example,
                        // [options] at 3 and [net] at 9 gives TableEnd 9.
                        if (l.Header >= 0 && l.TableEnd < 0) l.TableEnd = i;
                        if (TableHeader.IsMatch(line))
                        {
                            if (l.Header >= 0) throw new InvalidDataException("جدول [options] دو بار آمده است.");
                            l.Header = i;
                        }
                        // After the first header, root-level options lines are no longer possible,
                        // so the check stops.
                        rootOnly = false;
                    }
                    else
                    {
                        if (rootOnly && RootOptions.IsMatch(line))
                            throw new InvalidDataException("قالب options در فایل تنظیمات پشتیبانی نمی\u200Cشود.");
                        // Only assignments between the header and TableEnd are collected.
                        if (l.Header >= 0 && l.TableEnd < 0 && wanted.IsMatch(line)) l.Keys.Add(i);
                    }
                }
                // The state is updated for every line, headers included, so a multiline string
                // opened on one line is tracked into the next.
                multiline = UpdateMultiline(line, multiline);
            }
            if (multiline != null) throw new InvalidDataException("رشتهٔ چندخطی بسته نشده است.");
            if (l.Header >= 0 && l.TableEnd < 0) l.TableEnd = l.Lines.Length;
            return l;
        }

        /// <summary>Tracks multiline strings across lines. A '#' inside one is content.</summary>
        static string UpdateMultiline(string line, string state)
        {
            // Outside a string, '#' ends the scan and ''' or """ opens a multiline string. A
            // one-line string is skipped to its closing quote. For example, s = """abc returns
            // """, and a following def""" returns null.
            for (int i = 0; i < line.Length; )
            {
                if (state == null)
                {
                    if (line[i] == '#') return null;
                    if (string.CompareOrdinal(line, i, "'''", 0, 3) == 0) { state = "'''"; i += 3; continue; }
                    if (string.CompareOrdinal(line, i, "\"\"\"", 0, 3) == 0) { state = "\"\"\""; i += 3; continue; }
                    if (line[i] == '\'') { int e = line.IndexOf('\'', i + 1); if (e < 0) return null; i = e + 1; continue; }
                    if (line[i] == '"')
                    {
                        int e = i + 1;
                        while (e < line.Length && line[e] != '"') e += line[e] == '\\' ? 2 : 1;
                        i = e + 1; continue;
                    }
                    i++;
                }
                else
                {
                    int e = line.IndexOf(state, i, StringComparison.Ordinal);
                    if (e < 0) return state;
                    // Every delimiter is three characters long, so scanning resumes just past it.
                    i = e + 3; state = null;
                }
            }
            return state;
        }

        internal static string GetOption(string text, string key)
        {
            // A missing table or key gives null. Parse can throw InvalidDataException for a layout
            // it does not support.
            Layout l = Parse((text ?? "").TrimStart('\uFEFF'), key);
            if (l.Keys.Count == 0) return null;
            // The last assignment is the one TOML keeps.
            Match m = KeyLine(key).Match(l.Lines[l.Keys[l.Keys.Count - 1]]);
            return Unquote(m.Groups[2].Value);
        }

        static string Unquote(string value)
        {
            string v = value.Trim();
            // A quoted value is cut at the next matching quote, so 'abc' # note gives abc. Escapes
            // are not interpreted.
            if (v.Length >= 2 && (v[0] == '\'' || v[0] == '"'))
            {
                int end = v.IndexOf(v[0], 1);
                if (end > 0) return v.Substring(1, end - 1);
            }
            int hash = v.IndexOf('#');
            // An unquoted value loses its trailing comment: 42 # x gives 42.
            return (hash >= 0 ? v.Substring(0, hash) : v).Trim();
        }

        /// <summary>Rewrites each existing assignment in the [options] table, keeping
        /// its indentation; otherwise adds the key to the table, or appends a new table.</summary>
        internal static string SetOption(string text, string key, string value, out bool changed)
        {
            // The value is written as a literal single-quoted string, which cannot hold a quote or
            // a line break.
            if (value.IndexOfAny(new[] { '\'', '\r', '\n' }) >= 0) throw new ArgumentException("value");
            text = text ?? "";
            if (text.StartsWith("\uFEFF", StringComparison.Ordinal))
                return "\uFEFF" + SetOption(text.Substring(1), key, value, out changed);
            Layout l = Parse(text, key);
            string assignment = key + " = '" + value + "'";
            List<string> lines = l.Lines.ToList();
            changed = false;
            if (l.Keys.Count > 0)
            {
                Regex each = KeyLine(key);
                foreach (int i in l.Keys)
                {
                    Match m = each.Match(lines[i]);
                    // Assignments that already hold the value are left alone, including their
                    // comments. A rewritten line loses any trailing comment.
                    if (Unquote(m.Groups[2].Value) == value) continue;
                    lines[i] = m.Groups[1].Value + assignment;
                    changed = true;
                }
                // With nothing to change, the input is returned as it was and changed stays false.
                if (!changed) return text;
                return string.Join(l.NewLine, lines.ToArray());
            }
            changed = true;
            if (l.Header >= 0)
            {
                int at = l.TableEnd;
                // Inside the table, after its last key, before whatever follows it.
                while (at - 1 > l.Header && lines[at - 1].Trim().Length == 0) at--;
                lines.Insert(at, assignment);
                return string.Join(l.NewLine, lines.ToArray());
            }
            string nl = l.NewLine;
            string result = text;
            // Without a table, a new one is appended after a blank line. For example, "a = 1"
            // becomes "a = 1\n\n[options]\nkey = 'v'\n", while empty text gives just the table.
            if (result.Length > 0 && !result.EndsWith("\n", StringComparison.Ordinal)) result += nl;
            if (result.Trim().Length > 0) result += nl;
            return result + "[options]" + nl + assignment + nl;
        }
    }

    /// <summary>
    /// A snapshot of one network adapter. Dhcp is null when it is not known. Both arrays start
    /// empty rather than null.
    /// </summary>
    sealed class CardAdapter
    {
        internal string Name = "";
        internal string Description = "";
        internal NetworkInterfaceType Type;
        internal bool Up;
        internal bool? Dhcp;
        internal bool AddressFromRegistry;
        internal bool GatewayFromRegistry;
        internal string Id = "";
        internal IPAddress[] Addresses = new IPAddress[0];
        internal IPAddress[] Gateways = new IPAddress[0];
    }

    sealed class CardCheck
    {
        internal CardAdapter Chosen;
        internal List<CardAdapter> Adapters = new List<CardAdapter>();
        internal CardVersionGate Gate = CardVersionGate.Unknown;
        internal IPAddress Address;
        internal string Version;
        internal bool Symptom;
        /// <summary>
        /// True when an adapter was chosen and it is not up or its address came from the registry;
        /// without a chosen adapter it is false.
        /// </summary>
        internal bool ChosenDown { get { return Chosen != null && (!Chosen.Up || Chosen.AddressFromRegistry); } }
        /// <summary>
        /// Both parts are needed. For example, a down adapter with Gate Unknown and no Symptom does
        /// not apply, and a Gate other than Affected or Unknown never applies.
        /// </summary>
        internal bool Applies { get { return ChosenDown && (Gate == CardVersionGate.Affected || (Gate == CardVersionGate.Unknown && Symptom)); } }
    }
}

namespace PrilaVia
{
    static class Program
    {
        /// <summary>
        /// The elevated finish helper and the incoming reset start without the main window; anything
        /// else opens it.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            // The elevated helper is dispatched before any UI setup, and its return value becomes
            // the process exit code.
            if (args.Contains(MilelixFinishStep.ElevatedArgument)) return MilelixFinishStep.RunElevatedHelper(args);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Comes after the visual-style calls, which must run before any window is created.
            if (args.Contains(MilelixIncomingLimits.ResetArgument)) return DiagnosticForm.ResetIncomingAlone();
            // Blocks until the main form closes, then exits with 0.
            Application.Run(new DiagnosticForm());
            return 0;
        }
    }
}
