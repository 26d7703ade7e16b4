/*
 * Detects settings that stop or narrow incoming remote connections, and can put them back to their
 * defaults. Detect reads every config copy that the ops object lists, decoding each one with a
 * key. For each copy it also reads the neighbouring main config to learn whether a root password
 * exists. It then picks a primary copy and runs Analyze on it, which returns IncomingLimit rows;
 * each row carries a Reset map from option key to the value to write. Reset repeats the same
 * read-and-analyze path, then backs up, applies the merged plan through the executable's --option
 * command, rewrites any copy that is still limited and reads everything back. Because detection
 * and every verification step all call Analyze, a change to its conditions also changes what
 * counts as restored.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace PrilaVia
{
    /// <summary>
    /// Static and stateless: every method gets its input from arguments or the ops interfaces, so
    /// Detect and Reset can be called repeatedly and in any order.
    /// </summary>
    internal static class MilelixIncomingLimits
    {
        #region Facts

        internal const string Stage = "محدودیت\u200Cهای اتصال ورودی";
        internal const string ResetMenuText = "بازگرداندن محدودیت\u200Cهای اتصال ورودی به پیش\u200Cفرض";
        internal const string ResetArgument = "--reset-incoming";
        internal const string MainConfigName = "MilelixDesk.toml";
        /// <summary>
        /// Prefix for the 64-bit interface instructions; Analyze appends the section and option
        /// path to it with an arrow.
        /// </summary>
        internal const string Security64 = "«تنظیمات ← امنیت» (منوی سمت راست پنجرهٔ اصلی؛ اگر صفحه قفل است اول «باز کردن قفل» بالای صفحه را بزنید)";
        internal const string Security32 = "«تنظیمات ← امنیت» (منوی کنار پنجرهٔ اصلی)";
        /// <summary>
        /// Used as the 32-bit instruction wherever that interface has no control for the option
        /// being reported.
        /// </summary>
        internal const string NotIn32 = "در نسخهٔ ۳۲ بیتی فعلی این گزینه در صفحه\u200Cهای تنظیمات نیست.";
        internal const string ServiceButton = "در نوار بالای پنجرهٔ اصلی درسان\u200Cدسک دکمهٔ «اجرای سرویس» را بزنید.";
        internal const string HealthyText = "هیچ تنظیمی اتصال دیگران به این رایانه را محدود نکرده است (فهرست IP مجاز، روش پذیرفتن، رمزها، دسترسی\u200Cها و سرویس در حالت پیش\u200Cفرض هستند).";

        // Keys whose values are never written to the log.
        internal static readonly string[] SecretKeys = new string[] { "2fa" };

        /// <summary>
        /// Each entry pairs an option key with a label and a sentence on its effect. Analyze lists
        /// the entries whose value is exactly "N", in this array's order, and their keys are
        /// appended to Keys so that Parse reads them.
        /// </summary>
        internal static readonly IncomingPermission[] Permissions = new IncomingPermission[]
        {
            new IncomingPermission("enable-keyboard", "کنترل ماوس و صفحه\u200Cکلید",
                "فقط تصویر را می\u200Cبینند و نمی\u200Cتوانند ماوس و صفحه\u200Cکلید را به کار ببرند"),
            new IncomingPermission("enable-clipboard", "کلیپ\u200Cبورد",
                "کپی و چسباندن بین دو رایانه کار نمی\u200Cکند"),
            new IncomingPermission("enable-file-transfer", "انتقال فایل",
                "نمی\u200Cتوانند فایل بفرستند یا بردارند"),
            new IncomingPermission("enable-audio", "صدا",
                "صدای این رایانه را نمی\u200Cشنوند"),
            new IncomingPermission("enable-camera", "دوربین",
                "دوربین این رایانه را نمی\u200Cبینند"),
            new IncomingPermission("enable-terminal", "ترمینال",
                "ترمینال (خط فرمان) از راه دور باز نمی\u200Cشود"),
            new IncomingPermission("enable-tunnel", "تونل TCP",
                "تونل TCP (مثلاً RDP یا برنامه\u200Cهای شبکه از راه دور) کار نمی\u200Cکند"),
            new IncomingPermission("enable-remote-restart", "راه\u200Cاندازی دوباره از راه دور",
                "نمی\u200Cتوانند رایانه را از راه دور دوباره راه\u200Cاندازی کنند"),
            new IncomingPermission("enable-record-session", "ضبط جلسه",
                "نمی\u200Cتوانند جلسه را ضبط کنند"),
            new IncomingPermission("enable-block-input", "اجازهٔ قفل ماوس و صفحه\u200Cکلید میزبان",
                "نمی\u200Cتوانند هنگام کار ماوس و صفحه\u200Cکلید این رایانه را قفل کنند"),
            new IncomingPermission("enable-remote-printer", "چاپگر از راه دور",
                "نمی\u200Cتوانند از این رایانه روی چاپگر خودشان چاپ کنند"),
        };

        // Every option key the analysis reads.
        internal static readonly string[] Keys =
            new string[] { "whitelist", "stop-service", "stop-service-local", "milelix-stopped-by-close",
                           "allow-only-conn-window-open", "approve-mode", "verification-method",
                           "access-mode", "2fa", "enable-trusted-devices", "allow-auto-disconnect",
                           "auto-disconnect-timeout", "enable-lan-discovery", "direct-server" }
            .Concat(Permissions.Select(p => p.Key)).ToArray();

        /// <summary>
        /// Matches a line whose first non-blank character is '[', which is a TOML table header;
        /// RootValue stops at the first such line, so keys inside sections are never returned.
        /// </summary>
        static readonly Regex Header = new Regex(@"^\s*\[", RegexOptions.CultureInvariant);
        #endregion

        #region Pure logic

        /// <summary>
        /// A 32-bit OS always gives Sciter32, whatever the executable reports. On a 64-bit OS the
        /// executable's bitness decides, and null (the probe threw, see SafeIs64) leaves it
        /// Unknown. For example, (null, true) gives Unknown and (true, false) gives Sciter32.
        /// </summary>
        internal static IncomingUi UiOf(bool? executableIs64, bool os64)
        {
            if (!os64) return IncomingUi.Sciter32;
            if (executableIs64 == true) return IncomingUi.Flutter64;
            if (executableIs64 == false) return IncomingUi.Sciter32;
            return IncomingUi.Unknown;
        }

        /// Reads the known options and whether the main config holds a root `password`.
        internal static IncomingConfig Parse(string config2, string mainConfig)
        {
            IncomingConfig r = new IncomingConfig();
            foreach (string k in Keys)
            {
                // A null options text is read as empty, so every key is absent. Only non-null
                // results are stored, which is how Analyze tells stored values apart from
                // defaults.
                string v = MilelixAppConfig.GetOption(config2 ?? "", k);
                if (v != null) r.Options[k] = v;
            }
            // PermanentPassword has three states: null when the main config text is missing, false
            // when its root password is absent or empty, and true otherwise. Analyze never raises
            // the no-password row for null.
            r.PermanentPassword = mainConfig == null ? (bool?)null
                : !string.IsNullOrEmpty(RootValue(mainConfig, "password"));
            return r;
        }

        /// The value of a top-level key, looked up before the first [section]; null when absent.
        internal static string RootValue(string text, string key)
        {
            // Accepts the key bare or in double quotes, followed by optional spaces, '=' and the
            // rest of the line as group 1. Regex.Escape keeps any special characters in the key
            // literal.
            Regex row = new Regex("^\\s*(?:" + Regex.Escape(key) + "|\"" + Regex.Escape(key) + "\")\\s*=\\s*(.*)$", RegexOptions.CultureInvariant);
            // Dropping a leading BOM lets the first line match. Turning CRLF into LF keeps a
            // trailing '\r' out of the captured value.
            string normalized = (text ?? "").TrimStart('\uFEFF').Replace("\r\n", "\n");
            foreach (string line in normalized.Split('\n'))
            {
                // Everything after the first table header belongs to a section, so a password key
                // under a section does not count as a root value.
                if (Header.IsMatch(line)) break;
                Match m = row.Match(line);
                if (!m.Success) continue;
                // Only the first matching row before a header is used; later duplicates are
                // ignored.
                string value = m.Groups[1].Value.Trim();
                // A quoted value ends at the next matching quote, with no escape handling. For
                // example, `password = "ab#c" # note` gives ab#c, and an opening quote with no
                // partner gives an empty string.
                if (value.Length >= 2 && (value[0] == '\'' || value[0] == '"'))
                {
                    int end = value.IndexOf(value[0], 1);
                    return end > 0 ? value.Substring(1, end - 1) : "";
                }
                // An unquoted value ends at the first '#'. So `password = abc # x` gives abc, and
                // `password =` gives an empty string, which Parse counts as no password.
                int hash = value.IndexOf('#');
                return (hash >= 0 ? value.Substring(0, hash) : value).Trim();
            }
            return null;
        }

        internal sealed class Whitelist
        {
            internal readonly List<string> Valid = new List<string>();
            internal readonly List<string> Invalid = new List<string>();
            internal bool All;
            internal bool Active { get { return !All && (Valid.Count > 0 || Invalid.Count > 0); } }
        }

        /// "0.0.0.0" admits everyone; every other entry is sorted into valid and invalid ones.
        internal static Whitelist ParseWhitelist(string value)
        {
            Whitelist r = new Whitelist();
            foreach (string e in (value ?? "").Split(','))
            {
                if (e.Length == 0) continue;
                if (e == "0.0.0.0") r.All = true;
                else if (IsIpOrCidr(e)) r.Valid.Add(e);
                else r.Invalid.Add(e);
            }
            return r;
        }

        /// One entry: `IP` or `IP/NN`; an IPv4 address needs exactly three dots.
        internal static bool IsIpOrCidr(string entry)
        {
            // Whitespace anywhere rejects the entry, which matches the instruction shown to the
            // user not to put spaces between addresses.
            if (string.IsNullOrEmpty(entry) || entry.Any(char.IsWhiteSpace)) return false;
            string ip = entry, prefix = null;
            int slash = entry.IndexOf('/');
            if (slash >= 0) { ip = entry.Substring(0, slash); prefix = entry.Substring(slash + 1); }
            int tail = 0;
            if (prefix != null && !int.TryParse(prefix, NumberStyles.None, CultureInfo.InvariantCulture, out tail)) return false;
            IPAddress addr; if (!IPAddress.TryParse(ip, out addr)) return false;
            if (prefix != null) return tail <= (addr.AddressFamily == AddressFamily.InterNetworkV6 ? 128 : 32);
            // IPAddress.TryParse also accepts short IPv4 forms such as "10.1". Requiring three
            // dots rejects these when no prefix is given, while any parsed IPv6 address passes.
            return addr.AddressFamily == AddressFamily.InterNetworkV6 || ip.Count(c => c == '.') == 3;
        }

        /// <summary>
        /// Makes an invalid entry printable on one line: CR is removed, LF becomes ⏎ and a tab
        /// becomes a space. The result is cut to 40 characters plus an ellipsis, so a 50-character
        /// entry shows its first 40 characters and then ….
        /// </summary>
        static string Shown(string entry)
        {
            string one = (entry ?? "").Replace("\r", "").Replace("\n", "⏎").Replace("\t", " ");
            int max = 40;
            return one.Length <= max ? one : one.Substring(0, max) + "…";
        }

        /// <summary>
        /// Wraps the value in U+200E left-to-right marks, so addresses keep their order inside
        /// right-to-left text.
        /// </summary>
        internal static string Ltr(string value) { return "\u200E" + value + "\u200E"; }
        /// <summary>
        /// Joins up to max items with an Arabic comma and adds a count of the rest through
        /// UnifiedSummary.Fa. For example, 8 valid addresses with max 6 show six of them, followed
        /// by a remainder of 2.
        /// </summary>
        static string ListFa(IEnumerable<string> items, int max)
        {
            List<string> all = items.ToList();
            string r = string.Join("، ", all.Take(max).ToArray());
            return all.Count <= max ? r : r + " و " + UnifiedSummary.Fa(all.Count - max) + " مورد دیگر";
        }

        /// <summary>
        /// Rows come out in a fixed order. Detect shows them, and StillLimited and Reset call this
        /// again. Any row with a non-empty Reset makes a copy count as still limited, so every
        /// check after a write depends on these same conditions. A null config gives an empty list.
        /// </summary>
        internal static List<IncomingLimit> Analyze(IncomingConfig c, IncomingUi ui)
        {
            List<IncomingLimit> list = new List<IncomingLimit>();
            if (c == null) return list;
            // Missing keys read as empty strings. A flag counts as on only when its value is
            // exactly "Y", so "y" or "1" do not.
            Func<string, string> get = k => c.Get(k) ?? "";
            Func<string, bool> have = k => get(k) == "Y";

            if (have("stop-service") || have("stop-service-local"))
            {
                // When the close flag is also Y, the stop ends once the program is opened again,
                // so the row drops to Info with a different message.
                bool stopped = have("milelix-stopped-by-close");
                IncomingLimit r = new IncomingLimit
                {
                    Id = "service",
                    Title = "سرویس اتصال خاموش است",
                    Level = stopped ? DiagnosticLevel.Info : DiagnosticLevel.Warning,
                    What = stopped
                        ? "برنامه با «بستن کامل (امن)» بسته شده و سرویس دریافت اتصال تا باز شدن دوبارهٔ برنامه خاموش است."
                        : "سرویس دریافت اتصال درسان\u200Cدسک از داخل خود برنامه خاموش شده است (دکمهٔ «توقف سرویس»).",
                    Effect = "تا وقتی خاموش است، این رایانه برای دیگران «آفلاین» دیده می\u200Cشود و هیچ\u200Cکس نمی\u200Cتواند به آن وصل شود.",
                    Fix64 = stopped ? "کافی است برنامهٔ درسان\u200Cدسک را باز کنید؛ سرویس خودش روشن می\u200Cشود." : ServiceButton,
                    Fix32 = stopped ? "کافی است برنامهٔ درسان\u200Cدسک را باز کنید؛ سرویس خودش روشن می\u200Cشود." : ServiceButton,
                };
                // Only keys present in the config are queued, so resetting this row never adds a
                // key that was not stored.
                foreach (string k in new[] { "stop-service", "stop-service-local", "milelix-stopped-by-close" })
                    if (c.Has(k)) r.Reset[k] = "";
                list.Add(r);
            }

            // «استفاده از IP های مجاز»
            Whitelist wl = ParseWhitelist(c.Get("whitelist"));
            if (wl.Active)
            {
                IncomingLimit r = new IncomingLimit
                {
                    Id = "whitelist",
                    Title = "فهرست IP مجاز",
                    Level = wl.Valid.Count == 0 ? DiagnosticLevel.Error : DiagnosticLevel.Warning,
                };
                r.What = "«استفاده از IP های مجاز» روشن است" +
                    (wl.Valid.Count > 0
                        ? " و فقط این نشانی\u200Cها اجازهٔ اتصال دارند: " + ListFa(wl.Valid.Select(Ltr), 6) + "."
                        : " ولی هیچ نشانی درستی در فهرست نیست.") +
                    (wl.Invalid.Count > 0
                        ? " " + UnifiedSummary.Fa(wl.Invalid.Count) + " ردیف فهرست قالب درستی ندارد و برنامه آن را نمی\u200Cپذیرد (" +
                          ListFa(wl.Invalid.Select(Shown).Select(Ltr), 3) + ")؛ هر نشانی را با «,» جدا کنید و فاصله نگذارید."
                        : "");
                r.Effect = wl.Valid.Count == 0
                    ? "هیچ\u200Cکس نمی\u200Cتواند به این رایانه وصل شود؛ همه پیام «IP شما در این فهرست نیست» می\u200Cگیرند."
                    : "دیگران نمی\u200Cتوانند وصل شوند مگر از همین نشانی\u200Cها؛ کسی که از اینترنت دیگری (خانه، اینترنت همراه، VPN) وصل شود پیام «IP شما در این فهرست نیست» می\u200Cگیرد.";
                r.Fix64 = Security64 + " ← بخش «امنیت» ← تیک «استفاده از IP های مجاز» را بردارید، یا نشانی تازه را به فهرست اضافه کنید.";
                r.Fix32 = NotIn32;
                // Resetting empties the whole list, including its valid addresses, rather than
                // removing only the invalid entries.
                r.Reset["whitelist"] = "";
                list.Add(r);
            }

            // Both values are compared exactly. Any other or missing value leaves all four flags
            // false, and then none of the password rows below fire.
            string approve = get("approve-mode"), method = get("verification-method");
            bool click = approve == "click", password = approve == "password",
                 permOnly = method == "use-permanent-password", tempOnly = method == "use-temporary-password";

            // Raised only when the missing password actually matters. With click approval a
            // password plays no part, and a null PermanentPassword (main config unreadable) is not
            // taken as missing. Approve mode "password" makes it an Error, because neither the
            // password path nor the click path remains.
            if (!click && permOnly && c.PermanentPassword == false)
            {
                IncomingLimit r = new IncomingLimit
                {
                    Id = "no-password",
                    Title = password ? "هیچ رمزی فعال نیست" : "رمز فعال نیست؛ فقط با کلیک",
                    Level = password ? DiagnosticLevel.Error : DiagnosticLevel.Warning,
                    What = "فقط «رمز عبور دائمی» پذیرفته می\u200Cشود، ولی رمز دائمی تنظیم نشده است" +
                        (password ? " و درخواست\u200Cها فقط با رمز پذیرفته می\u200Cشوند." : "."),
                    Effect = password
                        ? "هیچ\u200Cکس نمی\u200Cتواند به این رایانه وصل شود؛ نه با رمز و نه با پذیرفتن شما."
                        : "دیگران با رمز نمی\u200Cتوانند وصل شوند؛ فقط وقتی کسی پشت همین رایانه درخواست را بپذیرد.",
                    Fix64 = Security64 + " ← بخش «رمز عبور» ← «یک رمز عبور دائمی تنظیم شود»، یا «از هر دو رمز عبور استفاده شود» را انتخاب کنید.",
                    Fix32 = Security32 + " ← بخش «رمز عبور» ← «یک رمز عبور دائمی تنظیم شود».",
                };
                r.Reset["verification-method"] = "";
                // approve-mode is cleared only when it was "password". With an empty approve mode,
                // only the verification method is reset.
                if (password) r.Reset["approve-mode"] = "";
                list.Add(r);
            }
            if (have("allow-only-conn-window-open"))
            {
                IncomingLimit r = new IncomingLimit
                {
                    Id = "window-open",
                    Title = "اتصال فقط وقتی برنامه باز است",
                    Level = DiagnosticLevel.Warning,
                    What = "گزینهٔ «زمانی که درسان\u200Cدسک باز است اتصال برقرار شود» روشن است.",
                    Effect = "وقتی پنجرهٔ درسان\u200Cدسک بسته است (حتی اگر آیکون آن کنار ساعت باشد)، دیگران نمی\u200Cتوانند وصل شوند و پیام «میزبان برنامه را باز نکرده است» می\u200Cگیرند؛ اتصال بدون حضور شما ممکن نیست.",
                    Fix64 = Security64 + " ← بخش «امنیت» ← تیک «زمانی که درسان\u200Cدسک باز است اتصال برقرار شود» را بردارید.",
                    Fix32 = NotIn32,
                };
                r.Reset["allow-only-conn-window-open"] = "";
                list.Add(r);
            }
            if (click)
            {
                IncomingLimit r = new IncomingLimit
                {
                    Id = "approve-click",
                    Title = "قبول درخواست فقط با کلیک",
                    Level = DiagnosticLevel.Warning,
                    What = "روش پذیرفتن اتصال روی «قبول درخواست با کلیک ماوس» است.",
                    Effect = "رمز پذیرفته نمی\u200Cشود؛ هر اتصال باید با کلیک کسی که پشت همین رایانه است پذیرفته شود. اگر کسی پشت رایانه نباشد، دیگران نمی\u200Cتوانند وصل شوند.",
                    Fix64 = Security64 + " ← بخش «رمز عبور» ← «قبول درخواست با هر دو» (یا «قبول درخواست با رمز عبور») را انتخاب کنید.",
                    Fix32 = NotIn32,
                };
                r.Reset["approve-mode"] = "";
                list.Add(r);
            }

            string access = c.Get("access-mode");
            // The view-only row is not raised for Sciter32, and its reset writes the explicit
            // value full instead of clearing the key.
            if (access == "view" && ui != IncomingUi.Sciter32)
            {
                IncomingLimit r = new IncomingLimit
                {
                    Id = "view-only",
                    Title = "دسترسی فقط نمایش",
                    Level = DiagnosticLevel.Warning,
                    What = "در «دسترسی\u200Cها» حالت «محدود شدن دسترسی میزبان به فقط نمایش» انتخاب شده است.",
                    Effect = "دیگران وصل می\u200Cشوند ولی فقط تصویر را می\u200Cبینند؛ ماوس و صفحه\u200Cکلید، انتقال فایل، کلیپ\u200Cبورد، صدا و بقیهٔ دسترسی\u200Cها برایشان بسته است.",
                    Fix64 = Security64 + " ← بخش «دسترسی\u200Cها» ← «دسترسی کامل» را انتخاب کنید.",
                    Fix32 = "نسخهٔ ۳۲ بیتی این حالت را ندارد (فقط کلیدهای «دسترسی\u200Cها» را می\u200Cخواند).",
                };
                r.Reset["access-mode"] = "full";
                list.Add(r);
            }
            // Per-permission "N" values count only in these cases. On Sciter32 they always count.
            // On Unknown they count unless access is view, which the view-only row already
            // reports. On Flutter64 they count only when access-mode holds some value other than
            // full or view. For example, Flutter64 with no access-mode ignores enable-audio=N,
            // while Sciter32 reports it.
            bool canDisablePermissions =
                ui == IncomingUi.Sciter32 ||
                (ui == IncomingUi.Unknown && access != "view") ||
                (ui == IncomingUi.Flutter64 && access != null && access != "full" && access != "view");
            List<IncomingPermission> denied = canDisablePermissions
                ? Permissions.Where(p => get(p.Key) == "N").ToList()
                : new List<IncomingPermission>();
            if (denied.Count > 0)
            {
                IncomingLimit r = new IncomingLimit
                {
                    Id = "permissions",
                    Title = "دسترسی\u200Cهای خاموش",
                    Level = denied.Any(p => p.Key == "enable-keyboard") ? DiagnosticLevel.Warning : DiagnosticLevel.Info,
                    What = "این دسترسی\u200Cها برای کسی که وصل می\u200Cشود خاموش شده\u200Cاند: " +
                        string.Join("، ", denied.Select(p => "«" + p.Label + "»").ToArray()) + ".",
                    Effect = "در نتیجه " + string.Join("؛ ", denied.Select(p => p.Effect).ToArray()) + ".",
                    Fix64 = Security64 + " ← بخش «دسترسی\u200Cها» ← «دسترسی کامل» را انتخاب کنید، یا در «تنظیمات دلخواه» تیک همین گزینه\u200Cها را بزنید.",
                    Fix32 = Security32 + " ← بخش «دسترسی\u200Cها» ← کلید همین گزینه\u200Cها را روشن کنید.",
                };
                foreach (IncomingPermission p in denied) r.Reset[p.Key] = "";
                // On Unknown, a stored access-mode other than full is also set to full, alongside
                // clearing the denied permission keys.
                if (ui == IncomingUi.Unknown && access != null && access != "full") r.Reset["access-mode"] = "full";
                list.Add(r);
            }

            // Same conditions as the no-password row except for the password state, which here is
            // true or null. So exactly one of the two rows appears whenever permanent-only
            // verification is set without click approval.
            if (!click && permOnly && c.PermanentPassword != false)
            {
                IncomingLimit r = new IncomingLimit
                {
                    Id = "permanent-only",
                    Title = "رمز یک\u200Cبارمصرف خاموش",
                    Level = DiagnosticLevel.Info,
                    What = "فقط «رمز عبور دائمی» پذیرفته می\u200Cشود.",
                    Effect = "رمز یک\u200Cبارمصرفی که روی صفحهٔ درسان\u200Cدسک می\u200Cبینید کار نمی\u200Cکند؛ فقط کسی که رمز دائمی را می\u200Cداند وصل می\u200Cشود.",
                    Fix64 = Security64 + " ← بخش «رمز عبور» ← «از هر دو رمز عبور استفاده شود» را انتخاب کنید.",
                    Fix32 = NotIn32,
                };
                r.Reset["verification-method"] = "";
                list.Add(r);
            }
            if (!click && tempOnly)
            {
                IncomingLimit r = new IncomingLimit
                {
                    Id = "temporary-only",
                    Title = "رمز دائمی خاموش",
                    Level = DiagnosticLevel.Info,
                    What = "فقط «رمز عبور یکبار مصرف» پذیرفته می\u200Cشود.",
                    Effect = "رمز دائمی کار نمی\u200Cکند؛ دیگران فقط با رمزی که همان لحظه روی صفحهٔ این رایانه است وصل می\u200Cشوند، پس اتصال بدون حضور با رمز دائمی ممکن نیست.",
                    Fix64 = Security64 + " ← بخش «رمز عبور» ← «از هر دو رمز عبور استفاده شود» را انتخاب کنید.",
                    Fix32 = NotIn32,
                };
                r.Reset["verification-method"] = "";
                list.Add(r);
            }
            // Skipped when the no-password row has already fired for this config, because that row
            // already reports and resets the password approve mode.
            if (password && !(permOnly && c.PermanentPassword == false))
            {
                IncomingLimit r = new IncomingLimit
                {
                    Id = "approve-password",
                    Title = "قبول درخواست فقط با رمز",
                    Level = DiagnosticLevel.Info,
                    What = "روش پذیرفتن اتصال روی «قبول درخواست با رمز عبور» است.",
                    Effect = "پنجرهٔ پذیرفتن برای شما باز نمی\u200Cشود؛ کسی که رمز را نداند نمی\u200Cتواند وصل شود، حتی اگر شما پشت رایانه باشید.",
                    Fix64 = Security64 + " ← بخش «رمز عبور» ← «قبول درخواست با هر دو» را انتخاب کنید.",
                    Fix32 = NotIn32,
                };
                r.Reset["approve-mode"] = "";
                list.Add(r);
            }

            // Any non-empty value counts as on. Describe never logs this value, because the key is
            // in SecretKeys.
            if (!string.IsNullOrEmpty(c.Get("2fa")))
            {
                // Trusted devices count as enabled unless the value is exactly "N", so a missing
                // key counts as enabled.
                bool trusted = get("enable-trusted-devices") != "N";
                IncomingLimit r = new IncomingLimit
                {
                    Id = "2fa",
                    Title = "ورود دو مرحله\u200Cای",
                    Level = DiagnosticLevel.Info,
                    What = "ورود دو مرحله\u200Cای (کد برنامهٔ احراز هویت) روشن است.",
                    Effect = "هر کس برای اتصال، علاوه بر رمز، کد ۶ رقمی برنامهٔ احراز هویت گوشی صاحب این رایانه را لازم دارد؛ بدون آن کد نمی\u200Cتواند وصل شود." + (trusted ? " دستگاهی که یک بار تأیید شده و «مورد اعتماد» شده، دیگر کد نمی\u200Cخواهد." : ""),
                    Fix64 = "در نسخهٔ ۶۴ بیتی ۲۱۷ این گزینه در صفحه\u200Cهای تنظیمات نمایش داده نمی\u200Cشود.",
                    Fix32 = NotIn32,
                };
                r.Reset["2fa"] = "";
                list.Add(r);
            }
            if (have("allow-auto-disconnect"))
            {
                // The timeout accepts digits only. Missing, non-numeric, overflowing or zero
                // values fall back to 10 minutes in the text: "30" shows 30, while "-5" or ""
                // shows 10.
                int timeout; if (!int.TryParse(get("auto-disconnect-timeout"), NumberStyles.None, CultureInfo.InvariantCulture, out timeout) || timeout <= 0) timeout = 10;
                IncomingLimit r = new IncomingLimit
                {
                    Id = "auto-disconnect",
                    Title = "قطع خودکار اتصال",
                    Level = DiagnosticLevel.Info,
                    What = "«بسته شدن خودکار جلسات ورودی در صورت عدم فعالیت کاربر» روشن است.",
                    Effect = "اتصال\u200Cهای ورودی پس از " + UnifiedSummary.Fa(timeout) + " دقیقه بی\u200Cکاری خودکار قطع می\u200Cشوند.",
                    Fix64 = Security64 + " ← بخش «امنیت» ← تیک «بسته شدن خودکار جلسات ورودی در صورت عدم فعالیت کاربر» را بردارید یا زمان آن را بیشتر کنید.",
                    Fix32 = NotIn32,
                };
                // Only the switch is reset. The stored timeout is left as it is, and it has no
                // effect once the switch is off.
                r.Reset["allow-auto-disconnect"] = "";
                list.Add(r);
            }
            if (get("enable-lan-discovery") == "N")
            {
                IncomingLimit r = new IncomingLimit
                {
                    Id = "lan-discovery",
                    Title = "پنهان در شبکهٔ محلی",
                    Level = DiagnosticLevel.Info,
                    What = "شناسایی در شبکهٔ محلی خاموش است.",
                    Effect = "این رایانه در فهرست «شبکهٔ محلی» رایانه\u200Cهای دیگر دیده نمی\u200Cشود؛ اتصال با شناسه همچنان کار می\u200Cکند.",
                    Fix64 = Security64 + " ← بخش «امنیت» ← تیک «غیرفعال کردن شناسایی در شبکه محلی» را بردارید.",
                    Fix32 = Security32 + " ← بخش «دسترسی\u200Cها» ← «جستجو در شبکه» را روشن کنید.",
                };
                r.Reset["enable-lan-discovery"] = "";
                list.Add(r);
            }

            return list;
        }

        /// One value per key across all limits.
        internal static Dictionary<string, string> ResetPlan(IEnumerable<IncomingLimit> limits)
        {
            // Keys are compared ordinally. A later limit overwrites an earlier one for the same
            // key, so with several rows the value from the last row in Analyze's order wins. A
            // null input gives an empty plan.
            Dictionary<string, string> plan = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (IncomingLimit l in limits ?? new IncomingLimit[0])
                foreach (KeyValuePair<string, string> kv in l.Reset) plan[kv.Key] = kv.Value;
            return plan;
        }
        internal static string RowSolution(IncomingLimit l, IncomingUi ui) { return l.Fix(ui); }
        /// <summary>
        /// The sentence about the 64-bit reset button is omitted only for Sciter32, so Unknown also
        /// shows it.
        /// </summary>
        internal static string AllTogether(IncomingUi ui, int count)
        {
            string by = ui == IncomingUi.Sciter32 ? ""
                : "در نسخهٔ ۶۴ بیتی: «تنظیمات ← امنیت» ← دکمهٔ «بازنشانی به پیش\u200Cفرض\u200Cها» بالای صفحه (ورود دو مرحله\u200Cای و سرویس را تغییر نمی\u200Cدهد). ";
            return UnifiedSummary.Fa(count) + " تنظیم روی اتصال دیگران به این رایانه اثر دارد (ردیف\u200Cهای «محدودیت اتصال ورودی»)." +
                " برای برگرداندن همه با هم: " + by + "یا در همین ابزار «ابزارها ← بازگرداندن محدودیت\u200Cهای اتصال ورودی به پیش\u200Cفرض» که پیش از تغییر از تنظیمات پشتیبان می\u200Cگیرد." +
                " اگر گزینه\u200Cای در برنامه قفل یا خاکستری است، آن را مدیر سرور سازمان یا طرح اشتراک تعیین کرده است.";
        }

        #endregion

        #region Copies

        /// <summary>
        /// One config copy as it was read. Error holds the base exception message when reading or
        /// parsing threw, and then Text or Config may be null; Readable means only that Error is
        /// null. Encrypted keeps the flag Decode reported, so Reset encodes the rewritten text the
        /// same way.
        /// </summary>
        internal sealed class Copy
        {
            internal AppConfigLocation Location;
            internal string Text;
            internal string Error;
            internal bool Encrypted;
            internal IncomingConfig Config;
            internal bool Readable { get { return Error == null; } }
        }
        #endregion

        #region Adapters

        /// <summary>
        /// Error stays null when no copies were listed at all, so an empty Limits list alone does
        /// not show that nothing was read.
        /// </summary>
        internal sealed class Detection
        {
            internal IncomingUi Ui;
            internal Copy From;
            internal List<IncomingLimit> Limits = new List<IncomingLimit>();
            internal string Error;
        }

        /// <summary>
        /// Every listed location yields exactly one Copy and one log line, readable or not.
        /// Exceptions are caught per location, so one bad file does not stop the others.
        /// </summary>
        internal static List<Copy> ReadCopies(IConfigCopyOps ops, byte[] key)
        {
            List<Copy> copies = new List<Copy>();
            foreach (AppConfigLocation location in ops.Locations() ?? new List<AppConfigLocation>())
            {
                Copy c = new Copy { Location = location };
                try
                {
                    // A missing key turns every copy into an unreadable one carrying this message,
                    // instead of skipping it.
                    if (key == null) throw new IOException("کلید رمز تنظیمات خوانده نشد.");
                    bool enc;
                    c.Text = MilelixAppConfig.Decode(ops.Read(location.Path), key, out enc);
                    c.Encrypted = enc;
                    // the root password lives in the main config next to the options file
                    string mainText = null;
                    // The main config is read in its own try block. If that read fails, the copy
                    // stays readable and only PermanentPassword becomes null.
                    try
                    {
                        // Path.GetDirectoryName returns null for a root path; the ?? "" keeps
                        // Path.Combine from throwing in that case.
                        string mainPath = Path.Combine(Path.GetDirectoryName(location.Path) ?? "", MainConfigName);
                        bool ignored;
                        mainText = MilelixAppConfig.Decode(ops.Read(mainPath), key, out ignored);
                    }
                    catch (Exception) { mainText = null; }
                    c.Config = Parse(c.Text, mainText);
                    c.Config.Source = location.Label;
                }
                catch (Exception ex) { c.Error = ex.GetBaseException().Message; }
                ops.Log("Incoming limits: " + location.Path + " (" + (location.Service ? "service" : "user") + "): " +
                    (c.Readable ? Describe(c.Config) : "unreadable: " + c.Error));
                copies.Add(c);
            }
            return copies;
        }

        /// Prefers the service-scope copy over a per-user one.
        internal static Copy Primary(IList<Copy> copies)
        {
            // Preference order: first a service copy whose label does not contain the text
            // "کاربر", then any service copy, then the first readable copy in list order. Returns
            // null when no copy is readable.
            List<Copy> readable = (copies ?? new List<Copy>()).Where(c => c.Readable).ToList();
            Copy c = readable.FirstOrDefault(x => x.Location.Service && !(x.Location.Label ?? "").Contains("کاربر"));
            if (c == null) c = readable.FirstOrDefault(x => x.Location.Service) ?? readable.FirstOrDefault();
            return c;
        }

        /// <summary>
        /// Options are sorted ordinally so that log lines can be compared between runs. When
        /// Options is empty, only the permanent-password part is present, so parts.Count is 1 and
        /// the all-defaults note is placed in front.
        /// </summary>
        internal static string Describe(IncomingConfig c)
        {
            if (c == null) return "-";
            List<string> parts = new List<string>();
            foreach (KeyValuePair<string, string> kv in c.Options.OrderBy(k => k.Key, StringComparer.Ordinal))
                parts.Add(kv.Key + "=" + (SecretKeys.Contains(kv.Key)
                    ? (kv.Value.Length > 0 ? "<set>" : "<empty>") : "'" + kv.Value + "'"));
            parts.Add("permanent-password=" + (c.PermanentPassword == null ? "<unknown>" : (c.PermanentPassword == true ? "<set>" : "<empty>")));
            return parts.Count == 1 ? "no incoming options stored (all defaults); " + parts[0] : string.Join("; ", parts.ToArray());
        }

        internal static Detection Detect(IIncomingOps ops)
        {
            Detection result = new Detection();
            result.Ui = UiOf(SafeIs64(ops), Environment.Is64BitOperatingSystem);
            byte[] key = null;
            // If the key cannot be obtained it stays null. The failure is logged and ReadCopies
            // then marks every copy unreadable.
            try { key = ops.Key(); } catch (Exception ex) { ops.Log("Incoming limits key: " + ex.Message); }
            List<Copy> copies = ReadCopies(ops, key);
            result.From = Primary(copies);
            if (result.From == null)
            {
                // Only the first copy's error is quoted, even when several copies failed.
                result.Error = copies.Count == 0 ? null : "فایل تنظیمات درسان\u200Cدسک خوانده نشد (" + copies[0].Error + ").";
                return result;
            }
            result.Limits = Analyze(result.From.Config, result.Ui);
            ops.Log("Incoming limits: UI=" + result.Ui + "; from=" + result.From.Location.Path + "; found=" +
                string.Join(",", result.Limits.Select(l => l.Id).ToArray()));
            return result;
        }
        static bool? SafeIs64(IIncomingOps ops) { try { return ops.ExecutableIs64(); } catch (Exception) { return null; } }

        #endregion

        #region Reset

        /// <summary>
        /// Only rows with reset entries are counted and shown as steps. Details lists the merged
        /// plan, showing empty values as the default marker.
        /// </summary>
        internal static MilelixDialogModel Question(IList<IncomingLimit> limits)
        {
            List<IncomingLimit> resettable = limits.Where(l => l.Reset.Count > 0).ToList();
            MilelixDialogModel m = new MilelixDialogModel
            {
                Title = "بازگرداندن محدودیت\u200Cهای اتصال ورودی",
                Confirmation = true,
                Tone = DialogTone.Warning,
                Summary = "این " + UnifiedSummary.Fa(resettable.Count) + " تنظیم به حالت پیش\u200Cفرض درسان\u200Cدسک برمی\u200Cگردند:",
                Details = "گزینه\u200Cهایی که نوشته می\u200Cشوند: " + string.Join("، ",
                    ResetPlan(resettable).Select(kv => kv.Key + "=" + (kv.Value.Length == 0 ? "(پیش\u200Cفرض)" : kv.Value)).ToArray()),
                Notice = "این کار امنیت اتصال را به حالت عادی برمی\u200Cگرداند؛ اگر خودتان یا مدیر شبکه این محدودیت\u200Cها را عمداً گذاشته\u200Cاید، انجام ندهید. پیش از تغییر از تنظیمات پشتیبان گرفته می\u200Cشود.",
                PrimaryText = "بازگرداندن",
                CancelText = "انصراف",
            };
            foreach (IncomingLimit l in resettable) m.Steps.Add(new DialogStep(l.Title, l.What));
            return m;
        }

        static string Argument(string key, string value)
        {
            // An empty value is passed as a literal pair of quotes, so the command still receives
            // a value argument. For example, ("access-mode", "full") gives `--option access-mode
            // full`; other values are not quoted.
            return "--option " + key + " " + (string.IsNullOrEmpty(value) ? "\"\"" : value);
        }

        static bool StillLimited(Copy copy, IncomingUi ui)
        {
            // Unreadable copies never count as limited, so they neither trigger a reset nor block
            // a success verdict.
            return copy != null && copy.Readable && Analyze(copy.Config, ui).Any(l => l.Reset.Count > 0);
        }

        /// Backs up the settings, applies the defaults through `--option` (as SYSTEM when
        /// needed), rewrites any copy that is still limited and then reads everything back.
        internal static ExtraOutcome Reset(IIncomingOps ops)
        {
            ExtraOutcome outcome = new ExtraOutcome();
            IncomingUi ui = UiOf(SafeIs64(ops), Environment.Is64BitOperatingSystem);
            byte[] key = null;
            try { key = ops.Key(); } catch (Exception ex) { ops.Log("Incoming reset key: " + ex.Message); }
            List<Copy> copies = ReadCopies(ops, key);
            // Each copy is judged with the same UI value that Detect would use, so the rows found
            // here match the table the user saw.
            List<Copy> limited = copies.Where(c => StillLimited(c, ui)).ToList();
            if (limited.Count == 0)
            {
                // With nothing to reset, the result is Ok if at least one copy was readable. It is
                // Attention when none could be read.
                outcome.State = copies.Any(c => c.Readable) ? ExtraState.Ok : ExtraState.Attention;
                outcome.Message = copies.Any(c => c.Readable)
                    ? "محدودیتی برای بازگرداندن پیدا نشد."
                    : "فایل تنظیمات درسان\u200Cدسک خوانده نشد؛ چیزی تغییر نکرد.";
                return outcome;
            }
            // The administrator check comes after the nothing-to-do check, so a non-admin run on a
            // clean config still reports Ok.
            if (!ops.Administrator)
            {
                outcome.State = ExtraState.Attention;
                outcome.Message = "برای بازگرداندن، ابزار را با دسترسی مدیر اجرا کنید؛ چیزی تغییر نکرد.";
                return outcome;
            }
            Copy primary = Primary(copies);
            // Names for the final message come from the primary copy if it is still limited,
            // otherwise from the first limited copy. They are captured now because nothing will be
            // left to list after the reset.
            List<string> names = Analyze(primary != null && StillLimited(primary, ui) ? primary.Config : limited[0].Config, ui)
                .Where(l => l.Reset.Count > 0).Select(l => l.Title).ToList();

            string backup;
            // The backup covers every readable copy, not only the limited ones. If it fails, the
            // method returns before any command runs or any file is written.
            try { backup = ops.Backup(copies.Where(c => c.Readable).Select(c => c.Location).ToList()); }
            catch (Exception ex)
            {
                outcome.State = ExtraState.Attention;
                outcome.Message = "پشتیبان تنظیمات ساخته نشد (" + ex.GetBaseException().Message + ")؛ برای امنیت هیچ تنظیمی تغییر نکرد.";
                return outcome;
            }
            ops.Log("Incoming reset: backup " + backup);

            Dictionary<string, string> plan = new Dictionary<string, string>(StringComparer.Ordinal);
            // The plan merges the reset maps of all limited copies, with later copies overriding
            // earlier ones for the same key, so each key is sent once.
            foreach (Copy c in limited) foreach (KeyValuePair<string, string> kv in ResetPlan(Analyze(c.Config, ui))) plan[kv.Key] = kv.Value;
            List<string> issues = new List<string>();

            string executable = ops.Executable();
            // Without an executable path the command stage is skipped, and the direct rewrite
            // below has to do all the work.
            if (!string.IsNullOrEmpty(executable))
            {
                // Once a run needs SYSTEM, every later key goes straight to the SYSTEM run without
                // first trying a normal run.
                bool needToStart = false;
                foreach (KeyValuePair<string, string> kv in plan)
                {
                    string arguments = Argument(kv.Key, kv.Value);
                    CommandResult run = needToStart ? ops.RunOptionAsSystem(executable, arguments) : ops.RunOption(executable, arguments);
                    if (!needToStart && MilelixOptionRun.NeedsSystem(run))
                    {
                        needToStart = true;
                        run = ops.RunOptionAsSystem(executable, arguments);
                    }
                    ops.Log("Incoming reset " + kv.Key + (needToStart ? " (SYSTEM)" : " (elevated)") + ": exit=" +
                        (run == null ? "-" : run.ExitCode.ToString(CultureInfo.InvariantCulture)) +
                        "; output=" + (run == null ? "" : (run.Output ?? "").Trim()));
                    // A refusal is recorded only once, however many keys were refused.
                    if (MilelixOptionRun.Refused(run) && !issues.Contains("فرمان --option پذیرفته نشد")) issues.Add("فرمان --option پذیرفته نشد");
                }
            }

            List<Copy> after = copies;
            // Re-reads up to 6 times, waiting 1000 ms after each read that still shows a limit, so
            // the commands get about 6 s at most to reach the files.
            for (int attempt = 0; attempt < 6; attempt++)
            {
                after = ReadCopies(ops, key);
                if (!after.Any(c => StillLimited(c, ui))) break;
                ops.Wait(1000);
            }
            bool service = false;
            // Each copy still limited gets its own plan written straight into its text, using the
            // state read after the commands ran.
            foreach (Copy c in after.Where(c => StillLimited(c, ui)).ToList())
            {
                try
                {
                    string text = c.Text;
                    foreach (KeyValuePair<string, string> kv in ResetPlan(Analyze(c.Config, ui)))
                    {
                        bool changed;
                        text = MilelixAppConfig.SetOption(text, kv.Key, kv.Value, out changed);
                    }
                    // The encoded bytes are decoded and analyzed once more before writing.
                    // PermanentPassword is copied over because the main config is not re-read
                    // here. If any limit survives, the exception leaves the file unwritten and
                    // goes into issues.
                    byte[] bytes = MilelixAppConfig.Encode(text, c.Encrypted, key);
                    bool ignored;
                    IncomingConfig check = Parse(MilelixAppConfig.Decode(bytes, key, out ignored), null);
                    check.PermanentPassword = c.Config.PermanentPassword;
                    if (Analyze(check, ui).Any(l => l.Reset.Count > 0))
                        throw new InvalidDataException("بررسی فایل پیش از نوشتن ناموفق بود.");
                    ops.Write(c.Location.Path, bytes);
                    // Only direct writes to a service copy set this flag, and it adds the request
                    // to restart the service to the success message.
                    service = service || c.Location.Service;
                    ops.Log("Incoming reset: wrote defaults into " + c.Location.Path);
                }
                catch (Exception ex) { issues.Add(c.Location.Label + ": " + ex.GetBaseException().Message); }
            }

            // The verdict rests on a fresh read. The result is Fixed only when no copy is still
            // limited, and collected issues appear only in the Attention message.
            List<Copy> verify = ReadCopies(ops, key);
            if (!verify.Any(c => StillLimited(c, ui)))
            {
                outcome.State = ExtraState.Fixed;
                outcome.Message = "به پیش\u200Cفرض برگشت: " + string.Join("، ", names.ToArray()) + "." +
                    (service ? " سرویس درسان\u200Cدسک را یک بار دوباره راه\u200Cاندازی کنید تا تغییر کامل اعمال شود." : "") +
                    " پشتیبان تنظیمات قبلی: " + backup;
                return outcome;
            }
            outcome.State = ExtraState.Attention;
            outcome.Message = "بازگرداندن کامل تأیید نشد" + (issues.Count > 0 ? " (" + string.Join("؛ ", issues.ToArray()) + ")" : "") +
                "؛ مسیر هر مورد در جدول بررسی آمده است. پشتیبان تنظیمات: " + backup;
            return outcome;
        }
        #endregion
    }
}
