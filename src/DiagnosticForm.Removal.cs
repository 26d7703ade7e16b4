/*
 * FullRemoval removes every registered installation, after an optional confirmation, and reports
 * the outcome in a dialog. The work runs on a thread-pool thread. When running instances are found
 * there, confirm shows the close question on the UI thread through Invoke and returns the answer.
 * Button 3 calls it with the question; button 1's registry cleanup calls it without, and installs
 * afresh only when it returns true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PrilaVia
{
    // Button 3: back up, remove every installation and check that nothing is left.
    internal sealed partial class DiagnosticForm
    {
        private Task OnFullUninstall()
        {
            return Job(MilelixButtonNumbers.Label(MilelixButtonId.FullUninstall), async delegate { await FullRemoval(true); });
        }

        /// <summary>The removal with its backup; ask shows the confirmation first. True when removed.</summary>
        private async Task<bool> FullRemoval(bool ask)
        {
            string title = MilelixButtonNumbers.Label(MilelixButtonId.FullUninstall);
            // Any answer other than Yes returns false; nothing is removed and no log folder is
            // made.
            if (ask && MilelixDialogs.Show(this, new MilelixDialogModel
            {
                Title = title,
                Summary = "همهٔ نسخه\u200Cهای درسان\u200Cدسک، سرویس، پوشه\u200Cها، میان\u200Cبرها و ثبت\u200Cهای آن از این رایانه حذف می\u200Cشوند.",
                Details = "پیش از حذف، داده\u200Cها و تنظیمات در یک فایل zip در پوشهٔ «اسناد ← PrilaVia Backups» ذخیره و بررسی می\u200Cشوند؛ تنظیمات پس از نصب دوباره برگردانده می\u200Cشوند.",
                Notice = "اتصال\u200Cهای فعال قطع می\u200Cشوند.",
                Confirmation = true,
                Tone = DialogTone.Warning,
                PrimaryText = "حذف کامل",
                CancelText = "انصراف"
            }) != DialogResult.Yes) return false;

            MaintenanceResult result = new MaintenanceResult();
            result.CreateFolder("FullUninstall");
            // Called by the removal on the thread-pool thread. Invoke runs the dialog on the UI
            // thread and blocks until it is answered, so the removal receives the user's answer as
            // a bool.
            Func<List<RunningMilelixProcess>, bool> confirm = running => (bool)Invoke((Func<bool>)(() => MilelixDialogs.Show(this, new MilelixDialogModel
            {
                Title = title,
                Summary = "درسان\u200Cدسک باز است و برای حذف بسته می\u200Cشود:",
                Details = string.Join(Environment.NewLine, running.Select(p => p.ToString()).ToArray()),
                Confirmation = true,
                Tone = DialogTone.Warning,
                PrimaryText = "بستن و ادامه",
                CancelText = "انصراف"
            }) == DialogResult.Yes));
            // Set inside the thread-pool delegate and read after the await, as the message for a
            // failure.
            string error = null;
            Report(20, title + "…");
            await Task.Run(delegate
            {
                try
                {
                    MilelixUpdatePlan plan = new MilelixUpdatePlan();
                    plan.OldInstallations.AddRange(DiagnosticEngine.FindInstalledApplicationsStrict());
                    result.Log("Full removal: " + plan.OldInstallations.Count + " registrations");
                    using (NativeMilelixFullRemoval removal = new NativeMilelixFullRemoval(plan, result, confirm))
                        MilelixFullRemovalFlow.Run(removal);
                    // Success is set only after the whole flow returns. Any exception skips it and
                    // leaves its message in error.
                    result.Success = true;
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                    result.Log("Full removal stopped: " + ex);
                }
            });
            result.Message = result.Success ? "درسان\u200Cدسک و همهٔ باقی\u200Cمانده\u200Cهای آن حذف شد." : "حذف کامل انجام نشد: " + error;
            Report(100, result.Message);
            // The backup line appears only when a backup folder was set, and is marked as checked
            // when the backup was verified. The log path is always shown.
            MilelixDialogs.Show(this, new MilelixDialogModel
            {
                Title = title,
                Summary = result.Message,
                Tone = result.Success ? DialogTone.Info : DialogTone.Error,
                Details = (result.DataBackupFolder != null ? "بک\u200Cآپ: " + result.DataBackupFolder + (result.DataBackupVerified ? " (بررسی شد)" : "") + Environment.NewLine : "")
                    + "گزارش: " + result.LogPath
            });
            return result.Success;
        }
    }
}
