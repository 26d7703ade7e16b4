/*
 * Turns diagnostic results into repair offers, summarizes them in one confirmation dialog, and
 * checks which executed offers still apply after a re-check. Build groups Error and Warning
 * results into one offer per action kind through Describe. Select narrows that list by the chosen
 * scope. ChoiceDialog counts only the automatic offers for the single prompt, and StillPresent
 * matches executed offers against a fresh result set. Persian renders every count shown in the
 * texts.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PrilaVia
{
    /// <summary>
    /// منطق «بررسی کامل + پیشنهاد یک‌باره + اجرای پشت‌سرهم»
    /// بدون هیچ وابستگی به ویندوز: همهٔ تصمیم‌های تازه‌نصب
    /// اینجا تست‌پذیر است.
    /// </summary>
    internal static class FreshRepairPlanner
    {
        /// <summary>
        /// Builds the RepairService offer with a different question and a single Info-level
        /// finding. Build drops Info results, so this offer is assembled directly instead.
        /// </summary>
        internal static FreshRepairOffer OptionalService()
        {
            FreshRepairOffer o = Describe(DiagnosticActionKind.RepairService);
            o.Question = "مشکلی پیدا نشد. اگر هنوز وصل نمی‌شوید، سرویس درسان‌دسک دوباره راه‌اندازی شود؟";
            o.Findings.Add(new DiagnosticResult
            {
                ActionKind = DiagnosticActionKind.RepairService,
                Level = DiagnosticLevel.Info,
                Title = "راه‌اندازی دوباره سرویس (اختیاری)",
                Finding = "سرویس دوباره اجرا و در صورت نیاز ترمیم می‌شود."
            });
            return o;
        }
        internal static List<FreshRepairOffer> Build(IEnumerable<DiagnosticResult> results)
        {
            List<FreshRepairOffer> offers = new List<FreshRepairOffer>();
            // Only Error and Warning results become offers. RepairService results come first, and
            // within each group errors come before warnings. OrderBy is stable, so ties keep input
            // order. Example: [Warning CheckDns, Error RepairService, Error CheckDns] yields
            // RepairService with one finding, then CheckDns with its Error finding before its
            // Warning.
            foreach (DiagnosticResult result in results
                .Where(x => x != null && (x.Level == DiagnosticLevel.Error || x.Level == DiagnosticLevel.Warning))
                .OrderBy(x => x.ActionKind == DiagnosticActionKind.RepairService ? 0 : 1)
                .ThenBy(x => x.Level == DiagnosticLevel.Error ? 0 : 1))
            {
                FreshRepairOffer offer = Describe(result.ActionKind);
                // Results of the same action kind merge into the first offer created, so each
                // known kind appears once. Kinds that Describe rewrites to None are never merged,
                // so every unrecognised result keeps an offer of its own.
                FreshRepairOffer existing = offer.Action == DiagnosticActionKind.None
                    ? null
                    : offers.FirstOrDefault(x => x.Action == offer.Action);
                if (existing != null)
                {
                    existing.Findings.Add(result);
                    continue;
                }
                offer.Findings.Add(result);
                offers.Add(offer);
            }
            return offers;
        }
        internal static List<FreshRepairOffer> Select(
            IEnumerable<FreshRepairOffer> offers, FreshRepairScope scope)
        {
            // All returns a copy of every offer and ErrorsOnly keeps those with IsError set. Any
            // other scope yields an empty list, so nothing is run.
            if (scope == FreshRepairScope.All)
            {
                return offers.ToList();
            }
            if (scope == FreshRepairScope.ErrorsOnly)
            {
                return offers.Where(o => o.IsError).ToList();
            }
            return new List<FreshRepairOffer>();
        }
        /// <summary>
        /// پنجرهٔ درسان‌دسک: یک خلاصه و یک تصمیم، نه یک پرسش برای هر مشکل.
        /// </summary>
        internal static MilelixDialogModel ChoiceDialog(IList<FreshRepairOffer> all)
        {
            // Only Automatic offers are counted in the summary and listed as facts; the rest only
            // contribute the manual count to the notice. Example: three automatic offers (one
            // error, two warnings) plus one manual offer give a summary of ۳ with ۱ error and ۲
            // warnings, an errors-only button showing ۱, and a note about ۱ manual item.
            List<FreshRepairOffer> auto = all.Where(o => o.Automatic).ToList();
            int manual = all.Count - auto.Count;
            int errors = auto.Count(o => o.IsError);
            int warnings = auto.Count - errors;
            // The combined wording and the errors-only secondary button appear only when both
            // errors and warnings exist. Otherwise the summary names a single kind, using the
            // warning wording whenever there are no errors, and SecondaryText stays null.
            MilelixDialogModel model = new MilelixDialogModel
            {
                Title = "نتیجه بررسی",
                Confirmation = true,
                RepairOffer = true,
                Tone = DialogTone.Warning,
                Summary = errors > 0 && warnings > 0
                    ? Persian(auto.Count) + " مشکل قابل رفع خودکار پیدا شد: " +
                      Persian(errors) + " ایراد و " + Persian(warnings) + " هشدار."
                    : (errors > 0
                        ? Persian(errors) + " ایراد قابل رفع خودکار پیدا شد."
                        : Persian(warnings) + " هشدار قابل رفع خودکار پیدا شد."),
                PrimaryText = "رفع همه موارد پیشنهادی",
                SecondaryText = errors > 0 && warnings > 0
                    ? "فقط رفع ایرادها (" + Persian(errors) + ")"
                    : null,
                CancelText = "فعلاً نه"
            };
            foreach (FreshRepairOffer offer in auto)
            {
                model.Facts.Add(new DialogFact(
                    offer.Label + (offer.IsError ? " (ایراد)" : " (هشدار)"),
                    offer.Title));
            }
            List<string> notes = new List<string>();
            // RepairService adds a warning that active connections drop. CleanupRegistry or
            // UpdateMilelixDesk adds the reinstall note about config backup and restore. The
            // no-further-questions note is added in every case.
            if (auto.Any(o => o.Action == DiagnosticActionKind.RepairService))
            {
                notes.Add("اتصال‌های فعال قطع می‌شوند.");
            }
            if (auto.Any(o => o.Action == DiagnosticActionKind.CleanupRegistry ||
                              o.Action == DiagnosticActionKind.UpdateMilelixDesk))
            {
                notes.Add("درسان‌دسک دوباره نصب می‌شود؛ تنظیمات قبل از آن بک‌آپ و بعد از نصب برگردانده می‌شود.");
            }
            notes.Add("همهٔ موارد بدون سؤال دیگری پشت سر هم انجام می‌شوند.");
            if (manual > 0)
            {
                notes.Add(Persian(manual) + " مورد دیگر راه‌حل خودکار ندارد؛ راهنمای آن در پایان نمایش داده می‌شود.");
            }
            model.Notice = string.Join(" ", notes.ToArray());
            return model;
        }
        /// <summary>
        /// هر پیشنهاد اجرا شده که پس از دوباره‌بررسی هنوز ایراد/هشدار همان مورد را دارد.
        /// </summary>
        internal static List<FreshRepairOffer> StillPresent(
            IEnumerable<FreshRepairOffer> done, IEnumerable<DiagnosticResult> after)
        {
            // An executed offer counts as still present if any remaining Error or Warning shares
            // its action kind. It also counts if a remaining problem has a title equal, by ordinal
            // comparison, to one of the offer's own findings, which catches problems reported
            // under a different action kind.
            List<DiagnosticResult> problems = after
                .Where(x => x != null && (x.Level == DiagnosticLevel.Error || x.Level == DiagnosticLevel.Warning))
                .ToList();
            return done
                .Where(o => problems.Any(p => p.ActionKind == o.Action ||
                    o.Findings.Any(f => f != null && string.Equals(
                        f.Title, p.Title, StringComparison.Ordinal))))
                .ToList();
        }
        internal static string Persian(int value)
        {
            // Formats the digits with the invariant culture, then shifts each by its distance from
            // '0' into the Persian digit range, so 205 becomes ۲۰۵.
            return new string(value.ToString(System.Globalization.CultureInfo.InvariantCulture)
                .Select(c => (char)('۰' + (c - '0'))).ToArray());
        }
        private static FreshRepairOffer Describe(DiagnosticActionKind action)
        {
            // Maps an action kind to its label and question; the cases that set ExternalSettings
            // are the ones labelled as manual steps. Any unlisted kind is rewritten to None with
            // generic guide text, and Build relies on that None to keep such offers unmerged.
            FreshRepairOffer offer = new FreshRepairOffer { Action = action };
            switch (action)
            {
                case DiagnosticActionKind.RepairService:
                    offer.Label = "راه‌اندازی و ترمیم سرویس";
                    offer.Question = "سرویس درسان‌دسک اجرا نیست. راه‌اندازی و ترمیم شود؟";
                    break;
                case DiagnosticActionKind.RepairTime:
                    offer.Label = "اصلاح ساعت ویندوز";
                    offer.Question = "ساعت ویندوز درست نیست. اصلاح شود؟";
                    break;
                case DiagnosticActionKind.CheckDns:
                    offer.Label = "بررسی و اصلاح DNS";
                    offer.Question = "مشکل DNS پیدا شد. بررسی و اصلاح شود؟";
                    break;
                case DiagnosticActionKind.CodecGuide:
                    // The label embeds the number of the codec-guide button so the user can find
                    // that manual step.
                    offer.Label = "دستی: بررسی کدک و اینترنت (دکمه " + MilelixButtonNumbers.Number(MilelixButtonId.CodecGuide) + ")";
                    offer.Question = "مشکل کیفیت تصویر پیدا شد. کدک و اینترنت بررسی شود؟";
                    offer.ExternalSettings = true;
                    break;
                case DiagnosticActionKind.CleanupRegistry:
                    offer.Label = "حذف همهٔ نسخه‌ها و نصب دوبارهٔ نسخهٔ جدید";
                    offer.Question = "چند نسخهٔ درسان‌دسک نصب است. همه حذف و نسخهٔ جدید نصب شود؟";
                    break;
                case DiagnosticActionKind.UpdateMilelixDesk:
                    offer.Label = "نصب نسخهٔ جدید";
                    offer.Question = "نسخهٔ درسان‌دسک قدیمی است. نسخهٔ جدید نصب شود؟";
                    break;
                case DiagnosticActionKind.RecheckTime:
                    offer.Label = "بررسی دوبارهٔ دقت ساعت";
                    offer.Question = "دقت ساعت دوباره بررسی شود؟";
                    break;
                case DiagnosticActionKind.NetworkSettings:
                    offer.Label = "دستی: تنظیمات شبکهٔ ویندوز";
                    offer.Question = "تنظیمات شبکهٔ ویندوز باز شود؟";
                    offer.ExternalSettings = true;
                    break;
                case DiagnosticActionKind.ProxySettings:
                    offer.Label = "دستی: تنظیمات پروکسی ویندوز";
                    offer.Question = "تنظیمات پروکسی ویندوز باز شود؟";
                    offer.ExternalSettings = true;
                    break;
                case DiagnosticActionKind.DateTimeSettings:
                    offer.Label = "دستی: تنظیمات تاریخ و ساعت";
                    offer.Question = "تنظیمات تاریخ و ساعت ویندوز باز شود؟";
                    offer.ExternalSettings = true;
                    break;
                case DiagnosticActionKind.GraphicsDeviceManager:
                    offer.Label = "دستی: درایور کارت گرافیک";
                    offer.Question = "«مدیریت دستگاه‌ها» برای بررسی درایور گرافیک باز شود؟";
                    offer.ExternalSettings = true;
                    break;
                case DiagnosticActionKind.FirewallSettings:
                    offer.Label = "دستی: تنظیمات فایروال";
                    offer.Question = "تنظیمات فایروال ویندوز باز شود؟";
                    offer.ExternalSettings = true;
                    break;
                case DiagnosticActionKind.InstalledApps:
                    offer.Label = "دستی: برنامه‌های نصب‌شده";
                    offer.Question = "فهرست برنامه‌های نصب‌شدهٔ ویندوز باز شود؟";
                    offer.ExternalSettings = true;
                    break;
                case DiagnosticActionKind.DownloadMilelixDeskInstaller:
                    offer.Label = "دستی: دریافت درسان‌دسک";
                    offer.Question = "صفحهٔ دریافت درسان‌دسک باز شود؟";
                    offer.ExternalSettings = true;
                    break;
                default:
                    offer.Action = DiagnosticActionKind.None;
                    offer.Label = "دستی: طبق راهنما";
                    offer.Question = "راه‌حل این مشکل نمایش داده شود؟";
                    break;
            }
            return offer;
        }
    }
}
