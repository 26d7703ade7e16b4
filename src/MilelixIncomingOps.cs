/*
 * Runs MilelixDesk `--option` commands and reads their answers, either directly or as SYSTEM
 * through a one-off scheduled task, and supplies the file, key, executable and backup operations
 * an incoming-limit reset uses. NativeIncomingOps sends every log line to one shared
 * MaintenanceResult. A run that cannot start becomes null, which MilelixOptionRun treats as
 * refused. The executable is looked up once per instance and reused by the PE-header check and the
 * option runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace PrilaVia
{
    /// <summary>What a `--option` run of MilelixDesk told: whether it wants SYSTEM, whether it was refused.</summary>
    internal static class MilelixOptionRun
    {
        /// <summary>The app answered that the option can only be set by the SYSTEM account.</summary>
        internal static bool NeedsSystem(CommandResult run)
        {
            // Output of a timed-out run is ignored even if it mentions SYSTEM; otherwise "system"
            // in any case anywhere in the output counts.
            return run != null && !run.TimedOut && (run.Output ?? "").IndexOf("SYSTEM", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>No run, a run that timed out, or one that ended with an error code.</summary>
        internal static bool Refused(CommandResult run)
        {
            return run == null || run.TimedOut || run.ExitCode != 0;
        }
    }

    /// <summary>The incoming-limit operations on this machine, logging into one MaintenanceResult.</summary>
    internal sealed class NativeIncomingOps : IIncomingOps
    {
        private readonly MaintenanceResult result;
        /// <summary>
        /// A null result is cached as well, since executableRead stays true; the lookup runs at
        /// most once per instance.
        /// </summary>
        private string executable;
        private bool executableRead;

        internal NativeIncomingOps(MaintenanceResult result) { this.result = result; }

        public List<AppConfigLocation> Locations() { return MilelixAppConfig.SystemLocations(); }
        public byte[] Read(string path) { return File.ReadAllBytes(path); }
        public void Log(string text) { result.Log(text); }
        public byte[] Key() { return MilelixAppConfig.MachineKey(); }
        public bool Administrator { get { return MaintenanceSecurity.IsAdministrator; } }

        public string Executable()
        {
            if (!executableRead) { executable = new NativeMilelixServiceSetup(result.Log).FindExecutable(false); executableRead = true; }
            return executable;
        }

        /// <summary>From the machine field of the executable's PE header; null when unknown.</summary>
        public bool? ExecutableIs64()
        {
            string exe = Executable();
            if (exe == null) return null;
            using (BinaryReader r = new BinaryReader(File.OpenRead(exe)))
            {
                // Follows the PE layout: the file must start with the MZ mark, offset 0x3C holds
                // the PE header offset, and that header starts with a 4-byte signature and then
                // the 2-byte machine field. This is why pe + 6 must fit in the file.
                if (r.BaseStream.Length < 0x40 || r.ReadUInt16() != 0x5A4D) return null;
                r.BaseStream.Position = 0x3C;
                int pe = r.ReadInt32();
                if (pe <= 0 || pe + 6 > r.BaseStream.Length) return null;
                r.BaseStream.Position = pe;
                if (r.ReadUInt32() != 0x00004550) return null;
                ushort machine = r.ReadUInt16();
                // 0x8664 (x64) and 0xAA64 (ARM64) are 64-bit, 0x014C is 32-bit x86; any other
                // machine is unknown.
                if (machine == 0x8664 || machine == 0xAA64) return true;
                if (machine == 0x014C) return false;
                return null;
            }
        }

        public CommandResult RunOption(string exe, string arguments) { return Run(() => NativeServerReach.RunPartial(exe, arguments, 30000)); }
        public CommandResult RunOptionAsSystem(string exe, string arguments) { return Run(() => RunAsSystem(exe, arguments, result.Log)); }

        /// <summary>A run that could not start gives no run (null), with the reason in the log.</summary>
        CommandResult Run(Func<CommandResult> run)
        {
            try { return run(); }
            catch (Exception ex) { result.Log("Option run did not start: " + ex.Message); return null; }
        }

        /// <summary>
        /// Runs the command as SYSTEM through a one-off scheduled task whose batch file writes the
        /// output and the exit code where this process reads them; the task is deleted afterwards.
        /// </summary>
        internal static CommandResult RunAsSystem(string exe, string arguments, Action<string> log)
        {
            string name = "PrilaVia-" + Guid.NewGuid().ToString("N");
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PrilaVia");
            string batch = Path.Combine(folder, name + ".cmd"), output = Path.Combine(folder, name + ".txt");
            string schtasks = NativeServerReach.System32("schtasks.exe");
            Directory.CreateDirectory(folder);
            // The program's output and errors go to the text file, then a final "exit=N" line is
            // appended. That trailer only appears once the program has ended, so the polling below
            // uses it as the completion mark.
            File.WriteAllText(batch, "@echo off\r\n\"" + exe + "\" " + arguments + " > \"" + output + "\" 2>&1\r\n>> \"" + output + "\" echo exit=%errorlevel%\r\n", Encoding.Default);
            try
            {
                // /F replaces a task of the same name; the ONCE schedule is only a placeholder,
                // because /Run below starts the task at once.
                CommandResult create = NativeServerReach.RunPartial(schtasks, "/Create /TN " + name + " /TR " + MilelixDeskUpdater.QuoteWindowsArgument("\"" + batch + "\"") + " /SC ONCE /ST 00:00 /RU SYSTEM /RL HIGHEST /F", 20000);
                // When creation fails, its own result stands in for the run, so the creation exit
                // code is reported.
                CommandResult run = create.ExitCode == 0 ? NativeServerReach.RunPartial(schtasks, "/Run /TN " + name, 20000) : create;
                log("SYSTEM task " + name + ": create=" + create.ExitCode + " run=" + run.ExitCode + " " + run.Output.Trim());
                if (run.ExitCode != 0) return new CommandResult { ExitCode = run.ExitCode, Output = run.Output };
                // Polls every 500 ms, 120 times, for about 60 s in all.
                for (int waited = 0; waited < 60000; waited += 500)
                {
                    string text = File.Exists(output) ? ReadShared(output) : "";
                    int at = text.LastIndexOf("exit=", StringComparison.Ordinal);
                    int code;
                    // LastIndexOf picks the batch trailer even if the program printed "exit="
                    // itself. For example, "done\r\nexit=0\r\n" gives at = 6, exit code 0 and
                    // output "done\r\n".
                    if (at >= 0 && int.TryParse(text.Substring(at + 5).Trim(), out code))
                        return new CommandResult { ExitCode = code, Output = text.Substring(0, at) };
                    Thread.Sleep(500);
                }
                return new CommandResult { ExitCode = -1, TimedOut = true, Output = File.Exists(output) ? ReadShared(output) : "" };
            }
            finally
            {
                // Runs on every path, including the timeout, so neither the task nor its files are
                // left behind.
                NativeServerReach.RunPartial(schtasks, "/Delete /TN " + name + " /F", 20000);
                try { File.Delete(batch); File.Delete(output); } catch (Exception) { }
            }
        }

        static string ReadShared(string path)
        {
            // The sharing flags let the file be read while the batch still has it open for
            // writing.
            using (FileStream s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (StreamReader r = new StreamReader(s, Encoding.Default)) return r.ReadToEnd();
        }

        /// <summary>Copies the files into a new folder beside this operation's log and returns its path.</summary>
        public string Backup(List<AppConfigLocation> locations)
        {
            // The backup folder is created only when the result has none yet, so it lands beside
            // an existing log.
            if (result.Folder == null) result.CreateFolder("IncomingReset");
            string folder = Path.Combine(result.Folder, "backup");
            Directory.CreateDirectory(folder);
            int n = 0;
            foreach (AppConfigLocation l in locations)
            {
                // The running number keeps two locations that share a file name apart, as in "1-x"
                // and "2-x". With overwrite false, an existing copy throws rather than being
                // replaced.
                string copy = Path.Combine(folder, (++n).ToString(System.Globalization.CultureInfo.InvariantCulture) + "-" + Path.GetFileName(l.Path));
                File.Copy(l.Path, copy, false);
                result.Log("Backup " + l.Path + " (" + l.Label + ") -> " + copy);
            }
            return folder;
        }

        public void Write(string path, byte[] bytes) { File.WriteAllBytes(path, bytes); }
        public void Wait(int milliseconds) { Thread.Sleep(milliseconds); }
    }
}
