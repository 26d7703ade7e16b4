/*
 * Runs the closing step of an install: find the installed executable, get its service running,
 * wait for the server process, then launch the user's window and confirm it stays open.
 * MilelixFinishStep.Run drives an IMilelixFinishOperations and records what happened in a
 * MilelixFinishOutcome, whose Summary phrases the result for the user and whose Lines log each
 * stage. Without administrator rights, the service start goes to a copy of this program started
 * with ElevatedArgument and ResultArgument. That copy runs RunElevatedHelper and writes OK or FAIL
 * to a result file, which EnsureServiceElevated reads back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace PrilaVia
{
    /// <summary>
    /// What the finish step found. ServiceRunning and AppOpen are separate on purpose: the service and
    /// the window are different processes.
    /// </summary>
    internal sealed class MilelixFinishOutcome
    {
        /// <summary>
        /// Starts true; Run sets it false only when no executable is found, and then every other
        /// flag stays false.
        /// </summary>
        internal bool Installed = true;
        internal bool ServiceRunning;
        internal bool AppOpen;
        internal string ServiceError;
        internal string AppError;
        internal string LogPath;
        internal readonly List<string> Lines = new List<string>();

        /// <summary>
        /// Nothing needs attention when nothing is installed, since there is nothing to start.
        /// </summary>
        internal bool NeedsAttention { get { return Installed && (!ServiceRunning || !AppOpen); } }

        internal string Summary
        {
            get
            {
                if (!Installed) return "dalmeza‌دسک روی این کامپیوتر نصب نیست؛ سرویس اجرا و برنامه باز نشد.";
                if (ServiceRunning && AppOpen) return "سرویس dalmeza‌دسک اجرا شد و برنامه باز است.";
                // Trailing full stops and Arabic semicolons are trimmed from ServiceError, so the
                // sentence ends with exactly one full stop.
                string service = ServiceRunning
                    ? "سرویس dalmeza‌دسک اجرا شد."
                    : "سرویس dalmeza‌دسک اجرا نشد" + (string.IsNullOrEmpty(ServiceError) ? "." : ": " + ServiceError.TrimEnd('.', '؛') + ".");
                string app = AppOpen
                    ? " برنامه باز است."
                    : " dalmeza‌دسک باز نشد؛ آن را از منوی Start یا میان‌بر روی دسکتاپ باز کنید.";
                // When only the window is open, the user is told to start the service from inside
                // it.
                if (!ServiceRunning && AppOpen) app += " در پنجرهٔ dalmeza‌دسک «اجرای سرویس» را بزنید.";
                return service + app;
            }
        }
    }

    /// <summary>
    /// The things the finish step does, in their order of operations. The service is settled
    /// before the window.
    /// </summary>
    internal static class MilelixFinishStep
    {
        internal const string ElevatedArgument = "--finish-service-elevated";
        internal const string ResultArgument = "--result-file=";

        /// <summary>
        /// The window gets up to 15 s to appear, polled every 0.5 s, and must still be there 4 s
        /// later.
        /// </summary>
        private const int WindowWaitMilliseconds = 15000;
        private const int WindowStableMilliseconds = 4000;
        private const int PollMilliseconds = 500;

        internal static MilelixFinishOutcome Run(IMilelixFinishOperations ops, bool administrator)
        {
            MilelixFinishOutcome outcome = new MilelixFinishOutcome();
            string executable = ops.FindExecutable();
            if (executable == null)
            {
                outcome.Installed = false;
                outcome.Lines.Add("MilelixDesk is not installed; finish step skipped.");
                return outcome;
            }
            outcome.Lines.Add("Executable: " + executable + "; administrator=" + administrator);

            // As administrator, the service is repaired or started directly. Otherwise a service
            // that is already running is accepted. Only then is an elevated helper started, and
            // its reported success is checked again with ServiceRunning.
            if (administrator)
            {
                try { ops.EnsureService(executable); outcome.ServiceRunning = true; }
                catch (Exception x) { outcome.ServiceError = x.Message; }
            }
            else if (ops.ServiceRunning(executable))
            {
                outcome.ServiceRunning = true;
                outcome.Lines.Add("Service already running; no administrator rights needed.");
            }
            else
            {
                string error;
                if (ops.EnsureServiceElevated(out error)) outcome.ServiceRunning = ops.ServiceRunning(executable);
                // A helper that reported success but left no running service still yields an
                // error; when the helper gave no message, a generic one is used.
                outcome.ServiceError = outcome.ServiceRunning ? null : (error ?? "اجرای سرویس تأیید نشد.");
            }
            outcome.Lines.Add("Service running: " + outcome.ServiceRunning +
                (outcome.ServiceError == null ? "" : "; " + outcome.ServiceError));

            // The server wait happens only when the service runs; the window is launched either
            // way.
            if (outcome.ServiceRunning) ops.WaitForServer();

            // Several attempts: one rejected launch must not be reported as the window failing.
            for (int attempt = 1; attempt <= 2 && !outcome.AppOpen; attempt++)
            {
                try
                {
                    // At most two launches run, and the loop stops at the first one that stays
                    // open; AppError keeps the message of a failed attempt.
                    ops.LaunchWindow(executable);
                    outcome.AppOpen = WaitForWindow(ops);
                    outcome.Lines.Add("Window launch " + attempt + ": open=" + outcome.AppOpen);
                }
                catch (Exception x)
                {
                    outcome.AppError = x.Message;
                    outcome.Lines.Add("Window launch " + attempt + " failed: " + x.Message);
                }
            }
            return outcome;
        }

        private static bool WaitForWindow(IMilelixFinishOperations ops)
        {
            // Gives up after 30 sleeps of PollMilliseconds; time spent inside WindowOpen queries
            // is not counted toward the limit.
            int waited = 0;
            while (!ops.WindowOpen())
            {
                if (waited >= WindowWaitMilliseconds) return false;
                ops.Wait(PollMilliseconds);
                waited += PollMilliseconds;
            }
            // A window that drops again right away is still not open to the user.
            ops.Wait(WindowStableMilliseconds);
            // The result depends only on this second check, so a window that appeared and then
            // closed counts as not open.
            return ops.WindowOpen();
        }

        /// <summary>A window process runs with no switches; anything with one is not the one that counts.</summary>
        internal static bool IsWindowCommandLine(string commandLine)
        {
            // Rejects null or blank lines and any line with a letter-led double-dash switch after
            // the start, a space or a quote. "app.exe" counts; "app.exe" --service does not;
            // C:\my--dir\app.exe counts because its dashes follow a letter.
            return !string.IsNullOrWhiteSpace(commandLine) && !Regex.IsMatch(commandLine, "(^|[\\s\"])--[A-Za-z]");
        }

        // ----- elevated helper process: records its own result where the requester can read it -------

        internal static int RunElevatedHelper(string[] args)
        {
            // Takes the text after the result prefix from the first matching argument; without
            // one, the outcome is given only through the exit code.
            string resultFile = args.Where(a => a.StartsWith(ResultArgument, StringComparison.Ordinal))
                .Select(a => a.Substring(ResultArgument.Length)).FirstOrDefault();
            NativeMilelixFinishOperations ops = new NativeMilelixFinishOperations(true);
            string body;
            int exit;
            try
            {
                string executable = ops.FindExecutable();
                // A missing install takes the same FAIL path as a failed service start.
                if (executable == null) throw new FileNotFoundException("dalmeza‌دسک نصب نیست.");
                ops.EnsureService(executable);
                body = "OK";
                exit = 0;
            }
            catch (Exception x)
            {
                // EnsureServiceElevated reads this layout: OK or FAIL on the first line, then the
                // message, then a Log line.
                body = "FAIL\r\n" + x.Message;
                exit = 1;
            }
            if (!string.IsNullOrEmpty(resultFile))
            {
                // If writing the file throws, the exception is swallowed; the requester then finds
                // no file and reports that no result arrived.
                try { File.WriteAllText(resultFile, body + "\r\nLog: " + ops.LogPath, Encoding.UTF8); }
                catch { }
            }
            return exit;
        }
    }

    internal sealed class NativeMilelixFinishOperations : IMilelixFinishOperations
    {
        /// <summary>
        /// Collects the log lines and the log folder; LogPath and Lines expose them.
        /// </summary>
        private readonly MaintenanceResult result = new MaintenanceResult();
        private readonly bool administrator;
        /// <summary>
        /// Session of this process; server and window processes are counted only in this session.
        /// </summary>
        private readonly int session;
        /// <summary>
        /// Name used in the process queries until FindExecutable replaces it with the found file's
        /// name.
        /// </summary>
        private string processName = "dorsandesk.exe";

        internal string LogPath { get { return result.LogPath; } }
        internal IEnumerable<string> Lines { get { return result.Lines; } }

        internal NativeMilelixFinishOperations(bool administrator)
        {
            this.administrator = administrator;
            using (Process me = Process.GetCurrentProcess()) session = me.SessionId;
            result.CreateFolder("FinishServiceLogs");
        }

        // ----------------------------------------------------------------- what is installed

        public string FindExecutable()
        {
            string found;
            // A lookup exception is logged and returns null, which Run treats as not installed.
            try { found = new NativeMilelixServiceSetup(result.Log).FindExecutable(false); }
            catch (Exception x) { result.Log("Executable lookup failed: " + x.Message); return null; }
            // Process queries match on this name, so FindExecutable must run before WaitForServer
            // or WindowOpen.
            if (found != null) processName = Path.GetFileName(found);
            return found;
        }

        // ----------------------------------------------------------------- the service

        public bool ServiceRunning(string executable)
        {
            // Scans every service and matches it by the executable in its path, compared as full
            // paths ignoring case, so the service's name plays no part.
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT PathName, State FROM Win32_Service"))
            {
                searcher.Options.Timeout = TimeSpan.FromSeconds(10);
                using (ManagementObjectCollection rows = searcher.Get())
                {
                    foreach (ManagementObject row in rows)
                        using (row)
                        {
                            string path = MilelixDataServicePause.ServiceExecutable(Convert.ToString(row["PathName"]));
                            if (!string.IsNullOrEmpty(path) && string.Equals(Path.GetFullPath(path), Path.GetFullPath(executable), StringComparison.OrdinalIgnoreCase) &&
                                Convert.ToString(row["State"]) == "Running") return true;
                        }
                }
            }
            return false;
        }

        public void EnsureService(string executable)
        {
            // Throws before any repair is attempted when the process is not elevated.
            MaintenanceSecurity.RequireAdministrator();
            NativeMilelixServiceRepair repair = new NativeMilelixServiceRepair(result);
            Exception problem = null;
            try
            {
                MilelixServiceRepairFlow.Run(repair, true, () => result.Changed = true);
            }
            catch (Exception x)
            {
                // The next state check reports the truth; this line records what was tried.
                problem = x;
                result.Log("Service start/repair at the end: " + x.Message);
            }
            // A flow exception with the service running is only logged; a missing or stopped
            // service throws, using the flow's message when there was one.
            MilelixServiceRecord service = repair.Read();
            if (!service.Exists || service.State != "Running")
                throw new IOException(problem != null ? problem.Message : "سرویس dalmeza‌دسک اجرا نشد.");

            // The follow-up settings are best effort: failures are logged and the method still
            // returns normally.
            if (!MilelixInAppService.Enable(service.Executable, result.Log))
                result.Log("MilelixDesk's own stop-service option could not be confirmed as cleared.");

            try { UnifiedDirect.ApplyAppOption(service.Executable, result.Log); }
            catch (Exception x) { result.Log("App direct-internet option could not be set: " + x.Message); }
        }

        public bool EnsureServiceElevated(out string error)
        {
            // A unique temp file per call carries the helper's result; the finally block deletes
            // it on every path.
            string resultFile = Path.Combine(Path.GetTempPath(), "MilelixDesk-Finish-" + Guid.NewGuid().ToString("N") + ".txt");
            try
            {
                // Starts this same program through the runas verb, which needs UseShellExecute,
                // and waits up to 180 s for it.
                using (Process helper = Process.Start(new ProcessStartInfo(Application.ExecutablePath,
                         MilelixFinishStep.ElevatedArgument + " " + MilelixDeskUpdater.QuoteWindowsArgument(MilelixFinishStep.ResultArgument + resultFile))
                    { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden }))
                {
                    if (helper == null) { error = "ابزار با دسترسی مدیر اجرا نشد."; return false; }
                    if (!helper.WaitForExit(180000)) { error = "اجرای سرویس با دسترسی مدیر هنوز تمام نشده است."; return false; }
                }
                string body = File.Exists(resultFile) ? File.ReadAllText(resultFile, Encoding.UTF8) : "";
                result.Log("Elevated finish helper: " + body.Replace("\r\n", " | "));
                if (body.StartsWith("OK", StringComparison.Ordinal))
                {
                    error = null;
                    return true;
                }
                string[] rows = body.Split(new[] { "\r\n" }, StringSplitOptions.None);
                // Expects FAIL on the first line and the message on the second; anything else,
                // including an empty or missing file, gets a generic message.
                error = rows.Length > 1 && rows[0] == "FAIL" ? rows[1] : "نتیجهٔ اجرای سرویس با دسترسی مدیر دریافت نشد.";
                return false;
            }
            catch (System.ComponentModel.Win32Exception x)
            {
                // Error 1223 gets its own message about a declined elevation request; any other
                // Win32 error reports its code.
                error = x.NativeErrorCode == 1223
                    ? "برای اجرای سرویس دسترسی مدیر لازم بود و درخواست آن لغو شد."
                    : "ویندوز اجازهٔ اجرا با دسترسی مدیر را نداد. کد: " + x.NativeErrorCode;
                return false;
            }
            finally { try { File.Delete(resultFile); } catch { } }
        }

        // ----------------------------------------------------------------- the window

        private List<string> SessionProcesses()
        {
            List<string> commands = new List<string>();
            // Doubling single quotes keeps the process name a valid WQL string literal.
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                "SELECT SessionId, CommandLine FROM Win32_Process WHERE Name='" + processName.Replace("'", "''") + "'"))
            {
                searcher.Options.Timeout = TimeSpan.FromSeconds(10);
                using (ManagementObjectCollection processes = searcher.Get())
                {
                    foreach (ManagementObject process in processes)
                        using (process) if (Convert.ToInt32(process["SessionId"]) == session) commands.Add(process["CommandLine"] as string);
                }
            }
            return commands;
        }

        public void WaitForServer()
        {
            // Polls up to 15 s for a process in this session whose command line is not a window
            // line, blank ones included, and treats it as the server. Once one is found, an extra
            // second passes before returning. A timeout is only logged.
            for (int waited = 0; waited < 15000; waited += 500)
            {
                if (SessionProcesses().Any(line => !MilelixFinishStep.IsWindowCommandLine(line)))
                {
                    Wait(1000);
                    return;
                }
                Wait(500);
            }
            result.Log("MilelixDesk server process not seen in session " + session + " after 15 s.");
        }

        public bool WindowOpen()
        {
            // True when a process with a plain, switch-free command line is running in this
            // session.
            return SessionProcesses().Any(MilelixFinishStep.IsWindowCommandLine);
        }

        public void LaunchWindow(string executable)
        {
            // Looks for an explorer process in this session, disposing each Process as it is
            // checked.
            bool shell = Process.GetProcessesByName("explorer").Any(p => { using (p) return p.SessionId == session; });
            if (administrator && shell)
            {
                // Hand the user's shell the launch so the window does not run with this process's
                // administrator token.
                string shellExe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");
                ProcessStartInfo shellStart = new ProcessStartInfo(shellExe, MilelixDeskUpdater.QuoteWindowsArgument(executable)) { UseShellExecute = false };
                using (Process.Start(shellStart)) { }
            }
            else
            {
                // Non-administrator runs, and administrator runs with no shell in this session,
                // start the executable directly from its own folder.
                ProcessStartInfo start = new ProcessStartInfo(executable) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(executable) };
                using (Process.Start(start)) { }
            }
            result.Log("MilelixDesk window launched" + (administrator && shell ? " through the shell" : "") + ": " + executable);
        }

        /// <summary>
        /// Run and WaitForWindow do every pause through this method, so another
        /// IMilelixFinishOperations can change how the waiting happens.
        /// </summary>
        public void Wait(int milliseconds) { Thread.Sleep(milliseconds); }
    }
}
