/*
 * Runs button 1 from end to end: scan, let the user pick repairs, run them, scan again and sum up.
 * OnRun owns one UnifiedOutcome, which holds the latest scan and the warnings. Execute and the
 * failure callback add to it as the chosen repairs run, and ReportText turns it into the text kept
 * in lastReport and saved on the desktop. Execute throws for any action it cannot carry out, which
 * is how FreshRepairQueue learns of a failure. Finish is shared with the install step and writes
 * its lines to the caller's log.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PrilaVia
{
    // Button 1: scan, propose the repairs once, run them in a row, scan again and sum up.
    internal sealed partial class DiagnosticForm
    {
        /// <summary>The report of the last check, for the support package.</summary>
        private string lastReport;

        private Task OnRun()
        {
            return Job(MilelixButtonNumbers.Label(MilelixButtonId.Run), async delegate
            {
                MaintenanceResult log = new MaintenanceResult();
                log.CreateFolder("Check");
                // Shared by Execute and the failure callback. Its Scan is replaced by the second
                // scan when one runs.
                UnifiedOutcome outcome = new UnifiedOutcome();
                // Clears the summary left by an earlier run before the new scan starts.
                ShowSummary("", SummaryTone.Healthy);
                DiagnosticScan scan = await Task.Run(() => DiagnosticEngine.Scan(Report, log));
                outcome.Scan = scan;
                ShowResults(scan);

                List<FreshRepairOffer> offers = FreshRepairPlanner.Build(scan.Results);
                List<FreshRepairOffer> selected;
                // When there is an automatic offer, the dialog decides: Yes selects all offers, No
                // selects only those for errors, and any other answer selects none. When there are
                // offers but none is automatic, all are taken, since they only give guidance. When
                // there are no offers, the optional service repair is asked about on its own.
                if (offers.Any(o => o.Automatic))
                {
                    DialogResult choice = MilelixDialogs.Show(this, FreshRepairPlanner.ChoiceDialog(offers));
                    selected = FreshRepairPlanner.Select(offers, choice == DialogResult.Yes ? FreshRepairScope.All
                        : choice == DialogResult.No ? FreshRepairScope.ErrorsOnly : FreshRepairScope.None);
                }
                else if (offers.Count == 0)
                {
                    FreshRepairOffer optional = FreshRepairPlanner.OptionalService();
                    selected = MilelixDialogs.Show(this, optional.Dialog()) == DialogResult.Yes
                        ? new List<FreshRepairOffer> { optional } : new List<FreshRepairOffer>();
                }
                else selected = offers;

                List<FreshRepairOffer> failed = new List<FreshRepairOffer>();
                // Offers run while the form stays open. A repair that throws is passed to the
                // callback, which marks it failed and keeps its message for the report.
                List<FreshRepairOffer> ran = await FreshRepairQueue.Run(selected, () => !closed,
                    offer => Execute(offer, outcome, log),
                    (offer, ex) =>
                    {
                        failed.Add(offer);
                        outcome.RepairWarnings.Add(offer.Label + ": " + ex.Message);
                        log.Log("Repair " + offer.Action + " failed: " + ex);
                    });
                // If the form was closed during the repairs, the job ends here, with no second
                // scan, report or summary.
                if (closed) return;
                // Manual offers were never run. Their findings and solutions are shown together in
                // one notice.
                List<FreshRepairOffer> manual = selected.Where(o => !o.Automatic).ToList();
                if (manual.Count > 0)
                    MilelixDialogs.Notice(this, "راهنمای موارد دستی", string.Join(Environment.NewLine + Environment.NewLine,
                        manual.Select(o => o.Label + ":" + Environment.NewLine + string.Join(Environment.NewLine,
                            o.Findings.Select(f => "• " + f.Title + " — " + f.Solution).ToArray())).ToArray()));

                // The second scan runs only when some repair ran. StillPresent then names the
                // offers that ran but whose findings came back, and those count as failed too.
                if (ran.Count > 0)
                {
                    DiagnosticScan after = await Task.Run(() => DiagnosticEngine.Scan(Report, log));
                    outcome.Scan = after;
                    ShowResults(after);
                    foreach (FreshRepairOffer o in FreshRepairPlanner.StillPresent(ran, after.Results))
                    {
                        failed.Add(o);
                        outcome.Warnings.Add(o.Label + ": پس از اصلاح هنوز برقرار است.");
                    }
                }
                int problems, notes;
                UnifiedSummary.Count(outcome, out problems, out notes);
                SummaryTone tone;
                // The successful count is the offers that ran and are not in failed. For example,
                // three run with one still present after the second scan gives two.
                string text = UnifiedSummary.Text(ran.Count - ran.Count(failed.Contains), problems, notes, out tone);
                lastReport = ReportText(outcome, log);
                // The file name carries the local time to the second, written with invariant
                // digits. lastReport keeps the same text for the support package.
                string saved = SaveOnDesktop("PrilaVia-report-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".txt", lastReport);
                log.Log("Report saved: " + saved);
                ShowSummary(text, tone);
                Report(100, "گزارش: " + saved);
            });
        }

        /// <summary>Runs one automatic offer's repair; a failure throws so the queue records it.</summary>
        private async Task Execute(FreshRepairOffer offer, UnifiedOutcome outcome, MaintenanceResult log)
        {
            // Each action kind maps to one repair. Execute completes only when that repair's
            // awaited steps are done, and a kind without a case throws so it is counted as failed.
            log.Log("Repair " + offer.Action + ": " + offer.Label);
            switch (offer.Action)
            {
                case DiagnosticActionKind.RepairService:
                    // Finish runs off the UI thread. Its summary is shown either way, and also
                    // becomes a warning when it needs attention.
                    MilelixFinishOutcome finish = await Task.Run(() => Finish(MaintenanceSecurity.IsAdministrator, log));
                    if (finish.NeedsAttention) outcome.Warnings.Add(finish.Summary);
                    MilelixDialogs.Notice(this, offer.Label, finish.Summary);
                    break;
                case DiagnosticActionKind.CheckDns:
                    await DnsTool();
                    break;
                case DiagnosticActionKind.CleanupRegistry:
                    // CleanupRegistry removes every installation without asking first, and
                    // installs only when the removal succeeded. A failed removal throws so the
                    // offer is recorded as failed.
                    if (await FullRemoval(false)) await DownloadAndInstall(outcome);
                    else throw new IOException("حذف نسخه\u200Cهای قبلی انجام نشد؛ نصب تازه انجام نشد.");
                    break;
                case DiagnosticActionKind.UpdateMilelixDesk:
                    await DownloadAndInstall(outcome);
                    break;
                default:
                    throw new InvalidOperationException("برای «" + offer.Label + "» اصلاح خودکاری در این ابزار نیست.");
            }
        }

        /// <summary>
        /// The finish step, which repairs the service; without administrator rights it asks for them
        /// through its elevated helper.
        /// </summary>
        internal static MilelixFinishOutcome Finish(bool administrator, MaintenanceResult log)
        {
            // The operations object is built with the same administrator flag as the step. Its log
            // path is copied onto the outcome, and each of the outcome's lines goes to the
            // caller's log.
            NativeMilelixFinishOperations ops = new NativeMilelixFinishOperations(administrator);
            MilelixFinishOutcome finish = MilelixFinishStep.Run(ops, administrator);
            finish.LogPath = ops.LogPath;
            foreach (string line in finish.Lines) log.Log("Finish: " + line);
            log.Log("Finish: " + finish.Summary + " (log " + ops.LogPath + ")");
            return finish;
        }

        /// <summary>The report: every result with its solution, the evidence read, the repairs' outcome.</summary>
        private static string ReportText(UnifiedOutcome outcome, MaintenanceResult log)
        {
            // Results come first, each with its level, title and finding, plus its solution when
            // there is one. Then come the scan's evidence texts, then the repair warnings followed
            // by the other warnings, and last the log path.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("PrilaVia report " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            foreach (DiagnosticResult r in outcome.Scan.Results)
            {
                sb.AppendLine();
                sb.AppendLine("[" + LevelText(r.Level) + "] " + r.Title);
                sb.AppendLine(r.Finding);
                if (!string.IsNullOrEmpty(r.Solution)) sb.AppendLine("راه\u200Cحل: " + r.Solution);
            }
            foreach (string part in outcome.Scan.Report) sb.AppendLine().AppendLine(part);
            foreach (string w in outcome.RepairWarnings.Concat(outcome.Warnings)) sb.AppendLine("! " + w);
            sb.AppendLine().AppendLine("log: " + log.LogPath);
            return sb.ToString();
        }

        internal static string SaveOnDesktop(string name, string text)
        {
            // CreateDirectory does nothing when the folder already exists. WriteAllText replaces
            // any file with the same name, and Encoding.UTF8 writes a byte order mark.
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            Directory.CreateDirectory(desktop);
            string path = Path.Combine(desktop, name);
            File.WriteAllText(path, text, Encoding.UTF8);
            return path;
        }
    }
}
