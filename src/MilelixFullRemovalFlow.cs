/*
 * Removes every registered MilelixDesk installation, its own services and leftover data, after
 * backing up the config. MilelixFullRemovalFlow fixes the order: PrepareAndBackup,
 * RemoveInstallations, RemoveRemainders, then VerifyAbsent. The native class depends on that
 * order, because later steps use the cleanup, pause and commands set up in the first step. Each
 * step signals failure by throwing, which skips the steps after it. Dispose passes removalStarted
 * to the service pause before releasing it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;

namespace PrilaVia
{
    internal static class MilelixFullRemovalFlow
    {
        internal static void Run(IMilelixFullRemoval operations)
        {
            operations.PrepareAndBackup();
            operations.RemoveInstallations();
            operations.RemoveRemainders();
            operations.VerifyAbsent();
        }
    }

    /// <summary>
    /// مرحله‌های واقعیِ حذف کامل که به کتابخانهٔ ویندوز و فرایند سیستمی نیاز دارند.
    /// </summary>
    internal sealed class NativeMilelixFullRemoval : IMilelixFullRemoval, IDisposable
    {
        private readonly MilelixUpdatePlan plan;
        private readonly MaintenanceResult result;
        private readonly Func<List<RunningMilelixProcess>, bool> confirm;
        private MilelixCleanInstall cleanup;
        private MilelixDataServicePause pause;
        private List<MilelixDeskUpdater.UninstallCommand> commands;
        /// <summary>
        /// Set as soon as anything irreversible begins: orphan registry cleanup, an uninstaller
        /// starting, a service deletion or remainder removal. Dispose uses it to decide whether
        /// paused services stay stopped.
        /// </summary>
        private bool removalStarted;

        internal NativeMilelixFullRemoval(
            MilelixUpdatePlan plan,
            MaintenanceResult result,
            Func<List<RunningMilelixProcess>, bool> confirm)
        {
            this.plan = plan;
            this.result = result;
            this.confirm = confirm;
        }

        internal static List<MilelixInstallationInfo> Entries(MilelixUpdatePlan plan)
        {
            return plan.OldInstallations.Concat(plan.UnresolvedInstallations).ToList();
        }

        private void CleanupOrphans(IList<MilelixInstallationInfo> entries)
        {
            // Notes are logged even when the strict scan finds no candidates. The config is
            // verified and removalStarted set before Execute touches the registry. A failed
            // cleanup throws with its message, which stops the later steps.
            RegistryCleanupScan scan = MilelixRegistryCleanup.Scan(entries, strict: true);
            foreach (string note in scan.Notes)
            {
                result.Log(note);
            }
            if (scan.Candidates.Count == 0)
            {
                return;
            }
            cleanup.Config.Verify();
            removalStarted = true;
            result.Changed = true;
            MaintenanceResult cleanupResult = MilelixRegistryCleanup.Execute(
                scan.Candidates, scan.Notes, strict: true);
            result.Log("Registry cleanup report: " + cleanupResult.LogPath);
            if (!cleanupResult.Success)
            {
                throw new IOException(cleanupResult.Message);
            }
        }

        public void PrepareAndBackup()
        {
            // Admin rights are checked first. The orphan scan runs next, so the entries it will
            // clean are left out of the uninstall commands. Services are then paused and processes
            // closed, using the confirm callback, before the backup is prepared.
            MaintenanceSecurity.RequireAdministrator();
            cleanup = new MilelixCleanInstall(Entries(plan), result.Log);
            RegistryCleanupScan orphanScan = MilelixRegistryCleanup.Scan(Entries(plan), strict: true);
            List<MilelixInstallationInfo> registered = Entries(plan)
                .Where(i => !orphanScan.Candidates.Contains(i)).ToList();
            commands = MilelixDeskUpdater.BuildUninstallCommands(registered);
            pause = new MilelixDataServicePause(cleanup.Roots, result.Log);
            pause.Pause();
            MilelixProcessCloser.EnsureClosed(new NativeMilelixProcessOperations(
                Entries(plan), result.Log), confirm, result.Log);
            cleanup.Prepare();
            MilelixServiceIdentity.Capture(MilelixServiceIdentity.ServiceConfigFiles(),
                cleanup.Folder, MilelixServiceIdentity.PendingMarker, result.Log);
            // The backup is marked verified only after Prepare and the service identity capture
            // return without throwing. The config handoff is saved to the pending path together
            // with the value from CurrentSid.
            result.DataBackupFolder = cleanup.Folder;
            result.DataBackupVerified = true;
            MilelixConfigHandoff.Save(
                cleanup.Config, MilelixConfigHandoff.PendingPath,
                MilelixDataFiles.CurrentSid());
        }

        public void RemoveInstallations()
        {
            // Refuses to continue if the config changed since the backup, and clears orphan
            // entries before any uninstaller runs.
            cleanup.Config.RequireUnchangedConfig();
            CleanupOrphans(Entries(plan));
            foreach (MilelixDeskUpdater.UninstallCommand command in commands)
            {
                cleanup.Config.Verify();
                string arguments = command.Arguments;
                // msiexec runs get a verbose /L*V log in the result folder under a GUID file name,
                // so logs from separate uninstalls never overwrite each other.
                if (string.Equals(Path.GetFileName(command.FileName), "msiexec.exe",
                    StringComparison.OrdinalIgnoreCase))
                {
                    string log = Path.Combine(result.Folder,
                        "Uninstall-" + Guid.NewGuid().ToString("N") + ".log");
                    arguments = arguments + " /L*V " + MilelixDeskUpdater.QuoteWindowsArgument(log);
                    result.Log("MSI log: " + log);
                }
                // The timeout is 900000 ms, that is 15 minutes. The callback marks removal as
                // started.
                int code = MilelixDeskUpdater.RunElevated(
                    command.FileName, arguments, 900000, "حذف درسان‌دسک",
                    () => { removalStarted = true; result.Changed = true; });
                result.Log("Uninstall " + command.Description + "; exit=" + code);
                // 3010 and 1641 are the Windows Installer success-with-restart codes, so the step
                // stops and the folders stay in place. 1605 means the product is not installed:
                // orphans from a fresh strict scan are cleaned and the next command runs. Any
                // other non-zero code aborts.
                if (code == 3010 || code == 1641)
                {
                    throw new IOException("حذف به راه‌اندازی دوباره ویندوز نیاز دارد. پس از Restart، دوباره دکمه " + MilelixButtonNumbers.Number(MilelixButtonId.FullUninstall) + " را بزنید. بک‌آپ config حفظ شده است.");
                }
                if (code == 1605)
                {
                    CleanupOrphans(DiagnosticEngine.FindInstalledApplicationsStrict());
                    continue;
                }
                if (code != 0)
                {
                    throw new IOException("حذف کامل نشد؛ کد نصب‌کننده: " + code);
                }
            }
            // After a final orphan pass, any registered installation still found aborts the step,
            // so RemoveRemainders never deletes folders of a registered copy.
            CleanupOrphans(DiagnosticEngine.FindInstalledApplicationsStrict());
            if (DiagnosticEngine.FindInstalledApplicationsStrict().Count > 0)
            {
                throw new IOException("هنوز نسخه ثبت‌شده باقی مانده است؛ حذف پوشه‌ها انجام نشد. گزارش حذف را بررسی کنید.");
            }
        }

        internal static bool OwnService(string command, IList<MilelixDataRoot> roots)
        {
            string exe = MilelixDataServicePause.ServiceExecutable(command);
            // All three must hold: a non-empty executable path, a matching name, and a location
            // inside a MilelixDesk root.
            return !string.IsNullOrEmpty(exe) &&
                MilelixProcessCloser.IsMilelixName(
                    Path.GetFileNameWithoutExtension(exe)) &&
                roots.Any(r => r.Kind == MilelixDataKind.MilelixDesk &&
                    MilelixDataFiles.Inside(exe, r.Path));
        }

        private int Services(bool remove)
        {
            int count = 0;
            // Queries every service through WMI with a 15-second timeout. With remove false it
            // only counts owned services; with remove true it also deletes them, and the count
            // includes the deleted ones.
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                "SELECT * FROM Win32_Service"))
            {
                searcher.Options.Timeout = TimeSpan.FromSeconds(15);
                using (ManagementObjectCollection services = searcher.Get())
                {
                    foreach (ManagementObject service in services)
                    using (service)
                    {
                        if (!OwnService(Convert.ToString(service["PathName"]), cleanup.Roots))
                        {
                            continue;
                        }
                        count++;
                        if (!remove)
                        {
                            continue;
                        }
                        // Refreshes the service and rechecks that it is still owned and Stopped
                        // right before deleting it, so a service that changed since the query
                        // aborts the removal. A non-zero ReturnValue from Delete also throws.
                        service.Get();
                        if (!OwnService(Convert.ToString(service["PathName"]), cleanup.Roots) ||
                            Convert.ToString(service["State"]) != "Stopped")
                        {
                            throw new IOException("سرویس تغییر کرده یا هنوز روشن است؛ حذف آن متوقف شد.");
                        }
                        cleanup.Config.Verify();
                        removalStarted = true;
                        result.Changed = true;
                        result.Log("Delete stopped service: " + service["Name"] +
                            "; " + service["PathName"]);
                        using (ManagementBaseObject delete = service.InvokeMethod("Delete", null, null))
                        {
                            if (Convert.ToUInt32(delete["ReturnValue"]) != 0)
                            {
                                throw new IOException("حذف سرویس باقی‌مانده تأیید نشد.");
                            }
                        }
                    }
                }
            }
            return count;
        }

        public void RemoveRemainders()
        {
            // Pausing and process closing are repeated after the uninstallers have run. Only then
            // are owned services deleted, remainders removed (true means delete), and the cleanup
            // applied.
            pause.Pause();
            MilelixProcessCloser.EnsureClosed(new NativeMilelixProcessOperations(
                Entries(plan), result.Log), confirm, result.Log);
            MilelixDataServicePause.RequireNoRunningMilelix();
            Services(true);
            removalStarted = true;
            result.Changed = true;
            MilelixRemovalRemainders.Run(cleanup.Roots, true, result.Log);
            cleanup.Apply();
        }

        public void VerifyAbsent()
        {
            // Passes only if the tree is gone, the inspect-only remainder run succeeds, no owned
            // service or strictly found installation remains, and the config still verifies.
            cleanup.Tree.RequireAbsent();
            MilelixRemovalRemainders.Run(cleanup.Roots, false, result.Log);
            if (Services(false) != 0 ||
                DiagnosticEngine.FindInstalledApplicationsStrict().Count != 0)
            {
                throw new IOException("بخشی از ثبت برنامه یا سرویس باقی مانده است؛ حذف کامل تأیید نشد.");
            }
            cleanup.Config.Verify();
        }

        public void Dispose()
        {
            // pause is null when PrepareAndBackup failed before creating it, so there is nothing
            // to restore. Restore failures are logged, not thrown.
            if (pause == null)
            {
                return;
            }
            pause.PreserveStopped = removalStarted;
            pause.Dispose();
            foreach (string failure in pause.RestoreFailures)
            {
                result.Log("Service recovery failed: " + failure);
            }
        }
    }
}
