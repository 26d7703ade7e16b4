/*
 * Main window: a six-row layout holding the numbered action buttons with a tools toggle, a hidden
 * tool strip, the results grid, a summary line, a progress bar and a status line. Action buttons
 * start their work through Job, which lets one job run at a time by disabling every button listed
 * in actions. Report may be called from worker threads and hops onto the UI thread itself. The
 * closed flag and the IsDisposed checks keep a job that finishes after the window is gone from
 * touching it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PrilaVia
{
    /// <summary>
    /// The main window: the four numbered actions, the tool strip, the results table, the summary line
    /// and the progress of the running job. The jobs live in the DiagnosticForm.*.cs files of their areas.
    /// </summary>
    internal sealed partial class DiagnosticForm : Form
    {
        /// <summary>
        /// Every button Job disables, including the tool strip's reset button. toolsToggle is not
        /// added, so it stays clickable while a job runs.
        /// </summary>
        private readonly List<Button> actions = new List<Button>();
        private readonly FlowLayoutPanel tools;
        private readonly Button toolsToggle;
        private readonly DataGridView table;
        private readonly Label summary;
        private readonly ProgressBar progress;
        private readonly Label status;
        /// <summary>
        /// Set and cleared only by Job on the UI thread; a click that arrives while it is true does
        /// nothing.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Set by FormClosed so a failing job does not try to show a notice over a closed window.
        /// </summary>
        private bool closed;

        internal DiagnosticForm()
        {
            Text = "ابزار بررسی و رفع مشکل درسان\u200Cدسک";
            Font = MilelixTheme.UiFont(9.5f, FontStyle.Regular);
            ForeColor = MilelixDialogs.Ink;
            BackColor = MilelixDialogs.Background;
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(980, 640);
            MinimumSize = new Size(720, 480);
            // If the executable's icon cannot be extracted, the form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            TableLayoutPanel body = MilelixDialogs.Table(1);
            body.Padding = new Padding(16);
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // The six row styles match the Controls.Add rows below, in order. The tool strip's
            // AutoSize row collapses while the strip is hidden, and the grid takes the remaining
            // height.
            foreach (RowStyle row in new[] { new RowStyle(SizeType.Absolute, 56), new RowStyle(SizeType.AutoSize), new RowStyle(SizeType.Percent, 100F),
                                             new RowStyle(SizeType.Absolute, 56), new RowStyle(SizeType.Absolute, 26), new RowStyle(SizeType.Absolute, 26) })
                body.RowStyles.Add(row);
            body.RowCount = 6;

            FlowLayoutPanel main = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = new Padding(0) };
            Add(main, MilelixButtonId.Run, true, OnRun);
            Add(main, MilelixButtonId.Reinstall, false, OnReinstall);
            Add(main, MilelixButtonId.FullUninstall, false, OnFullUninstall);
            Add(main, MilelixButtonId.SaveSupport, false, OnSaveSupport);
            toolsToggle = MilelixDialogs.Button("ابزارها ▾", false);
            toolsToggle.Width = 110;
            // The lambda reads the tools field at click time, so it works even though tools is
            // assigned after this handler is attached.
            toolsToggle.Click += delegate { if (tools.Visible) tools.Visible = false; else ShowTools(); };
            main.Controls.Add(toolsToggle);

            tools = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, Visible = false, Margin = new Padding(0), BackColor = Color.FromArgb(233, 236, 239) };
            Add(tools, MilelixButtonId.CheckDns, false, OnCheckDns);
            // Unlike the buttons made by Add, this one gets no number binding. It is still added
            // to actions, so Job disables it.
            Button reset = MilelixDialogs.Button(MilelixIncomingLimits.ResetMenuText, false);
            reset.Width = TextRenderer.MeasureText(reset.Text, Font).Width + 40;
            reset.Click += delegate { OnResetIncoming(); };
            tools.Controls.Add(reset);
            actions.Add(reset);

            table = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                RowHeadersVisible = false,
                BackgroundColor = Color.White,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
            };
            table.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            table.Columns.Add("level", "وضعیت");
            table.Columns.Add("title", "مورد");
            table.Columns.Add("finding", "یافته");
            table.Columns.Add("solution", "راه\u200Cحل");
            // Fill weights 12:22:38:38 (sum 110) give the level column about 11% of the width and
            // each text column about 35%.
            table.Columns[0].FillWeight = 12;
            table.Columns[1].FillWeight = 22;
            table.Columns[2].FillWeight = 38;
            table.Columns[3].FillWeight = 38;

            summary = new Label { Dock = DockStyle.Fill, Font = MilelixTheme.UiFont(10f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleRight };
            progress = new ProgressBar { Dock = DockStyle.Fill, Minimum = 0, Maximum = 100 };
            status = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight, Text = "آماده" };

            body.Controls.Add(main, 0, 0);
            body.Controls.Add(tools, 0, 1);
            body.Controls.Add(table, 0, 2);
            body.Controls.Add(summary, 0, 3);
            body.Controls.Add(progress, 0, 4);
            body.Controls.Add(status, 0, 5);
            Controls.Add(body);
            // Only sets the flag; a job already running keeps going and its later UI calls rely on
            // the IsDisposed checks.
            FormClosed += delegate { closed = true; };
        }

        private void Add(FlowLayoutPanel panel, MilelixButtonId id, bool primary, Func<Task> job)
        {
            Button b = MilelixDialogs.Button(MilelixButtonNumbers.Label(id), primary);
            MilelixButtonNumbers.Bind(b, (int)id);
            // The minimum width is 150 pixels; otherwise it is the measured text plus 36. A
            // 200-pixel label gives 236.
            b.Width = Math.Max(150, TextRenderer.MeasureText(b.Text, Font).Width + 36);
            // An async void handler. Failures of work run through Job are caught inside Job, not
            // here.
            b.Click += async delegate { await job(); };
            panel.Controls.Add(b);
            actions.Add(b);
        }

        /// <summary>Opens the tool strip.</summary>
        internal void ShowTools()
        {
            tools.Visible = true;
            toolsToggle.Text = "ابزارها ▴";
        }

        /// <summary>
        /// Runs one job at a time: the buttons are disabled until it ends, and whatever it throws is
        /// shown to the user in a notice.
        /// </summary>
        private async Task Job(string title, Func<Task> work)
        {
            // A call while another job runs returns at once without running work; nothing is
            // queued.
            if (busy) return;
            busy = true;
            foreach (Button b in actions) b.Enabled = false;
            Report(0, title + "…");
            try { await work(); }
            catch (Exception ex)
            {
                // Resets the bar to 0 and marks the title as failed; the exception text goes only
                // to the notice.
                Report(0, title + ": انجام نشد");
                if (!closed) MilelixDialogs.Notice(this, title, ex.Message);
            }
            finally
            {
                busy = false;
                // Buttons are re-enabled only if the form still exists; busy is cleared either
                // way, so a later job can start.
                if (!IsDisposed) foreach (Button b in actions) b.Enabled = true;
            }
        }

        /// <summary>The progress bar and status line; callable from any thread (MilelixDownloadProgress's report).</summary>
        internal void Report(int percent, string text)
        {
            if (IsDisposed) return;
            // BeginInvoke posts the call and returns without waiting. The posted call re-enters
            // Report on the UI thread and passes the checks again.
            if (InvokeRequired) { BeginInvoke((Action)(() => Report(percent, text))); return; }
            // Values are clamped into the bar's 0–100 range, so 120 shows as 100 and -5 as 0.
            progress.Value = Math.Max(0, Math.Min(100, percent));
            status.Text = text ?? "";
        }

        private void ShowResults(DiagnosticScan scan)
        {
            table.Rows.Clear();
            foreach (DiagnosticResult r in scan.Results)
            {
                int i = table.Rows.Add(LevelText(r.Level), r.Title, r.Finding, r.Solution);
                // Error rows take the Problems colour, Warning rows the Notes colour, and every
                // other level the Healthy colour.
                table.Rows[i].DefaultCellStyle.ForeColor = ToneColor(r.Level == DiagnosticLevel.Error ? SummaryTone.Problems : r.Level == DiagnosticLevel.Warning ? SummaryTone.Notes : SummaryTone.Healthy);
            }
        }

        internal static string LevelText(DiagnosticLevel level)
        {
            // Info, or any level other than Error and Warning, gets the third text.
            return level == DiagnosticLevel.Error ? "ایراد" : level == DiagnosticLevel.Warning ? "نیازمند بررسی" : "اطلاع";
        }

        private void ShowSummary(string text, SummaryTone tone)
        {
            summary.Text = text;
            summary.ForeColor = ToneColor(tone);
        }

        private static Color ToneColor(SummaryTone tone)
        {
            return tone == SummaryTone.Problems ? MilelixDialogs.ErrorTone : tone == SummaryTone.Notes ? MilelixDialogs.WarningTone : MilelixDialogs.HealthyTone;
        }
    }
}
