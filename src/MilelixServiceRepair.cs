/*
 * Finds the MilelixDesk executable and brings its Windows service to an installed, automatic,
 * running state, reading and changing the service through WMI's Win32_Service.
 * MilelixServiceRepairFlow drives NativeMilelixServiceRepair in a fixed order: read the record,
 * install the service through the executable when it is missing and installing is allowed, set the
 * start mode, then start the service and poll until it is Running. The changed callback fires
 * after each step that alters the system. The executable lookup tries the service's command line,
 * then the uninstall registrations, then the default Program Files folder. MilelixInAppService
 * clears the app's stop-service options and checks them by decoding each system config copy with
 * the machine key.
 */
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;

namespace PrilaVia
{
    /// <summary>Finds the installed MilelixDesk executable.</summary>
    internal sealed class NativeMilelixServiceSetup
    {
        private readonly Action<string> log;

        internal NativeMilelixServiceSetup(Action<string> log) { this.log = log; }

        /// <summary>
        /// From the service's command line, then (unless serviceOnly) the uninstall registrations, then
        /// the default program folder; null when none holds an existing file.
        /// </summary>
        internal string FindExecutable(bool serviceOnly)
        {
            // A failed service query is logged, and the search goes on to the other sources
            // instead of stopping.
            try
            {
                string service = NativeMilelixServiceRepair.Query().Executable;
                if (!string.IsNullOrEmpty(service) && File.Exists(service)) return Found("service", service);
            }
            catch (Exception ex) { log("Service lookup failed: " + ex.GetBaseException().Message); }
            // With serviceOnly set, the registrations and the default folder are not consulted, so
            // the result depends on the service alone.
            if (serviceOnly) return null;
            foreach (MilelixInstallationInfo i in DiagnosticEngine.FindInstalledApplicationsStrict())
            {
                // Each registration offers two candidates: the path before the first comma of
                // DisplayIcon, and the standard executable name inside InstallLocation. A
                // candidate is taken only if its file name passes IsMilelixName and the file
                // exists.
                foreach (string candidate in new[]
                {
                    MilelixDataServicePause.ServiceExecutable(i.DisplayIcon == null ? null : i.DisplayIcon.Split(',')[0]),
                    string.IsNullOrEmpty(i.InstallLocation) ? null : Path.Combine(i.InstallLocation, MilelixProcessCloser.ExecutableName)
                })
                    if (!string.IsNullOrEmpty(candidate) && MilelixProcessCloser.IsMilelixName(Path.GetFileNameWithoutExtension(candidate)) && File.Exists(candidate))
                        return Found("registration " + i.RegistryPath, candidate);
            }
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "MilelixDesk", MilelixProcessCloser.ExecutableName);
            if (File.Exists(folder)) return Found("default folder", folder);
            log("MilelixDesk executable not found (service, registrations, default folder).");
            return null;
        }

