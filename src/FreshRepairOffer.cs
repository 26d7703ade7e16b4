/*
 * Holds one proposed repair with the findings that led to it. From them it works out whether the
 * repair counts as an error, whether the program can run it itself and whether that needs
 * administrator rights, and it builds the confirmation dialog shown before the repair runs.
 */
using System.Collections.Generic;
using System.Linq;

namespace PrilaVia
{
    /// <summary>
    /// A repair the check proposes itself; it is only run after the user confirms it.
    /// </summary>
    internal sealed class FreshRepairOffer
    {
        internal DiagnosticActionKind Action;
        internal string Question;
        internal string Label;
        /// <summary>Settings outside this program; they are changed by hand.</summary>
        internal bool ExternalSettings;
        internal readonly List<DiagnosticResult> Findings = new List<DiagnosticResult>();

        /// <summary>
        /// True when at least one non-null finding is at Error level; an empty list gives false.
        /// </summary>
        internal bool IsError { get { return Findings.Any(f => f != null && f.Level == DiagnosticLevel.Error); } }
        internal bool Automatic { get { return Action != DiagnosticActionKind.None && !ExternalSettings; } }
        /// <summary>
        /// Only automatic repairs need elevation, and RecheckTime is the one automatic action that
        /// does not.
        /// </summary>
        internal bool NeedsAdministrator { get { return Automatic && Action != DiagnosticActionKind.RecheckTime; } }
        /// <summary>
        /// Uses the first finding's title, and falls back to Label when there are no findings.
        /// </summary>
        internal string Title { get { return Findings.Count > 0 ? Findings[0].Title : Label; } }

        internal MilelixDialogModel Dialog()
        {
            MilelixDialogModel model = new MilelixDialogModel
            {
                Title = "پیشنهاد رفع مشکل",
                Summary = Question,
                Confirmation = true,
                PrimaryText = "بله، انجام بده",
                CancelText = "خیر",
                Tone = DialogTone.Warning
            };
            // Only RepairService adds the notice that active connections will be dropped; every
            // other action gets no notice.
            if (Action == DiagnosticActionKind.RepairService) model.Notice = "اتصال‌های فعال قطع می‌شوند.";
            return model;
        }
    }
}
