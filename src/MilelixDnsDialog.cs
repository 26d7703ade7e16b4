/*
 * Shows a DNS scan report and lets the user pick a network adapter and one repair, returning the
 * choice through DialogResult rather than running it. The guidance text and the visible buttons
 * depend on three inputs: whether the scan is healthy, whether MilelixDnsRepair.HasBackup reports
 * an earlier change, and whether a policy message was passed. After the dialog closes, the caller
 * reads DialogResult and SelectedAdapter. Yes means set adapter DNS, No means write hosts entries,
 * Abort means restore, Retry means scan again and Cancel means close.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace PrilaVia
{
    internal sealed class MilelixDnsDialog : Form
    {
        /// <summary>
        /// Filled once in the constructor from the networks list; SelectedAdapter reads its current
        /// item, which is null until one is chosen.
        /// </summary>
        private readonly ComboBox adapters;
        internal MilelixDnsAdapter SelectedAdapter { get { return adapters.SelectedItem as MilelixDnsAdapter; } }

        internal MilelixDnsDialog(MilelixDnsScan scan, List<MilelixDnsAdapter> networks, string policy)
        {
            Text = "بررسی و اصلاح DNS — 3.5.9";
            Font = MilelixTheme.UiFont(9.5f, FontStyle.Regular);
            ForeColor = MilelixDialogs.Ink;
            BackColor = MilelixDialogs.Background;
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(800, 700);
            MinimumSize = new Size(360, 300);
            ShowInTaskbar = false;
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            TableLayoutPanel body = MilelixDialogs.Table(1);
            body.Padding = new Padding(24);
            body.RowCount = 5;
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            body.RowStyles.Clear();
            // Fixed heights for the heading, report, guide, adapter picker and button rows; the
            // button row (index 4) is overwritten on every layout pass with the wrapped height.
            foreach (int height in new[] { 60, 340, 65, 64, 110 })
                body.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            body.Controls.Add(new Label { Text = "بررسی تبدیل نام دامنه‌های dalmeza‌دسک", Dock = DockStyle.Fill, Font = MilelixTheme.UiFont(14F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft, UseCompatibleTextRendering = true }, 0, 0);

            RichTextBox report = new RichTextBox();
            report.ReadOnly = true;
            report.Dock = DockStyle.Fill;
            report.BackColor = Color.White;
            report.Font = Font;
            report.RightToLeft = RightToLeft.Yes;
            // The copy button calls Describe again, so the clipboard gets the same kind of text
            // the report shows.
            report.Text = scan.Describe();
            report.DetectUrls = false;
            report.BorderStyle = BorderStyle.FixedSingle;
            body.Controls.Add(report, 0, 1);

            bool backup = MilelixDnsRepair.HasBackup;
            // A non-null policy replaces the guide entirely; otherwise an existing backup takes
            // precedence over scan health, so after a change the user is pointed to restore even
            // when DNS now works.
            string guide = policy ?? (backup
                ? "تغییر قبلی این ابزار هنوز فعال است. برای برگرداندن آن، «بازگردانی DNS / hosts» را بزنید."
                : scan.Healthy
                ? "DNS درست کار می‌کند؛ تغییری لازم نیست."
                : "یکی از دو راه را انتخاب کنید: تنظیم DNS کارت شبکه، یا ثبت دامنه‌ها در hosts.");
            body.Controls.Add(new Label { Text = guide, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, UseCompatibleTextRendering = true }, 0, 2);

            Panel networkPanel = new Panel { Dock = DockStyle.Fill };
            adapters = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Bottom, Font = Font, IntegralHeight = false, DropDownHeight = 160 };
            foreach (MilelixDnsAdapter adapter in networks) adapters.Items.Add(adapter);
            // An adapter is preselected only when there is exactly one; with several, the DNS
            // button stays disabled until the user picks one.
            if (adapters.Items.Count == 1) adapters.SelectedIndex = 0;
            networkPanel.Controls.Add(adapters);
            networkPanel.Controls.Add(new Label { Text = networks.Count > 1 ? "کارت شبکه فعال موردنظر را انتخاب کنید:" : "کارت شبکه:", Dock = DockStyle.Top, Height = 26 });
            body.Controls.Add(networkPanel, 0, 3);

            TableLayoutPanel actions = MilelixDialogs.Table(1);
            Button dns = MilelixDialogs.Button("تنظیم DNS پاسخ‌گو", true);
            Button services = MilelixDialogs.Button("ثبت در hosts", false);
            Button restore = MilelixDialogs.Button("بازگردانی DNS / hosts", false);
            Button again = MilelixDialogs.Button("بررسی دوباره", false);
            Button copy = MilelixDialogs.Button("کپی نتیجه", false);
            Button close = MilelixDialogs.Button("بستن", false);
            Button[] all = { dns, services, restore, again, copy, close };
            List<Button> shown = new List<Button>();
            // Repair buttons appear only for an unhealthy scan with no backup and no policy; the
            // DNS option also needs at least one working server and one adapter, while hosts needs
            // neither.
            if (!scan.Healthy && !backup && policy == null)
            {
                if (scan.WorkingServers.Length > 0 && networks.Count > 0) shown.Add(dns);
                shown.Add(services);
            }
            // Because the repair buttons require no backup, a backup shows restore in their place.
            if (backup && policy == null) shown.Add(restore);
            // Rescan, copy and close are shown in every case.
            shown.AddRange(new[] { again, copy, close });
            // Set from the starting selection and again on every change, since no adapter may be
            // selected at first.
            dns.Enabled = SelectedAdapter != null;
            adapters.SelectedIndexChanged += delegate { dns.Enabled = SelectedAdapter != null; };
            dns.Click += delegate { DialogResult = DialogResult.Yes; Close(); };
            services.Click += delegate { DialogResult = DialogResult.No; Close(); };
            restore.Click += delegate { DialogResult = DialogResult.Abort; Close(); };
            again.Click += delegate { DialogResult = DialogResult.Retry; Close(); };
            // Copy leaves the dialog open; a clipboard exception is shown as a notice instead of
            // propagating.
            copy.Click += delegate { try { Clipboard.SetText(scan.Describe()); } catch (Exception x) { MilelixDialogs.Notice(this, "کپی نتیجه", x.Message); } };
            close.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            // Pressing Esc triggers close, so it also returns Cancel.
            CancelButton = close;
            body.Controls.Add(actions, 0, 4);
            Controls.Add(body);
            // MilelixDialogFrame calls the delegate with a width and a scale. The scale here is
            // the current padding against its 24-pixel design value, never below 1. The delegate
            // wraps only the shown buttons into the action row and stores that height in row 4.
            new MilelixDialogFrame(this, body, () => Math.Max(1, body.Padding.Left / 24F), delegate(int width, float scale)
            {
                body.RowStyles[4].Height = MilelixDialogFrame.Wrap(actions, all, shown.ToArray(), width - body.Padding.Horizontal, scale);
                // Returns the sum of all row heights plus vertical padding; with a 50-pixel button
                // row, 60+340+65+64+50 = 579 plus 48 padding gives 627.
                return (int)Math.Ceiling(body.RowStyles.Cast<RowStyle>().Sum(row => row.Height) + body.Padding.Vertical);
            });
        }
    }
}
