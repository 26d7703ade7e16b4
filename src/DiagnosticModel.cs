/*
 * Shared data types for the diagnostic tool: result and scan records, dialog content, reachability
 * probes and routes, command results, crash-record fields, DNS answers, incoming-connection
 * options and limits, and uninstall registrations. Most types are bags of mutable fields with no
 * behaviour; callers fill them and pass them between the scan, the report and the dialogs. The few
 * methods are lookups that return a default for an absent key (an empty string in CrashRecordFile,
 * null in IncomingConfig) or small derived values. The interfaces at the end declare the
 * operations the flows call, so their steps can be driven by different implementations.
 */
using System;
using System.Collections.Generic;

namespace PrilaVia
{
    // ---- the actions, in the order of MilelixButtonNumbers.Labels ---------------------------
    internal enum MilelixButtonId
    {
        /// <summary>
        /// Values start at 1 and follow the order of MilelixButtonNumbers.Labels. The form binds
        /// each button with (int)id, so inserting a member mid-list shifts the number of every
        /// later one.
        /// </summary>
        Run = 1, Reinstall, FullUninstall, SaveSupport, CheckDns, RepairClock, ResetId,
        ClearCache, CodecGuide, Backup, Restore, NetworkTargets, InstallerFolder
    }

    internal enum DiagnosticActionKind
    {
        None, RepairService, RepairTime, CheckDns, CodecGuide, CleanupRegistry, UpdateMilelixDesk,
        RecheckTime, NetworkSettings, ProxySettings, DateTimeSettings, GraphicsDeviceManager,
        FirewallSettings, InstalledApps, DownloadMilelixDeskInstaller
    }

    /// <summary>
    /// DiagnosticForm colours Error and Warning rows specially and treats any other level like
    /// Info.
    /// </summary>
    internal enum DiagnosticLevel { Info, Warning, Error }
    internal enum SummaryTone { Healthy, Notes, Problems }
    internal enum FreshRepairScope { None, All, ErrorsOnly }
    internal enum DialogTone { Info, Warning, Error }
    internal enum IncomingUi { Unknown, Flutter64, Sciter32 }
    internal enum ExtraState { Ok, Attention, Fixed }
    internal enum ReachBlock { None, LocalFilter, NetworkPortFilter, DataCenterBlocked, NoInternet, ServerRefused }
    internal enum CardVersionGate { Unknown, Affected }

    // ---- the scan ----------------------------------------------------------------------------
    internal sealed class DiagnosticResult
    {
        /// <summary>
        /// Text fields start as empty strings, so a result filled only in part still adds non-null
        /// cells to the grid.
        /// </summary>
        internal string Title = "";
        internal DiagnosticLevel Level;
        internal string Finding = "";
        /// <summary>The solution column of the results table.</summary>
        internal string Solution = "";
        /// <summary>
        /// Defaults to None until a check sets an action.
        /// </summary>
        internal DiagnosticActionKind ActionKind;
    }

    internal sealed class DiagnosticScan
    {
        /// <summary>
        /// Order here is the row order in the results table, since ShowResults adds rows as it
        /// iterates.
        /// </summary>
        internal readonly List<DiagnosticResult> Results = new List<DiagnosticResult>();
        /// <summary>Extra report text after the results: the local-filter evidence and the incoming-limit note.</summary>
        internal readonly List<string> Report = new List<string>();
    }

    internal sealed class UnifiedOutcome
    {
        /// <summary>
        /// Null until assigned; OnSaveSupport sets it in the object initializer before the report
        /// text is built.
        /// </summary>
        internal DiagnosticScan Scan;
        internal readonly List<string> RepairWarnings = new List<string>();
        internal readonly List<string> Warnings = new List<string>();
    }

    // ---- dialogs -----------------------------------------------------------------------------
    internal sealed class MilelixDialogModel
    {
        /// <summary>
        /// All these strings stay null until a caller sets them.
        /// </summary>
        internal string Title, Summary, Details, Notice;
        internal bool Confirmation, RepairOffer;
        internal DialogTone Tone;
        internal string PrimaryText, SecondaryText, CancelText;
        /// <summary>
        /// Readonly only as references; facts and steps are added to the existing lists.
        /// </summary>
        internal readonly List<DialogFact> Facts = new List<DialogFact>();
        internal readonly List<DialogStep> Steps = new List<DialogStep>();
    }

    internal sealed class DialogFact
    {
        /// <summary>
        /// Set once in the constructor and not changed afterwards.
        /// </summary>
        internal readonly string Label, Value;
        internal DialogFact(string label, string value) { Label = label; Value = value; }
    }

    internal sealed class DialogStep
    {
        internal readonly string Title, Text;
        internal DialogStep(string title, string text) { Title = title; Text = text; }
    }

    // ---- reachability ------------------------------------------------------------------------
    internal sealed class ReachEndpoint
    {
        internal string Host;
        internal int Port;
        internal string Source;
    }

    internal sealed class ReachProbe
    {
        internal ReachEndpoint Endpoint;
        internal string Ip;
        internal bool Ok;
        /// <summary>The Windows socket error code (10013, 10060, 10061 ...), 0 when connected.</summary>
        internal int Error;
        internal bool DnsFailed;
        /// <summary>One line for the report.</summary>
        internal string Detail = "";
    }

    internal sealed class RouteEntry
    {
        internal string Destination, Mask;
        internal int Metric;
        internal bool Persistent;
        internal string Text;
    }

    internal sealed class CommandResult
    {
        internal int ExitCode;
        internal string Output = "";
        internal bool TimedOut;
    }

