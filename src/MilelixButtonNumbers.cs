using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace PrilaVia
{
    // Numbers the actions in Persian digits, for the button captions, their
    // accessible names and the references to them in the report.
    internal static class MilelixButtonNumbers
    {
        internal static string Number(MilelixButtonId action)
        {
            // Each ASCII digit maps to the Extended Arabic-Indic digit at U+06F0 + its value, so
            // value 12 gives "۱۲".
            return new string(((int)action).ToString(CultureInfo.InvariantCulture)
                .Select(c => (char)(0x06F0 + (c - '0'))).ToArray());
        }

        internal static string Caption(int number, string text)
        {
            string digits = new string(number.ToString(CultureInfo.InvariantCulture)
                .Select(c => (char)(0x06F0 + (c - '0'))).ToArray());
            // A tatweel (U+0640) between the number and the text.
            return digits + " ـ " + text;
        }

        // The handler guards on the exact prefix, so a later rewrite of the text
        // gets the number back, and the accessible name follows the text.
        internal static void Bind(Button button, int number)
        {
            // The caption with empty text is the bare prefix: the digits, a space, the tatweel and
            // a space.
            string prefix = Caption(number, "");
            EventHandler numbered = (sender, e) => {
                if (!button.Text.StartsWith(prefix, StringComparison.Ordinal)) {
                    // Setting Text raises TextChanged again; the second pass finds the prefix, so
                    // it does not recurse further.
                    button.Text = prefix + button.Text;
                }
                button.AccessibleName = button.Text;
            };
            button.TextChanged += numbered;
            // Applied once now, since the current text raised no event.
            numbered(button, EventArgs.Empty);
        }

        static readonly Dictionary<MilelixButtonId, string> Labels = new Dictionary<MilelixButtonId, string> {
            { MilelixButtonId.Run, "بررسی و رفع مشکل" },
            { MilelixButtonId.Reinstall, "دریافت و نصب نسخه جدید" },
            { MilelixButtonId.FullUninstall, "حذف کامل همراه بک\u200Cآپ" },
            { MilelixButtonId.SaveSupport, "ذخیره بسته پشتیبانی" },
            { MilelixButtonId.CheckDns, "بررسی و اصلاح DNS" },
            { MilelixButtonId.RepairClock, "اصلاح ساعت و تنظیم تهران" },
            { MilelixButtonId.ResetId, "رفع شناسه تصادفی" },
            { MilelixButtonId.ClearCache, "پاک\u200Cسازی کش برنامه" },
            { MilelixButtonId.CodecGuide, "بررسی خودکار کدک سخت\u200Cافزاری و اینترنت" },
            { MilelixButtonId.Backup, "پشتیبان اتصالات و رمزها" },
            { MilelixButtonId.Restore, "بازیابی پشتیبان" },
            { MilelixButtonId.NetworkTargets, "تنظیم آی\u200Cپی و پورت" },
            { MilelixButtonId.InstallerFolder, "محل فایل نصب" }
        };

        // Tool-strip actions: numbers 5..13.
        internal static bool IsTool(MilelixButtonId action)
        {
            // The bounds are the first and last tool-strip actions.
            return action >= MilelixButtonId.CheckDns
                && action <= MilelixButtonId.InstallerFolder;
        }

        // Whether the text already quotes a numbered tool-strip action. The key
        // is built with Number itself, so renumbering a button cannot leave a
        // stale literal behind.
        internal static bool MentionsTool(string text)
        {
            if (string.IsNullOrEmpty(text)) {
                return false;
            }
            foreach (MilelixButtonId candidate in Enum.GetValues(typeof(MilelixButtonId))) {
                // Must match the exact form Ref writes: "دکمه ", the number, a space and the
                // opening guillemet.
                if (IsTool(candidate) && text.Contains("دکمه " + Number(candidate) + " «")) {
                    return true;
                }
            }
            return false;
        }

        internal static string Label(MilelixButtonId action)
        {
            // An action without a label throws KeyNotFoundException.
            return Labels[action];
        }

        // A numbered reference to an action. On a tool-strip action, every open
        // diagnostic form on this thread shows its tools first.
        internal static string Ref(MilelixButtonId action)
        {
            if (IsTool(action)) {
                try {
                    // A snapshot of the open forms, so ShowTools cannot change the collection
                    // while it is walked. Forms owned by another thread are skipped.
                    foreach (Form candidate in Application.OpenForms.Cast<Form>().ToArray()) {
                        DiagnosticForm diagnostic = candidate as DiagnosticForm;
                        if (diagnostic != null && !diagnostic.IsDisposed
                            && !diagnostic.InvokeRequired) {
                            diagnostic.ShowTools();
                        }
                    }
                } catch (InvalidOperationException) {
                }
            }
            return "دکمه " + Number(action) + " «" + Label(action) + "»";
        }
    }
}