        private string Found(string from, string path)
        {
            log("MilelixDesk executable from " + from + ": " + path);
            return path;
        }
    }

    /// <summary>MilelixDesk's Windows service, read and changed through WMI.</summary>
    internal sealed class NativeMilelixServiceRepair
    {
        internal const string ServiceName = "MilelixDesk";
        private readonly MaintenanceResult result;

        internal NativeMilelixServiceRepair(MaintenanceResult result) { this.result = result; }

        internal MilelixServiceRecord Read()
        {
            MilelixServiceRecord r = Query();
            result.Log("Service " + ServiceName + ": exists=" + r.Exists + " state=" + r.State + " start=" + r.StartMode + " exe=" + r.Executable);
            return r;
        }

        internal static MilelixServiceRecord Query()
        {
            // State and StartMode start empty, so a missing service gives Exists=false with empty
            // strings rather than nulls, and Executable stays null.
            MilelixServiceRecord r = new MilelixServiceRecord { Name = ServiceName, State = "", StartMode = "" };
            using (ManagementObject s = Service())
            {
                if (s == null) return r;
                r.Exists = true;
                r.State = Convert.ToString(s["State"]);
                r.StartMode = Convert.ToString(s["StartMode"]);
                r.Executable = MilelixDataServicePause.ServiceExecutable(Convert.ToString(s["PathName"]));
            }
            return r;
        }

        static ManagementObject Service()
        {
            // Single quotes are doubled to keep the WQL string literal intact, and the query gives
            // up after 10 seconds.
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Name, State, StartMode, PathName FROM Win32_Service WHERE Name = '" + ServiceName.Replace("'", "''") + "'"))
            {
                searcher.Options.Timeout = TimeSpan.FromSeconds(10);
                // Only the first match is returned, or null when there is none; callers dispose it
                // through their own using block.
                foreach (ManagementObject s in searcher.Get()) return s;
            }
            return null;
        }

        internal string FindExecutable() { return new NativeMilelixServiceSetup(result.Log).FindExecutable(false); }

        /// <summary>The program installs its own service.</summary>
        internal void Install(string executable)
        {
            // The exit code is only logged here, so the flow reads the service again to learn
            // whether the install took effect.
            CommandResult run = NativeServerReach.RunPartial(executable, "--install-service", 60000);
            result.Log("Install service: exit=" + run.ExitCode + (run.TimedOut ? " (timed out)" : "") + "; " + run.Output.Trim());
        }

        internal void Invoke(string method, params object[] arguments)
        {
            using (ManagementObject s = Service())
            {
                if (s == null) throw new IOException("سرویس dalmeza\u200Cدسک پیدا نشد.");
                // Win32_Service methods return a numeric status, where 0 means success.
                uint code = Convert.ToUInt32(s.InvokeMethod(method, arguments));
                result.Log("Service " + method + ": " + code);
                // 10 is "already running" for StartService.
                if (code != 0 && !(method == "StartService" && code == 10))
                    throw new IOException("ویندوز فرمان " + method + " سرویس را نپذیرفت (کد " + code + ").");
            }
        }

        internal bool WaitRunning(int milliseconds)
        {
            // The state is checked before the deadline, every 500 ms. For 30000 ms that means up
            // to 61 queries over about 30 seconds, and a service already Running returns true at
            // once.
            for (int waited = 0; ; waited += 500)
            {
                if (Query().State == "Running") return true;
                if (waited >= milliseconds) return false;
                Thread.Sleep(500);
            }
        }
    }

    /// <summary>Brings MilelixDesk's service to Running: installed, automatic, started.</summary>
    internal static class MilelixServiceRepairFlow
    {
        internal static void Run(NativeMilelixServiceRepair repair, bool installMissing, Action changed)
        {
            // This runs before anything is read, so a non-administrator gets no partial changes.
            MaintenanceSecurity.RequireAdministrator();
            MilelixServiceRecord service = repair.Read();
            if (!service.Exists)
            {
                if (!installMissing) throw new IOException("سرویس dalmeza\u200Cدسک نصب نیست.");
                string executable = repair.FindExecutable();
                if (executable == null) throw new FileNotFoundException("dalmeza\u200Cدسک نصب نیست؛ سرویس آن نصب نشد.");
                repair.Install(executable);
                changed();
                // The reread also refreshes StartMode and State, so the checks below see the newly
                // installed service.
                service = repair.Read();
                if (!service.Exists) throw new IOException("نصب سرویس dalmeza\u200Cدسک انجام نشد.");
            }
            // Win32_Service reports the automatic mode as "Auto", while ChangeStartMode takes the
            // word "Automatic".
            if (service.StartMode != "Auto")
            {
                repair.Invoke("ChangeStartMode", "Automatic");
                changed();
            }
            if (service.State != "Running")
            {
                repair.Invoke("StartService");
                changed();
                // StartService accepts code 10 in Invoke, so an already running service passes
                // straight into this wait.
                if (!repair.WaitRunning(30000)) throw new IOException("سرویس dalmeza\u200Cدسک پس از ۳۰ ثانیه هنوز اجرا نشده است.");
            }
        }
    }

    /// <summary>MilelixDesk's own stop-service options, cleared through `--option`.</summary>
    internal static class MilelixInAppService
    {
        internal static readonly string[] StopKeys = { "stop-service", "stop-service-local" };

        /// <summary>
        /// Clears the options and reads the config back; true when no readable copy still holds one,
        /// false (with the reason logged) when the executable can't run or the key can't be read.
        /// </summary>
        internal static bool Enable(string executable, Action<string> log)
        {
            byte[] machine;
            try
            {
                foreach (string key in StopKeys)
                {
                    // An empty quoted value is passed to clear each key.
                    CommandResult run = NativeServerReach.RunPartial(executable, "--option " + key + " \"\"", 30000);
                    // When NeedsSystem judges the first run insufficient, the same command is
                    // repeated as SYSTEM, and that run's result is the one logged.
                    if (MilelixOptionRun.NeedsSystem(run)) run = NativeIncomingOps.RunAsSystem(executable, "--option " + key + " \"\"", log);
                    log("In-app service option " + key + ": exit=" + run.ExitCode + "; " + run.Output.Trim());
                }
                // The machine key is read only after both keys are handled. An exception in any of
                // these steps returns false before any read-back.
                machine = MilelixAppConfig.MachineKey();
            }
            catch (Exception ex) { log("In-app service options not cleared: " + ex.Message); return false; }
            bool cleared = true;
            // A copy that fails to read or decode is only logged and leaves cleared unchanged.
            // Only a readable copy with a non-empty stop option makes the result false.
            foreach (AppConfigLocation location in MilelixAppConfig.SystemLocations())
            {
                try
                {
                    bool encrypted;
                    string text = MilelixAppConfig.Decode(File.ReadAllBytes(location.Path), machine, out encrypted);
                    if (StopKeys.Any(k => !string.IsNullOrEmpty(MilelixAppConfig.GetOption(text, k)))) cleared = false;
                }
                catch (Exception ex) { log("In-app service read-back " + location.Path + ": " + ex.GetBaseException().Message); }
            }
            return cleared;
        }
    }
}
