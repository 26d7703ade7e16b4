/*
 * DownloadAndInstall downloads the installer, runs it elevated, restores a pending config handoff
 * and service identity, runs the finish step and shows the outcome. Button 2 calls it with no
 * outcome. Button 1's repairs pass their UnifiedOutcome, so a finish that needs attention becomes
 * a warning in the report. An installer exit code other than 0 or 3010 throws before any restore
 * or finish step runs.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace PrilaVia
{
    // Button 2: download the installer with progress, install it, hand back what a removal kept and
    // run the finish step.
    internal sealed partial class DiagnosticForm
    {
        private Task OnReinstall()
        {
            return Job(MilelixButtonNumbers.Label(MilelixButtonId.Reinstall), () => DownloadAndInstall(null));
        }

        private async Task DownloadAndInstall(UnifiedOutcome outcome)
        {
            const string title = "نصب درسان\u200Cدسک";
            MaintenanceResult log = new MaintenanceResult();
            log.CreateFolder("Install");
            string url = MilelixNetworkSettings.InstallerUrl;
            MilelixDownloadProgress progress = new MilelixDownloadProgress(Report);
            Report(5, "دریافت فایل نصب…");
            string file = await Task.Run(() => MilelixDeskUpdater.Download(url, progress, log.Log));
            Report(50, title + "…");
            // The downloaded installer is deleted in the finally block whether or not the install
            // succeeded, and any error from that delete is ignored.
            try
            {
                int code = await Task.Run(() => MilelixDeskUpdater.RunElevated(file, MilelixNetworkSettings.InstallerArguments, 900000, title, () => log.Changed = true));
                log.Log("Installer exit=" + code);
                // 3010 is success that asks for a restart.
                if (code != 0 && code != 3010) throw new IOException("نصب کامل نشد؛ کد نصب\u200Cکننده: " + code);
            }
            finally { try { File.Delete(file); } catch (Exception) { } }

            Report(75, "برگرداندن تنظیمات…");
            await Task.Run(() => RestorePending(log));
            Report(85, "اجرای سرویس و برنامه…");
            MilelixFinishOutcome finish = await Task.Run(() => Finish(MaintenanceSecurity.IsAdministrator, log));
            if (outcome != null && finish.NeedsAttention) outcome.Warnings.Add(finish.Summary);
            Report(100, finish.Summary);
            MilelixDialogs.Show(this, new MilelixDialogModel
            {
                Title = title,
                Summary = "نسخهٔ جدید نصب شد. " + finish.Summary,
                Tone = finish.NeedsAttention ? DialogTone.Warning : DialogTone.Info,
                Details = "گزارش: " + log.LogPath
            });
        }

        /// <summary>Puts a removal's config handoff and service identity into the new installation, with its services paused meanwhile.</summary>
        static void RestorePending(MaintenanceResult log)
        {
            // Returns at once when neither pending file is there. Otherwise the data services of
            // the currently registered installations are paused, the config handoff is restored
            // before the service identity, and leaving the using block disposes the pause.
            if (!File.Exists(MilelixConfigHandoff.PendingPath) && !File.Exists(MilelixServiceIdentity.PendingMarker)) return;
            using (MilelixDataServicePause pause = new MilelixDataServicePause(MilelixCleanInstall.DataRoots(DiagnosticEngine.FindInstalledApplicationsStrict()), log.Log))
            {
                pause.Pause();
                MilelixConfigHandoff.RestorePending(log.Log);
                MilelixServiceIdentity.RestorePending(log.Log);
            }
        }
    }
}
