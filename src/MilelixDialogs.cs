/*
 * Builds the program's right-to-left dialogs from a MilelixDialogModel and keeps each dialog's
 * height fitted to its content. Show puts together a form with a title label, a read-only text box
 * filled by Body and up to three buttons, then hands the form to MilelixDialogFrame. The frame
 * calls Fit when the form loads, when its client size changes and when the body's font changes.
 * Fit calls the layout delegate that Show supplies. That delegate sizes the text row from the
 * measured, wrapped lines, and sizes the button row through Wrap, which moves the visible buttons
 * into a FlowLayoutPanel it creates on first use.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace PrilaVia
{
    /// <summary>
    /// Gives the dialogs a single font family, at whatever size and style each caller asks for.
    /// </summary>
    internal static class MilelixTheme
    {
        /// <summary>Tahoma carries Persian text on every Windows; Mono falls back to a font it has.</summary>
        internal static Font UiFont(float size, FontStyle style)
        {
            // Each call returns a new Font: Show uses one as the form's font and another, bold and
            // larger, for the title label.
            return new Font("Tahoma", size, style);
        }
    }

    /// <summary>The shared look of the program's dialogs and the one dialog that shows a MilelixDialogModel.</summary>
    internal static class MilelixDialogs
    {
        internal static readonly Color Ink = Color.FromArgb(33, 37, 41);
        internal static readonly Color Background = Color.FromArgb(248, 249, 250);
        /// <summary>
        /// Accent fills and borders only the primary button, so it stays private to this class.
        /// </summary>
        static readonly Color Accent = Color.FromArgb(13, 110, 253);
        /// <summary>
        /// Show colors the dialog title with ErrorTone or WarningTone according to the model's
        /// Tone, and with Ink for any other tone.
        /// </summary>
        internal static readonly Color ErrorTone = Color.FromArgb(176, 42, 55), WarningTone = Color.FromArgb(153, 102, 0), HealthyTone = Color.FromArgb(25, 135, 84);

        /// <summary>
        /// The panel is docked to fill, with zero margin and padding, and has no row setup, so each
        /// caller adds its own padding and row and column styles.
        /// </summary>
        internal static TableLayoutPanel Table(int columns)
        {
            return new TableLayoutPanel { ColumnCount = columns, Dock = DockStyle.Fill, Margin = new Padding(0), Padding = new Padding(0) };
        }

        /// <summary>
        /// FlatStyle.Flat with UseVisualStyleBackColor off lets BackColor and the border color
        /// show. Height 36 and margin 6 are unscaled starting values that Wrap later replaces with
        /// scaled ones.
        /// </summary>
        internal static Button Button(string text, bool primary)
        {
            Button b = new Button
            {
                Text = text,
                AutoSize = false,
                FlatStyle = FlatStyle.Flat,
                UseVisualStyleBackColor = false,
                BackColor = primary ? Accent : Color.White,
                ForeColor = primary ? Color.White : Ink,
                Height = 36,
                Margin = new Padding(6)
            };
            // A primary button's border matches its fill, so only secondary buttons show a visible
            // grey outline.
            b.FlatAppearance.BorderColor = primary ? Accent : Color.FromArgb(173, 181, 189);
            return b;
        }

        /// <summary>
        /// An OK-only information box, read right to left and aligned right to match the dialogs'
        /// reading direction.
        /// </summary>
        internal static void Notice(IWin32Window owner, string title, string text)
        {
            MessageBox.Show(owner, text, title, MessageBoxButtons.OK, MessageBoxIcon.Information,
                MessageBoxDefaultButton.Button1, MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign);
        }

        /// <summary>
        /// Shows the model and returns the choice: Yes for the primary button, No for the secondary one,
        /// Cancel for cancel or close. A model that is not a confirmation has only its primary button.
        /// </summary>
        internal static DialogResult Show(IWin32Window owner, MilelixDialogModel model)
        {
            // The form is disposed as soon as ShowDialog returns; only the DialogResult leaves
            // this block.
            using (Form form = new Form())
            {
                form.Text = model.Title ?? "";
                form.Font = MilelixTheme.UiFont(9.5f, FontStyle.Regular);
                form.ForeColor = Ink;
                form.BackColor = Background;
                // Child controls inherit RightToLeft, so the title, text and buttons all read from
                // the right.
                form.RightToLeft = RightToLeft.Yes;
                form.StartPosition = owner == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
                form.FormBorderStyle = FormBorderStyle.Sizable;
                form.MinimizeBox = false;
                form.MaximizeBox = false;
                // An ownerless dialog appears in the taskbar so it can still be found behind other
                // windows.
                form.ShowInTaskbar = owner == null;
                // Only the width is a real starting value; Fit replaces the height on Load.
                form.ClientSize = new Size(620, 400);
                form.MinimumSize = new Size(360, 200);

                TableLayoutPanel body = Table(1);
                // The scale delegate below reads this padding back as Padding.Left / 24. If form
                // scaling turns 24 into 36, scale is 1.5, which caps the text row at 630 pixels
                // and makes buttons 54 pixels high.
                body.Padding = new Padding(24);
                body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
                // A borderless, read-only text box on the form's background reads like a label,
                // but it can still scroll and its text can be selected.
                TextBox text = new TextBox
                {
                    Multiline = true,
                    ReadOnly = true,
                    BorderStyle = BorderStyle.None,
                    BackColor = Background,
                    Dock = DockStyle.Fill,
                    ScrollBars = ScrollBars.Vertical,
                    Text = Body(model)
                };
                Color tone = model.Tone == DialogTone.Error ? ErrorTone : model.Tone == DialogTone.Warning ? WarningTone : Ink;
                Label title = new Label { Text = model.Title ?? "", Font = MilelixTheme.UiFont(12f, FontStyle.Bold), ForeColor = tone, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
                TableLayoutPanel actions = Table(1);
                // A null or empty PrimaryText falls back to a built-in label, so the one button
                // every dialog shows is never blank; the same holds for the cancel button.
                Button primary = Button(string.IsNullOrEmpty(model.PrimaryText) ? "تأیید" : model.PrimaryText, true);
                Button secondary = Button(model.SecondaryText ?? "", false);
                Button cancel = Button(string.IsNullOrEmpty(model.CancelText) ? "بستن" : model.CancelText, false);
                Button[] all = { primary, secondary, cancel };
                // The primary button is always shown. The secondary button appears only in a
                // confirmation with non-empty SecondaryText, and cancel only in a confirmation.
                // Filtering `all` keeps the order primary, secondary, cancel, which Wrap uses as
                // the reading order.
                Button[] shown = all.Where(b => b == primary
                    || (b == secondary && model.Confirmation && !string.IsNullOrEmpty(model.SecondaryText))
                    || (b == cancel && model.Confirmation)).ToArray();
                // Setting DialogResult on a modal form closes it, so each click both ends
                // ShowDialog and reports its choice.
                primary.Click += delegate { form.DialogResult = DialogResult.Yes; };
                secondary.Click += delegate { form.DialogResult = DialogResult.No; };
                cancel.Click += delegate { form.DialogResult = DialogResult.Cancel; };
                // Select(0, 0) drops the whole-text selection the text box would otherwise show,
                // and focus goes to the primary button.
                form.Shown += delegate { text.Select(0, 0); primary.Focus(); };
                form.AcceptButton = primary;
                // Esc maps to the cancel button in a confirmation. Otherwise Esc presses the
                // primary button, because that is the only button shown.
                form.CancelButton = model.Confirmation ? cancel : primary;
                // The title row stays fixed at 40 pixels. The 200 and 60 are placeholders that the
                // layout delegate overwrites on the first Fit.
                body.RowCount = 3;
                body.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
                body.RowStyles.Add(new RowStyle(SizeType.Absolute, 200));
                body.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));
                body.Controls.Add(title, 0, 0);
                body.Controls.Add(text, 0, 1);
                body.Controls.Add(actions, 0, 2);
                form.Controls.Add(body);
                // The frame object is not stored; the delegates it attaches to the form and body
                // keep it alive for as long as the form lives.
                new MilelixDialogFrame(form, body, () => Math.Max(1, body.Padding.Left / 24F), delegate (int width, float scale)
                {
                    // The text takes the lines it needs, up to 420 pixels; the buttons take what their wrap needs.
                    int room = Math.Max(100, width - body.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth - 8);
                    // Each text line counts as ceil(measured width / room) display lines, and an
                    // empty line still counts as 1. With room 560, a line measuring 1200 pixels
                    // counts as 3.
                    int lines = text.Lines.Sum(line => Math.Max(1, (int)Math.Ceiling(TextRenderer.MeasureText(line, text.Font).Width / (double)room)));
                    // With 10 display lines and a font height of 16, the row is 10 × 20 + 16 = 216
                    // pixels. Past the 420 × scale cap, the text box scrolls instead of growing.
                    body.RowStyles[1].Height = Math.Min(420 * scale, lines * (text.Font.Height + 4) + 16);
                    body.RowStyles[2].Height = MilelixDialogFrame.Wrap(actions, all, shown, width - body.Padding.Horizontal, scale);
                    // The client height Fit receives is the sum of the three rows plus the top and
                    // bottom padding, rounded up.
                    return (int)Math.Ceiling(body.RowStyles.Cast<RowStyle>().Sum(row => row.Height) + body.Padding.Vertical);
                });
                DialogResult result = form.ShowDialog(owner);
                // A Yes or No comes from a button click and is passed through. Anything else, such
                // as Esc or the close box, becomes Cancel in a confirmation and Yes otherwise, so
                // a plain notice always returns Yes.
                if (result == DialogResult.Yes || result == DialogResult.No) return result;
                return model.Confirmation ? DialogResult.Cancel : DialogResult.Yes;
            }
        }

        /// <summary>The model's text in its reading order: summary, facts, steps, details, notice.</summary>
        internal static string Body(MilelixDialogModel model)
        {
            // Builds the text in this order: summary, then one bullet per fact as "Label: Value",
            // then numbered steps, then details and notice, each of the last two preceded by a
            // blank line.
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            if (!string.IsNullOrEmpty(model.Summary)) sb.AppendLine(model.Summary);
            foreach (DialogFact fact in model.Facts) sb.AppendLine("• " + fact.Label + ": " + fact.Value);
            int n = 0;
            // Steps are counted from 1, and each count is passed through UnifiedSummary.Fa. A
            // step's Text follows its title after a dash only when it is non-empty.
            foreach (DialogStep step in model.Steps) sb.AppendLine(UnifiedSummary.Fa(++n) + ". " + step.Title + (string.IsNullOrEmpty(step.Text) ? "" : " — " + step.Text));
            if (!string.IsNullOrEmpty(model.Details)) sb.AppendLine().AppendLine(model.Details);
            if (!string.IsNullOrEmpty(model.Notice)) sb.AppendLine().AppendLine(model.Notice);
            // The multiline TextBox breaks lines only at CRLF, so every bare LF is turned into
            // Environment.NewLine, which is CRLF on Windows. An existing "a\r\n" first becomes
            // "a\r\r\n", and the second Replace turns it back into "a\r\n". TrimEnd drops the
            // final line break.
            return sb.ToString().TrimEnd().Replace("\n", Environment.NewLine).Replace("\r\r", "\r");
        }
    }

    /// <summary>
    /// Keeps a dialog's height fitted to its content: on every resize the form's client height becomes
    /// what layout(width, scale) returns for the current client width.
    /// </summary>
    internal sealed class MilelixDialogFrame
    {
        /// <summary>
        /// Fit relies on this form, the scale delegate and the layout delegate held in these
        /// fields.
        /// </summary>
        private readonly Form form;
        private readonly Func<float> scale;
        private readonly Func<int, float, int> layout;
        /// <summary>
        /// Set while Fit is changing ClientSize, because that change raises ClientSizeChanged
        /// inside the same call.
        /// </summary>
        private bool busy;

        /// <summary>
        /// Only the constructor's event subscriptions tie the frame to the form; no other code
        /// calls Fit.
        /// </summary>
        internal MilelixDialogFrame(Form form, Control body, Func<float> scale, Func<int, float, int> layout)
        {
            this.form = form;
            this.scale = scale;
            this.layout = layout;
            // Running on Load sizes the form before it first appears, so the 400-pixel starting
            // height is never seen.
            form.Load += delegate { Fit(); };
            form.ClientSizeChanged += delegate { Fit(); };
            // A font change, such as from scaling, changes every measurement the layout makes.
            body.FontChanged += delegate { Fit(); };
        }

        private void Fit()
        {
            // A height change raises ClientSizeChanged again; the flag keeps that from recursing.
            if (busy || form.WindowState == FormWindowState.Minimized) return;
            busy = true;
            try
            {
                int height = layout(form.ClientSize.Width, scale());
                // The cap is the working-area height minus the window frame (Height minus
                // ClientSize.Height). With a working area of 1040 and a 39-pixel frame, the client
                // height can be at most 1001.
                Rectangle screen = Screen.FromControl(form).WorkingArea;
                height = Math.Min(height, screen.Height - (form.Height - form.ClientSize.Height));
                // Setting the height only when it is positive and actually differs avoids a
                // pointless second ClientSizeChanged. Whatever height the user drags to, it snaps
                // back to the layout's value.
                if (height > 0 && height != form.ClientSize.Height)
                    form.ClientSize = new Size(form.ClientSize.Width, height);
            }
            finally { busy = false; }
        }

        /// <summary>
        /// Lays the shown buttons in rows that fit the width (in reading order), hides the others and
        /// returns the height the rows take.
        /// </summary>
        internal static int Wrap(TableLayoutPanel panel, Button[] all, Button[] shown, int width, float scale)
        {
            // Wrap runs on every Fit, so it reuses the FlowLayoutPanel it added earlier rather
            // than adding another one.
            FlowLayoutPanel flow = panel.Controls.OfType<FlowLayoutPanel>().FirstOrDefault();
            if (flow == null)
            {
                flow = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = true, Margin = new Padding(0), Padding = new Padding(0) };
                panel.Controls.Add(flow, 0, 0);
            }
            // These are the Button helper's margin of 6 and height of 36, scaled. At scale 1.5
            // they become 9 and 54.
            int margin = (int)Math.Round(6 * scale), height = (int)Math.Round(36 * scale);
            int row = 0, rows = 0;
            // Layout is suspended while buttons are added, reordered and resized, so the panel
            // lays out once at ResumeLayout.
            flow.SuspendLayout();
            // The loop goes through every button, not just the shown ones, so a button that is not
            // shown is hidden even if it was never added to the flow.
            foreach (Button b in all)
            {
                bool visible = shown.Contains(b);
                b.Visible = visible;
                if (!visible) continue;
                if (b.Parent != flow) flow.Controls.Add(b);
                // The child index follows each button's position in `shown`, which puts primary,
                // secondary and cancel in reading order.
                flow.Controls.SetChildIndex(b, Array.IndexOf(shown, b));
                b.Margin = new Padding(margin);
                b.Height = height;
                // A button is at least 110 × scale wide, or wider to fit its text plus 28 × scale
                // of room, and at most the row width minus its margins. At scale 1, a 60-pixel
                // caption gives width 110 and, with margins, needs 122.
                b.Width = Math.Min(Math.Max(1, width - 2 * margin),
                    Math.Max((int)(110 * scale), TextRenderer.MeasureText(b.Text, b.Font).Width + (int)(28 * scale)));
                // The same greedy rule FlowLayoutPanel uses: a button that does not fit starts a new row.
                int need = b.Width + 2 * margin;
                // Three buttons needing 122 each in a 572-pixel row: 122, then 244, then 366, all
                // in one row. Wrap then returns 1 × (36 + 12) = 48.
                if (rows == 0 || row + need > width) { rows++; row = need; }
                else row += need;
            }
            flow.ResumeLayout();
            return rows * (height + 2 * margin);
        }
    }
}