    // ---- crash records -----------------------------------------------------------------------
    internal sealed class CrashRecordFile
    {
        /// <summary>
        /// Uses the default comparer for string keys, so lookups are case-sensitive.
        /// </summary>
        internal readonly Dictionary<string, string> Fields = new Dictionary<string, string>();
        internal string Origin = "";
        internal string Path;
        internal DateTime Written;
        /// <summary>"" when the key is absent.</summary>
        internal string Get(string key)
        {
            string value;
            // An absent key and a key stored with an empty value both return "", so callers cannot
            // tell them apart through Get.
            return Fields.TryGetValue(key, out value) ? value : "";
        }
    }

    // ---- DNS ---------------------------------------------------------------------------------
    internal sealed class MilelixDnsAnswer
    {
        internal string Host, Resolver, Error;
        /// <summary>
        /// Starts as an empty array, not null, so callers can iterate it before any answer is
        /// stored.
        /// </summary>
        internal string[] Addresses = new string[0];
        internal long Milliseconds;
    }

    // ---- incoming connections ----------------------------------------------------------------
    internal sealed class IncomingConfig
    {
        /// <summary>
        /// Keys compare ordinally and are case-sensitive. Unlike CrashRecordFile, Get returns null
        /// for an absent key, and Has tells an absent key from a stored empty value.
        /// </summary>
        internal readonly Dictionary<string, string> Options = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Null when the setting is not known.
        /// </summary>
        internal bool? PermanentPassword;
        internal string Source;
        /// <summary>null when the option is not stored.</summary>
        internal string Get(string key)
        {
            string value;
            return Options.TryGetValue(key, out value) ? value : null;
        }
        internal bool Has(string key) { return Options.ContainsKey(key); }
    }

    internal sealed class IncomingLimit
    {
        internal string Id, Title, What, Effect, Fix64, Fix32;
        internal DiagnosticLevel Level;
        /// <summary>Option key to the value that takes the limit away.</summary>
        internal readonly Dictionary<string, string> Reset = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Only Sciter32 picks Fix32; Flutter64 and Unknown both get Fix64.
        /// </summary>
        internal string Fix(IncomingUi ui) { return ui == IncomingUi.Sciter32 ? Fix32 : Fix64; }
    }

    internal sealed class IncomingPermission
    {
        internal readonly string Key, Label, Effect;
        internal IncomingPermission(string key, string label, string effect) { Key = key; Label = label; Effect = effect; }
    }

    internal sealed class ExtraOutcome
    {
        internal ExtraState State;
        internal string Message = "";
    }

    // ---- installations and services ----------------------------------------------------------
    /// <summary>One uninstall registration of MilelixDesk.</summary>
    internal sealed class MilelixInstallationInfo
    {
        /// <summary>The registration's key, e.g. HKLM64\SOFTWARE\...\Uninstall\{GUID}.</summary>
        internal string RegistryPath;
        internal Microsoft.Win32.RegistryHive Hive;
        internal Microsoft.Win32.RegistryView View;
        internal string SubKey;
        internal string KeyName, DisplayName, DisplayVersion, InstallLocation, UninstallString, QuietUninstallString, DisplayIcon;
        internal bool WindowsInstaller;
        /// <summary>An MSI registration: marked so, or uninstalled through msiexec.</summary>
        internal bool Msi { get { return WindowsInstaller || (UninstallString ?? "").IndexOf("msiexec", StringComparison.OrdinalIgnoreCase) >= 0; } }
    }

    internal sealed class MilelixUpdatePlan
    {
        internal readonly List<MilelixInstallationInfo> OldInstallations = new List<MilelixInstallationInfo>();
        internal readonly List<MilelixInstallationInfo> UnresolvedInstallations = new List<MilelixInstallationInfo>();
    }

    internal sealed class RunningMilelixProcess
    {
        internal int Id;
        internal string Name, Path;
        /// <summary>
        /// Name "app", Id 42 and no Path give "app (42)"; with Path "C:\a.exe" the result is "app
        /// (42) C:\a.exe".
        /// </summary>
        public override string ToString() { return Name + " (" + Id + ")" + (string.IsNullOrEmpty(Path) ? "" : " " + Path); }
    }

    internal sealed class RegistryCleanupScan
    {
        internal readonly List<MilelixInstallationInfo> Candidates = new List<MilelixInstallationInfo>();
        internal readonly List<string> Notes = new List<string>();
    }

    internal sealed class MilelixServiceRecord
    {
        internal bool Exists;
        internal string Name, State, Executable, StartMode;
    }

    // ---- the operations the flows drive ------------------------------------------------------
    internal interface IMilelixFinishOperations
    {
        string FindExecutable();
        bool ServiceRunning(string executable);
        void EnsureService(string executable);
        bool EnsureServiceElevated(out string error);
        void WaitForServer();
        bool WindowOpen();
        void LaunchWindow(string executable);
        void Wait(int milliseconds);
    }

    internal interface IMilelixFullRemoval
    {
        void PrepareAndBackup();
        void RemoveInstallations();
        void RemoveRemainders();
        void VerifyAbsent();
    }

    internal interface IConfigCopyOps
    {
        List<AppConfigLocation> Locations();
        byte[] Read(string path);
        void Log(string text);
    }

    /// <summary>
    /// Extends IConfigCopyOps, so an implementer also provides Locations, Read and Log.
    /// </summary>
    internal interface IIncomingOps : IConfigCopyOps
    {
        byte[] Key();
        bool? ExecutableIs64();
        bool Administrator { get; }
        string Executable();
        CommandResult RunOption(string executable, string arguments);
        CommandResult RunOptionAsSystem(string executable, string arguments);
        /// <summary>Copies the files into a new folder and returns its path.</summary>
        string Backup(List<AppConfigLocation> locations);
        void Write(string path, byte[] bytes);
        void Wait(int milliseconds);
    }
}
