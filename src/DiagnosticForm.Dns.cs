/*
 * Runs the DNS tool, either as its own job or as a repair from button 1. Each round shows
 * MilelixDnsDialog with the latest scan and adapter list, turns the answer into at most one
 * change, runs that change off the UI thread, and scans again for the next round. The loop ends
 * when the form closes, or when the dialog returns an answer other than Yes, No, Abort or Retry.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PrilaVia
{
    // Tool 5: scan the names, show MilelixDnsDialog and carry out its choice; every change is
    // followed by a new scan shown in the dialog.
    internal sealed partial class DiagnosticForm
    {
        private Task OnCheckDns()
        {
            return Job(MilelixButtonNumbers.Label(MilelixButtonId.CheckDns), DnsTool);
        }

        private async Task DnsTool()
        {
            MaintenanceResult log = new MaintenanceResult();
            log.CreateFolder("Dns");
            Report(30, "بررسی DNS…");
            MilelixDnsScan scan = await Task.Run(() => MilelixDnsProbe.Scan());
            while (!closed)
            {
                List<MilelixDnsAdapter> adapters;
                // A failed adapter listing is only logged; the dialog still opens, with an empty
                // list.
                try { adapters = MilelixDnsRepair.Adapters(); }
                catch (Exception ex) { log.Log("DNS adapters: " + ex.Message); adapters = new List<MilelixDnsAdapter>(); }
                Report(100, scan.Healthy ? "DNS درست است." : "DNS درست نیست.");
                DialogResult choice;
                MilelixDnsAdapter adapter;
                using (MilelixDnsDialog dialog = new MilelixDnsDialog(scan, adapters, UnifiedDns.PolicyText))
                {
                    choice = dialog.ShowDialog(this);
                    adapter = dialog.SelectedAdapter;
                }
                // The working servers come from the scan shown in the dialog and are read before
                // any change runs.
                string[] working = scan.WorkingServers;
                Action change = choice == DialogResult.Yes ? () => MilelixDnsRepair.SetDns(adapter, working, log.Log)
                    : choice == DialogResult.No ? () => MilelixDnsRepair.WriteHosts(log.Log)
                    : choice == DialogResult.Abort ? (Action)(() => MilelixDnsRepair.Restore(log.Log))
                    : null;
                // Retry leaves change null and goes straight to a new scan.
                if (change == null && choice != DialogResult.Retry) return;
                if (change != null)
                {
                    // A failed change is logged and shown, and the loop still rescans, so the next
                    // dialog shows the current state.
                    try { await Task.Run(change); }
                    catch (Exception ex)
                    {
                        log.Log("DNS change " + choice + " failed: " + ex);
                        MilelixDialogs.Notice(this, "بررسی و اصلاح DNS", ex.Message);
                    }
                }
                Report(30, "بررسی دوبارهٔ DNS…");
                scan = await Task.Run(() => MilelixDnsProbe.Scan());
            }
        }
    }
}
