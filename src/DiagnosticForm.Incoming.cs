using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PrilaVia
{
    // The tool-strip item and the --reset-incoming start: detect, ask once, back up and reset.
    internal sealed partial class DiagnosticForm
    {
        private Task OnResetIncoming()
        {
            return Job(MilelixIncomingLimits.ResetMenuText, async delegate
            {
                MaintenanceResult log = new MaintenanceResult();
                log.CreateFolder("IncomingReset");
                NativeIncomingOps ops = new NativeIncomingOps(log);
                MilelixIncomingLimits.Detection d = await Task.Run(() => MilelixIncomingLimits.Detect(ops));
                if (!AskReset(this, d)) return;
                if (ops.Administrator)
                {
                    ExtraOutcome outcome = await Task.Run(() => MilelixIncomingLimits.Reset(ops));
                    Report(100, outcome.Message);
                    ShowOutcome(this, outcome);
                    return;
                }
                // Without administrator rights this program starts again elevated and asks there.
                int code = await Task.Run(() => MilelixDeskUpdater.RunElevated(Application.ExecutablePath, MilelixIncomingLimits.ResetArgument, 600000, MilelixIncomingLimits.ResetMenuText, delegate { }));
                log.Log("Elevated incoming reset exit=" + code);
                Report(100, MilelixIncomingLimits.ResetMenuText + ": " + (code == 0 ? "انجام شد" : "کامل نشد"));
            });
        }

        /// <summary>The --reset-incoming start: the same question and reset in a window of its own.</summary>
        internal static int ResetIncomingAlone()
        {
            MaintenanceResult log = new MaintenanceResult();
            log.CreateFolder("IncomingReset");
            NativeIncomingOps ops = new NativeIncomingOps(log);
            // Nothing reset is not reported as done: the exit code is not 0.
            if (!AskReset(null, MilelixIncomingLimits.Detect(ops))) return 2;
            ExtraOutcome outcome = MilelixIncomingLimits.Reset(ops);
            ShowOutcome(null, outcome);
            return outcome.State == ExtraState.Attention ? 1 : 0;
        }

        /// <summary>With nothing to reset says so; otherwise asks the reset question.</summary>
        static bool AskReset(IWin32Window owner, MilelixIncomingLimits.Detection d)
        {
            if (!d.Limits.Any(l => l.Reset.Count > 0))
            {
                MilelixDialogs.Notice(owner, MilelixIncomingLimits.ResetMenuText, d.Error ?? "محدودیتی برای بازگرداندن پیدا نشد.");
                return false;
            }
            return MilelixDialogs.Show(owner, MilelixIncomingLimits.Question(d.Limits)) == DialogResult.Yes;
        }

        static void ShowOutcome(IWin32Window owner, ExtraOutcome outcome)
        {
            MilelixDialogs.Show(owner, new MilelixDialogModel
            {
                Title = MilelixIncomingLimits.ResetMenuText,
                Summary = outcome.Message,
                Tone = outcome.State == ExtraState.Attention ? DialogTone.Warning : DialogTone.Info
            });
        }
    }
}
