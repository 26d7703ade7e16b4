/*
 * Removes the data and leftovers of installations after taking a backup that is checked.
 * MilelixCleanInstall gathers the data folders, zips them in Prepare, and checks the zip against a
 * receipt through BackupCheck. Apply deletes the folders, and TreeCheck confirms they are gone.
 * MilelixDataServicePause stops services running from inside those folders and starts them again
 * on Dispose. MilelixProcessCloser ends matching processes once the user agrees.
 * MilelixRegistryCleanup exports, then deletes, uninstall keys whose program is gone.
 * MilelixServiceIdentity and MilelixConfigHandoff carry config files across a reinstall through
 * files in CommonApplicationData, and MilelixRemovalRemainders reports or deletes what is left.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace PrilaVia
{
    /// <summary>
    /// The data of every installation: which folders it has, their backup into one zip, the checks
    /// that the backup is still whole and the config unchanged, and the removal of the folders.
    /// </summary>
    internal sealed class MilelixCleanInstall
    {
        internal const string ZipName = "MilelixDesk-data.zip";
        private readonly Action<string> log;
        internal readonly List<MilelixDataRoot> Roots;
        internal readonly string Folder;
        /// <summary>
        /// Null until Prepare runs; BackupCheck and MilelixConfigHandoff.Save read it at call time.
        /// </summary>
        internal MilelixBackupReceipt Receipt;
        internal readonly BackupCheck Config;
        internal readonly TreeCheck Tree;

        /// <summary>
        /// Each instance backs up into Documents\PrilaVia Backups\MilelixDesk-&lt;local time to the
        /// second&gt;.
        /// </summary>
        internal MilelixCleanInstall(IList<MilelixInstallationInfo> entries, Action<string> log)
            : this(DataRoots(entries), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "PrilaVia Backups",
                "MilelixDesk-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture)), log) { }

        internal MilelixCleanInstall(List<MilelixDataRoot> roots, string folder, Action<string> log)
        {
            this.log = log;
            Roots = roots;
            Folder = folder;
            // Both checks hold this instance, so they always see its current Receipt and Roots.
            Config = new BackupCheck(this);
            Tree = new TreeCheck(this);
            foreach (MilelixDataRoot r in Roots) log("Data root " + r.Kind + " " + r.Key + ": " + r.Path);
        }

        /// <summary>The program folders of the installations and the default one, the users', the administrator's and the services' data.</summary>
        internal static List<MilelixDataRoot> DataRoots(IList<MilelixInstallationInfo> entries)
        {
            List<MilelixDataRoot> roots = new List<MilelixDataRoot>();
            Action<MilelixDataKind, string, string> add = (kind, key, path) =>
            {
                // A path that is empty, missing or a link is never a root, so neither the backup
                // nor the removal reaches through a link.
                if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path) || MilelixDataFiles.IsLink(path)) return;
                // The same folder through two names (case, a trailing separator) is one root.
                if (roots.Any(r => MilelixDataFiles.Inside(path, r.Path) && MilelixDataFiles.Inside(r.Path, path))) return;
                // A repeated key gets "-" plus the current root count. If the default program
                // folder already took "program", a second install location at a different path
                // becomes "program-1".
                roots.Add(new MilelixDataRoot { Kind = kind, Key = roots.Any(r => r.Key == key) ? key + "-" + roots.Count : key, Path = Path.GetFullPath(path) });
            };
            // The default ProgramFiles folder is added first, so an install entry pointing to the
            // same folder is dropped as a duplicate.
            add(MilelixDataKind.MilelixDesk, "program", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "MilelixDesk"));
            foreach (MilelixInstallationInfo i in entries) add(MilelixDataKind.MilelixDesk, "program", i.InstallLocation);
            string me = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // The running account's own roaming data gets the "administrator" key; the same folder
            // met again in the users loop is dropped as a duplicate.
            add(MilelixDataKind.UserAdministrator, "administrator", Path.Combine(me, "MilelixDesk"));
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // The parent of the current profile, such as C:\Users, is taken as the folder holding
            // every account's profile.
            string users = string.IsNullOrEmpty(profile) ? null : Path.GetDirectoryName(profile);
            if (users != null && Directory.Exists(users))
                foreach (string user in Directory.GetDirectories(users).Where(d => !MilelixDataFiles.IsLink(d)))
                    add(MilelixDataKind.User, "user-" + Path.GetFileName(user), Path.Combine(user, "AppData", "Roaming", "MilelixDesk"));
            foreach (string service in DiagnosticEngine.ServiceProfiles())
                add(MilelixDataKind.LocalService, "service", Path.Combine(service, "MilelixDesk"));
            return roots;
        }

        /// <summary>The files worth keeping: everything but the program's own binaries, which the installer brings back.</summary>
        static bool IsData(MilelixDataRoot root, string file)
        {
            string ext = Path.GetExtension(file).ToLowerInvariant();
            // In roots that are not program folders every file counts. Program folders drop .exe,
            // .dll and .msi files.
            return root.Kind != MilelixDataKind.MilelixDesk || (ext != ".exe" && ext != ".dll" && ext != ".msi");
        }

        /// <summary>
        /// Only these files keep their bytes in memory, for RequireUnchangedConfig and the config
        /// handoff.
        /// </summary>
        static bool IsConfig(string file) { return file.EndsWith(".toml", StringComparison.OrdinalIgnoreCase); }

        static string Hash(byte[] data)
        {
            // Upper-case hex without dashes; hashes are compared as strings.
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
        }

        /// <summary>
        /// Depth-first: files in subfolders come before the folder's own files. `directories` fills
        /// only as the sequence is enumerated, so it is complete only after a full pass.
        /// </summary>
        static IEnumerable<string> Walk(string directory, List<string> directories)
        {
            foreach (string d in Directory.GetDirectories(directory))
            {
                // A junction could send the backup and the removal anywhere on the disk.
                if (MilelixDataFiles.IsLink(d)) continue;
                directories.Add(d);
                foreach (string f in Walk(d, directories)) yield return f;
            }
            foreach (string f in Directory.GetFiles(directory)) yield return f;
        }

        /// <summary>Copies the data files into the zip, reads it back against them and keeps the receipt.</summary>
        internal void Prepare()
        {
            Directory.CreateDirectory(Folder);
            string zip = Path.Combine(Folder, ZipName);
            MilelixBackupReceipt receipt = new MilelixBackupReceipt { Path = zip, Files = new List<MilelixDataFile>(), DirectoryEntries = new List<string>() };
            using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                foreach (MilelixDataRoot root in Roots)
                {
                    List<string> directories = new List<string>();
                    // ToList finishes the walk, and with it `directories`, before any file is
                    // zipped.
                    foreach (string file in Walk(root.Path, directories).ToList())
                    {
                        if (!IsData(root, file)) continue;
                        byte[] content;
                        // Sharing read, write and delete lets files that other processes still
                        // hold open be read.
                        using (FileStream s = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                        using (MemoryStream m = new MemoryStream()) { s.CopyTo(m); content = m.ToArray(); }
                        MilelixDataFile f = new MilelixDataFile
                        {
                            Root = root, Path = file, Relative = file.Substring(root.Path.TrimEnd('\\', '/').Length + 1),
                            Length = content.Length, ModifiedUtc = File.GetLastWriteTimeUtc(file), Hash = Hash(content),
                            Content = IsConfig(file) ? content : null
                        };
                        using (Stream e = archive.CreateEntry(f.EntryName).Open()) e.Write(content, 0, content.Length);
                        receipt.Files.Add(f);
                    }
                    foreach (string d in directories)
                    {
                        // Folder entries end in "/", so empty folders are recorded as well; the
                        // receipt keeps the names that Verify later requires.
                        string entry = "Data/" + root.Key + "/" + d.Substring(root.Path.TrimEnd('\\', '/').Length + 1).Replace('\\', '/') + "/";
                        archive.CreateEntry(entry);
                        receipt.DirectoryEntries.Add(entry);
                    }
                }
            }
            // Receipt is set before the check because Verify reads owner.Receipt. If Verify
            // throws, Receipt stays set and Verified stays false.
            Receipt = receipt;
            Config.Verify();
            receipt.Verified = true;
            log("Backup: " + receipt.Files.Count + " files, " + receipt.DirectoryEntries.Count + " folders in " + zip);
        }

        /// <summary>Removes every data root.</summary>
        internal void Apply()
        {
            // Deletes whole trees and reads neither Receipt nor Verified, so any backup check has
            // to run before this.
            foreach (MilelixDataRoot root in Roots)
                if (Directory.Exists(root.Path))
                {
                    log("Remove " + root.Kind + ": " + root.Path);
                    Directory.Delete(root.Path, true);
                }
        }

        internal sealed class BackupCheck
        {
            private readonly MilelixCleanInstall owner;
            internal BackupCheck(MilelixCleanInstall owner) { this.owner = owner; }
            internal MilelixBackupReceipt Receipt { get { return owner.Receipt; } }

            /// <summary>The backup zip is still there and every file in it matches the receipt.</summary>
            internal void Verify()
            {
                MilelixBackupReceipt r = owner.Receipt;
                // Throws when Prepare has not run or the zip has since been removed.
                if (r == null || !File.Exists(r.Path)) throw new IOException("بک\u200Cآپ داده\u200Cها پیدا نشد؛ حذف انجام نشد.");
                using (ZipArchive archive = ZipFile.OpenRead(r.Path))
                {
                    foreach (MilelixDataFile f in r.Files)
                    {
                        ZipArchiveEntry e = archive.GetEntry(f.EntryName);
                        if (e == null) throw new IOException("بک\u200Cآپ ناقص است: " + f.EntryName);
                        using (Stream s = e.Open())
                        using (MemoryStream m = new MemoryStream())
                        {
                            s.CopyTo(m);
                            // Every entry is hashed again from the zip, so a changed or cut-short
                            // entry fails just as a missing one does.
                            if (Hash(m.ToArray()) != f.Hash) throw new IOException("بک\u200Cآپ با فایل اصلی یکی نیست: " + f.EntryName);
                        }
                    }
                    if (r.DirectoryEntries.Any(d => archive.GetEntry(d) == null)) throw new IOException("بک\u200Cآپ ناقص است (پوشه\u200Cها).");
                }
            }

            /// <summary>The config files on disk still match what the backup holds.</summary>
            internal void RequireUnchangedConfig()
            {
                // The zip is checked first. Then each config file on disk is compared with its
                // hash from backup time, and a deleted config counts as changed.
                Verify();
                foreach (MilelixDataFile f in owner.Receipt.Files.Where(x => x.Content != null))
                {
                    if (!File.Exists(f.Path) || Hash(File.ReadAllBytes(f.Path)) != f.Hash)
                        throw new IOException("فایل تنظیمات پس از بک\u200Cآپ تغییر کرده است (" + f.Path + ")؛ دوباره دکمه " + MilelixButtonNumbers.Number(MilelixButtonId.FullUninstall) + " را بزنید.");
                }
            }
        }

        internal sealed class TreeCheck
        {
            private readonly MilelixCleanInstall owner;
            internal TreeCheck(MilelixCleanInstall owner) { this.owner = owner; }

            internal void RequireAbsent()
            {
                // Lists every root still on disk; any left causes a throw naming all of them.
                List<string> left = owner.Roots.Where(r => Directory.Exists(r.Path)).Select(r => r.Path).ToList();
                if (left.Count > 0) throw new IOException("این پوشه\u200Cها هنوز باقی مانده\u200Cاند: " + string.Join("، ", left.ToArray()));
            }
        }
    }

    /// <summary>Uninstall registrations whose program is gone.</summary>
    internal static class MilelixRegistryCleanup
    {
        /// <summary>
        /// A registration is a candidate when neither its install folder nor its uninstaller exists;
        /// an MSI registration only when its recorded folder is gone. strict keeps to the product's
        /// own registrations (the only ones the callers pass).
        /// </summary>
        internal static RegistryCleanupScan Scan(IList<MilelixInstallationInfo> entries, bool strict)
        {
            RegistryCleanupScan scan = new RegistryCleanupScan();
            foreach (MilelixInstallationInfo i in entries)
            {
                // With strict, only entries whose DisplayName's first word is a name IsMilelixName
                // accepts are considered; others are only noted.
                if (strict && !MilelixProcessCloser.IsMilelixName((i.DisplayName ?? "").Split(' ')[0])) { scan.Notes.Add("Skipped (not the product's own): " + i.RegistryPath); continue; }
                bool folder = !string.IsNullOrWhiteSpace(i.InstallLocation) && Directory.Exists(i.InstallLocation);
                // The uninstaller path is parsed from the uninstall command the same way service
                // command lines are.
                string uninstaller = MilelixDataServicePause.ServiceExecutable(i.UninstallString);
                // msiexec itself is always there; an MSI product counts as gone only with its recorded
                // folder gone. Without one, its uninstall command runs and Windows Installer decides.
                bool program = folder || (i.Msi ? string.IsNullOrWhiteSpace(i.InstallLocation) : !string.IsNullOrEmpty(uninstaller) && File.Exists(uninstaller));
                if (program) continue;
                scan.Candidates.Add(i);
                scan.Notes.Add("Orphan registration (program gone): " + i.RegistryPath + " install=" + i.InstallLocation + " uninstall=" + i.UninstallString);
            }
            return scan;
        }

        /// <summary>Exports each key into the result's folder, then deletes it.</summary>
        internal static MaintenanceResult Execute(IList<MilelixInstallationInfo> candidates, IList<string> notes, bool strict)
        {
            MaintenanceResult result = new MaintenanceResult();
            result.CreateFolder("RegistryCleanup");
            foreach (string note in notes) result.Log(note);
            List<string> failed = new List<string>();
            int n = 0;
            foreach (MilelixInstallationInfo i in candidates)
            {
                try
                {
                    // Exports are numbered 01, 02 and so on, so two keys with the same KeyName do
                    // not overwrite each other's file.
                    string export = Path.Combine(result.Folder, (++n).ToString("00", System.Globalization.CultureInfo.InvariantCulture) + "-" + i.KeyName + ".reg");
                    // Any hive other than LocalMachine is written as HKCU.
                    string key = (i.Hive == RegistryHive.LocalMachine ? "HKLM\\" : "HKCU\\") + i.SubKey;
                    CommandResult r = NativeServerReach.RunPartial(NativeServerReach.System32("reg.exe"),
                        "export " + MilelixDeskUpdater.QuoteWindowsArgument(key) + " " + MilelixDeskUpdater.QuoteWindowsArgument(export) + " /y /reg:" + (i.View == RegistryView.Registry32 ? "32" : "64"), 30000);
                    // A key is deleted only after reg.exe exited with 0 and the .reg file exists.
                    if (r.ExitCode != 0 || !File.Exists(export)) throw new IOException("خروجی گرفتن از کلید انجام نشد: " + r.Output.Trim());
                    // With throwOnMissingSubKey false, a key that is already gone does not throw.
                    using (RegistryKey root = RegistryKey.OpenBaseKey(i.Hive, i.View)) root.DeleteSubKeyTree(i.SubKey, false);
                    result.Changed = true;
                    result.Log("Deleted " + i.RegistryPath + " (exported to " + export + ")");
                }
                catch (Exception ex)
                {
                    failed.Add(i.RegistryPath);
                    result.Log("Cleanup of " + i.RegistryPath + " failed: " + ex.Message);
                }
            }
            // Success needs every candidate to be gone; the failure message names each key that
            // remains.
            result.Success = failed.Count == 0;
            result.Message = result.Success
                ? UnifiedSummary.Fa(candidates.Count) + " ثبت بی\u200Cبرنامه پاک شد."
                : "پاک کردن این ثبت\u200Cها انجام نشد: " + string.Join("، ", failed.ToArray());
            return result;
        }
    }

    /// <summary>Stops MilelixDesk's services inside the data roots while the data is backed up and removed.</summary>
    internal sealed class MilelixDataServicePause : IDisposable
    {
        private readonly IList<MilelixDataRoot> roots;
        private readonly Action<string> log;
        /// <summary>
        /// Names of the services this instance stopped, which Dispose starts again.
        /// </summary>
        private readonly List<string> stopped = new List<string>();
        /// <summary>
        /// Set to keep the services stopped, for example after the folders they run from were
        /// removed.
        /// </summary>
        internal bool PreserveStopped;
        internal readonly List<string> RestoreFailures = new List<string>();

        internal MilelixDataServicePause(IList<MilelixDataRoot> roots, Action<string> log)
        {
            this.roots = roots;
            this.log = log;
        }

        /// <summary>The executable path of a service command line, quoted or not; "" when there is none.</summary>
        internal static string ServiceExecutable(string commandLine)
        {
            string line = (commandLine ?? "").Trim();
            if (line.Length == 0) return "";
            // A quoted path runs to the next quote, or to the end of the line when the closing
            // quote is missing.
            if (line[0] == '"')
            {
                int end = line.IndexOf('"', 1);
                return (end < 0 ? line.Substring(1) : line.Substring(1, end - 1)).Trim();
            }
            // Unquoted, the path runs to the first ".exe" that ends a word, spaces included, as Windows
            // reads C:\Program Files\X\x.exe --service; without one, to the first space.
            int exe = line.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            // In "C:\a.exes\b.exe -x", the first ".exe" is followed by "s", so the search moves on
            // and returns "C:\a.exes\b.exe".
            while (exe >= 0 && exe + 4 < line.Length && !char.IsWhiteSpace(line[exe + 4]))
                exe = line.IndexOf(".exe", exe + 4, StringComparison.OrdinalIgnoreCase);
            if (exe >= 0) return line.Substring(0, exe + 4);
            int space = line.IndexOfAny(new[] { ' ', '\t' });
            return space < 0 ? line : line.Substring(0, space);
        }

        internal void Pause()
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Name, State, PathName FROM Win32_Service"))
            {
                // The WMI query gives up after 15 seconds rather than waiting without limit.
                searcher.Options.Timeout = TimeSpan.FromSeconds(15);
                foreach (ManagementObject s in searcher.Get())
                    using (s)
                    {
                        string exe = ServiceExecutable(Convert.ToString(s["PathName"]));
                        // Only services whose executable has an accepted name, lies inside one of
                        // the roots and is not already stopped are touched.
                        if (string.IsNullOrEmpty(exe) || !MilelixProcessCloser.IsMilelixName(Path.GetFileNameWithoutExtension(exe))
                            || !roots.Any(r => MilelixDataFiles.Inside(exe, r.Path)) || Convert.ToString(s["State"]) == "Stopped") continue;
                        string name = Convert.ToString(s["Name"]);
                        // The StopService return code is only logged; whether the service stopped
                        // is decided by the wait below.
                        uint code = Convert.ToUInt32(s.InvokeMethod("StopService", null));
                        log("Pause service " + name + ": StopService=" + code);
                        // The state is refreshed every 500 ms, for up to 30 seconds.
                        for (int waited = 0; waited < 30000; waited += 500)
                        {
                            s.Get();
                            if (Convert.ToString(s["State"]) == "Stopped") break;
                            System.Threading.Thread.Sleep(500);
                        }
                        // Services stopped before this throw are already in `stopped`, so Dispose
                        // still starts them again.
                        if (Convert.ToString(s["State"]) != "Stopped") throw new IOException("سرویس " + name + " متوقف نشد.");
                        if (!stopped.Contains(name)) stopped.Add(name);
                    }
            }
        }

        /// <summary>No MilelixDesk process may still run.</summary>
        internal static void RequireNoRunningMilelix()
        {
            // A process list built with no entries and a no-op log; only List is used here.
            string[] running = new NativeMilelixProcessOperations(new MilelixInstallationInfo[0], delegate { }).List()
                .Select(p => p.Name + " (" + p.Id + ")").ToArray();
            if (running.Length > 0) throw new IOException("درسان\u200Cدسک هنوز اجرا است: " + string.Join("، ", running));
        }

        /// <summary>Starts the paused services again unless PreserveStopped; failures go to RestoreFailures.</summary>
        public void Dispose()
        {
            // In this path `stopped` is not cleared.
            if (PreserveStopped) { log("Paused services left stopped: " + string.Join(", ", stopped.ToArray())); return; }
            foreach (string name in stopped)
            {
                try
                {
                    // Backslashes and quotes in the name are escaped for the WMI object path.
                    using (ManagementObject s = new ManagementObject("Win32_Service.Name='" + name.Replace("\\", "\\\\").Replace("'", "\\'") + "'"))
                    {
                        uint code = Convert.ToUInt32(s.InvokeMethod("StartService", null));
                        // StartService returns 0 on success and 10 when the service is already
                        // running; both count as restored.
                        if (code != 0 && code != 10) RestoreFailures.Add(name + ": StartService=" + code);
                        else log("Service restarted: " + name);
                    }
                }
                catch (Exception ex) { RestoreFailures.Add(name + ": " + ex.Message); }
            }
            // Cleared so that a second Dispose starts nothing.
            stopped.Clear();
        }
    }

    internal static class MilelixProcessCloser
    {
        internal const string ExecutableName = "dorsandesk.exe";
        /// <summary>
        /// Compared ignoring case and surrounding whitespace.
        /// </summary>
        static readonly string[] Names = { "MilelixDesk", "dorsandesk" };

        /// <summary>A process or file name (without extension) of MilelixDesk.</summary>
        internal static bool IsMilelixName(string name)
        {
            return Names.Any(n => string.Equals(n, (name ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Ends every MilelixDesk process once the user agrees; a refusal stops the removal.</summary>
        internal static void EnsureClosed(NativeMilelixProcessOperations operations, Func<List<RunningMilelixProcess>, bool> confirm, Action<string> log)
        {
            List<RunningMilelixProcess> running = operations.List();
            // With nothing running, the user is not asked anything.
            if (running.Count == 0) return;
            log("Running: " + string.Join("; ", running.Select(p => p.ToString()).ToArray()));
            // confirm sees the full list before anything is ended; a refusal throws
            // OperationCanceledException.
            if (!confirm(running)) throw new OperationCanceledException("درسان\u200Cدسک باز است و بستن آن پذیرفته نشد؛ حذف انجام نشد.");
            foreach (RunningMilelixProcess p in running) operations.End(p);
            // The list is read again after ending, and any survivor stops the removal.
            List<RunningMilelixProcess> left = operations.List();
            if (left.Count > 0) throw new IOException("این فرایندها بسته نشدند: " + string.Join("، ", left.Select(p => p.ToString()).ToArray()));
        }
    }

    internal sealed class NativeMilelixProcessOperations
    {
        private readonly IList<MilelixInstallationInfo> entries;
        private readonly Action<string> log;

        internal NativeMilelixProcessOperations(IList<MilelixInstallationInfo> entries, Action<string> log)
        {
            this.entries = entries;
            this.log = log;
        }

        internal List<RunningMilelixProcess> List()
        {
            // The running program is left out even if its own name matches.
            int me = Process.GetCurrentProcess().Id;
            List<RunningMilelixProcess> list = new List<RunningMilelixProcess>();
            foreach (Process p in Process.GetProcesses())
                using (p)
                    try
                    {
                        if (p.Id == me || !MilelixProcessCloser.IsMilelixName(p.ProcessName)) continue;
                        string path = null;
                        // A module path that cannot be read stays null; the process is still
                        // listed.
                        try { path = p.MainModule.FileName; } catch (Exception) { }
                        list.Add(new RunningMilelixProcess { Id = p.Id, Name = p.ProcessName, Path = path });
                    }
                    catch (Exception) { }
            return list;
        }

        internal void End(RunningMilelixProcess process)
        {
            try
            {
                using (Process p = Process.GetProcessById(process.Id))
                {
                    // Waits up to 10 seconds for the process to exit after Kill.
                    p.Kill();
                    p.WaitForExit(10000);
                }
                log("Ended " + process + " (" + entries.Count + " registrations)");
            }
            catch (ArgumentException) { }
        }
    }

    /// <summary>The service's own identity files, kept aside through a reinstall.</summary>
    internal static class MilelixServiceIdentity
    {
        internal static string PendingMarker = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PrilaVia", "service-identity.pending");

        /// <summary>The config files of the service profiles and the main config beside each.</summary>
        internal static List<string> ServiceConfigFiles()
        {
            List<string> files = new List<string>();
            foreach (AppConfigLocation l in MilelixAppConfig.SystemLocations().Where(x => x.Service))
            {
                files.Add(l.Path);
                // The main config beside each service config is kept only when it exists.
                string main = Path.Combine(Path.GetDirectoryName(l.Path), MilelixIncomingLimits.MainConfigName);
                if (File.Exists(main)) files.Add(main);
            }
            // A file reached from two locations is kept once, compared ignoring case.
            return files.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>Copies the files into folder\service-identity and writes the marker naming each copy and its place.</summary>
        internal static void Capture(IList<string> files, string folder, string marker, Action<string> log)
        {
            string target = Path.Combine(folder, "service-identity");
            List<string> lines = new List<string>();
            int n = 0;
            foreach (string file in files)
            {
                Directory.CreateDirectory(target);
                // A number prefix keeps files with the same name apart: two config.toml files
                // become "1-config.toml" and "2-config.toml".
                string copy = Path.Combine(target, (++n).ToString(System.Globalization.CultureInfo.InvariantCulture) + "-" + Path.GetFileName(file));
                File.Copy(file, copy, true);
                // Each marker line holds the copy, a tab, and the place it came from.
                lines.Add(copy + "\t" + file);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(marker));
            // The marker is written even with no files, so an empty capture still reports true on
            // restore.
            File.WriteAllLines(marker, lines, Encoding.UTF8);
            log("Service identity: " + lines.Count + " files kept in " + target);
        }

        /// <summary>Puts the kept files back into their places and clears the marker; false when none was pending.</summary>
        internal static bool RestorePending(Action<string> log)
        {
            if (!File.Exists(PendingMarker)) return false;
            // Lines without a tab are skipped, and each kept file overwrites whatever is at its
            // place.
            foreach (string line in File.ReadAllLines(PendingMarker, Encoding.UTF8).Where(l => l.Contains("\t")))
            {
                string[] parts = line.Split('\t');
                Directory.CreateDirectory(Path.GetDirectoryName(parts[1]));
                File.Copy(parts[0], parts[1], true);
                log("Service identity restored: " + parts[1]);
            }
            // The marker is removed only after every copy succeeded; if a copy throws, the marker
            // stays for a later try.
            File.Delete(PendingMarker);
            return true;
        }
    }

    /// <summary>The config files of a removal, handed on to the next install.</summary>
    internal static class MilelixConfigHandoff
    {
        internal static string PendingPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PrilaVia", "config-handoff.zip");

        /// <summary>Writes the backed-up config files, with their places and the user's SID, into one zip.</summary>
        internal static void Save(MilelixCleanInstall.BackupCheck config, string path, string sid)
        {
            // The zip is checked before the config bytes kept in memory are handed on.
            config.Verify();
            MilelixBackupReceipt receipt = config.Receipt;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // An earlier handoff at the same path is replaced.
            if (File.Exists(path)) File.Delete(path);
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                // The manifest's first line is "sid", a tab and the SID (empty when null); the
                // lines after it are entry name, tab, original path.
                StringBuilder manifest = new StringBuilder("sid\t" + (sid ?? "") + "\n");
                foreach (MilelixDataFile f in receipt.Files.Where(x => x.Content != null))
                {
                    using (Stream s = zip.CreateEntry(f.EntryName).Open()) s.Write(f.Content, 0, f.Content.Length);
                    manifest.Append(f.EntryName + "\t" + f.Path + "\n");
                }
                // UTF-8 without a byte-order mark, so the first line reads exactly "sid\t...".
                using (StreamWriter w = new StreamWriter(zip.CreateEntry("manifest.txt").Open(), new UTF8Encoding(false))) w.Write(manifest.ToString());
            }
        }

        /// <summary>Writes the handed-on config files back into their places and removes the handoff; false when none was pending.</summary>
        internal static bool RestorePending(Action<string> log)
        {
            if (!File.Exists(PendingPath)) return false;
            using (ZipArchive zip = ZipFile.OpenRead(PendingPath))
            using (StreamReader r = new StreamReader(zip.GetEntry("manifest.txt").Open(), Encoding.UTF8))
            {
                string line;
                while ((line = r.ReadLine()) != null)
                {
                    string[] parts = line.Split('\t');
                    // The sid line and any line without exactly two parts are skipped.
                    if (parts.Length != 2 || parts[0] == "sid") continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(parts[1]));
                    using (Stream source = zip.GetEntry(parts[0]).Open())
                    using (FileStream target = File.Create(parts[1])) source.CopyTo(target);
                    log("Config restored: " + parts[1]);
                }
            }
            // The handoff is deleted only after all files were written back.
            File.Delete(PendingPath);
            return true;
        }
    }

    /// <summary>What the uninstallers leave behind: the data folders, the shortcuts and the service's registry entry.</summary>
    internal static class MilelixRemovalRemainders
    {
        static List<string> Shortcuts()
        {
            List<string> found = new List<string>();
            // Looks in the all-users and current-user desktop, Start menu programs and Startup
            // folders.
            foreach (Environment.SpecialFolder f in new[] { Environment.SpecialFolder.CommonDesktopDirectory, Environment.SpecialFolder.DesktopDirectory,
                Environment.SpecialFolder.CommonPrograms, Environment.SpecialFolder.Programs, Environment.SpecialFolder.CommonStartup, Environment.SpecialFolder.Startup })
            {
                string folder = Environment.GetFolderPath(f);
                if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) continue;
                // Shortcuts count when their name without .lnk is one IsMilelixName accepts, and a
                // MilelixDesk program group folder counts as well.
                found.AddRange(Directory.GetFiles(folder, "*.lnk").Where(l => MilelixProcessCloser.IsMilelixName(Path.GetFileNameWithoutExtension(l))));
                string group = Path.Combine(folder, "MilelixDesk");
                if (Directory.Exists(group)) found.Add(group);
            }
            return found;
        }

        /// <summary>Deletes the remainders (remove) or throws while any is left (!remove).</summary>
        internal static void Run(IList<MilelixDataRoot> roots, bool remove, Action<string> log)
        {
            List<string> left = new List<string>();
            foreach (string path in roots.Select(r => r.Path).Where(Directory.Exists).Concat(Shortcuts()))
            {
                // In check mode every existing root and shortcut is collected rather than removed.
                if (!remove) { left.Add(path); continue; }
                log("Remove remainder: " + path);
                // Program groups are folders and shortcuts are files, so each is deleted the
                // matching way.
                if (Directory.Exists(path)) Directory.Delete(path, true); else File.Delete(path);
            }
            // The service's registry entry is a remainder only while its key exists.
            const string service = @"SYSTEM\CurrentControlSet\Services\" + NativeMilelixServiceRepair.ServiceName;
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(service))
                if (key != null)
                {
                    if (!remove) left.Add("HKLM\\" + service);
                    else { log("Remove remainder: HKLM\\" + service); Registry.LocalMachine.DeleteSubKeyTree(service, false); }
                }
            // Only check mode can fill `left`, so in remove mode this never throws.
            if (left.Count > 0) throw new IOException("این باقی\u200Cمانده\u200Cها هنوز هستند: " + string.Join("، ", left.ToArray()));
        }
    }
}
