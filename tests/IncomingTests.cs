/*
 * Tests the detection and reset of settings that limit incoming connections, using a temporary
 * folder in place of the machine. FolderOps answers the operations interface from real files. Its
 * option runs decode each config with the test key, change one option and re-encode the file the
 * way it was stored. It can also refuse non-SYSTEM runs, lack administrator rights or fail the
 * backup. Machine writes an encrypted options file and a main config with a password into a
 * service folder. The Analyze tests parse option text plus an optional password line and check
 * which limit rows each combination of settings and interface produces.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace PrilaVia.Tests
{
    public class IncomingTests
    {
        /// <summary>
        /// The key is derived once and used both to encrypt the fixture files and to read them
        /// back.
        /// </summary>
        static readonly byte[] Key = MilelixAppConfig.KeyFrom("5a1b3c4d-0000-4000-8000-00000000abcd");

        /// <summary>The machine stood in by files of a temporary folder; --option runs edit the file the way the app would.</summary>
        sealed class FolderOps : IIncomingOps
        {
            internal readonly List<AppConfigLocation> Files = new List<AppConfigLocation>();
            internal readonly List<string> Runs = new List<string>();
            internal readonly List<string> Lines = new List<string>();
            internal string Exe;
            internal bool Admin = true;
            internal bool BackupFails;
            internal bool OnlySystemWrites;
            internal string BackupFolder;

            /// <summary>
            /// Files deleted from disk drop out, so only configs that still exist count as
            /// locations.
            /// </summary>
            public List<AppConfigLocation> Locations() { return Files.Where(f => File.Exists(f.Path)).ToList(); }
            public byte[] Read(string path) { return File.ReadAllBytes(path); }
            public void Log(string text) { Lines.Add(text); }
            public byte[] Key() { return IncomingTests.Key; }
            public bool? ExecutableIs64() { return true; }
            public bool Administrator { get { return Admin; } }
            public string Executable() { return Exe; }
            public CommandResult RunOption(string exe, string arguments) { return Option(arguments, false); }
            public CommandResult RunOptionAsSystem(string exe, string arguments) { return Option(arguments, true); }
            CommandResult Option(string arguments, bool system)
            {
                Runs.Add((system ? "SYSTEM " : "") + arguments);
                // With OnlySystemWrites set, plain runs fail with exit code 1 and output naming
                // SYSTEM, and the reset takes that as its cue to retry as SYSTEM.
                if (OnlySystemWrites && !system) return new CommandResult { ExitCode = 1, Output = "must run as SYSTEM" };
                // Arguments arrive as --option name value, so parts[1] is the name and parts[2]
                // the value. A pair of quotes stands for an empty value.
                string[] parts = arguments.Split(' ');
                foreach (AppConfigLocation l in Locations())
                {
                    bool enc, changed;
                    string text = MilelixAppConfig.Decode(File.ReadAllBytes(l.Path), Key(), out enc);
                    // Writing back with the original encryption flag keeps an encrypted file
                    // encrypted.
                    File.WriteAllBytes(l.Path, MilelixAppConfig.Encode(MilelixAppConfig.SetOption(text, parts[1], parts[2] == "\"\"" ? "" : parts[2], out changed), enc, Key()));
                }
                return new CommandResult();
            }
            public string Backup(List<AppConfigLocation> locations)
            {
                // Throwing before anything is copied lets a test show that a failed backup stops
                // the reset.
                if (BackupFails) throw new IOException("disk full");
                Directory.CreateDirectory(BackupFolder);
                // Copies go into one folder by file name and overwrite earlier copies.
                foreach (AppConfigLocation l in locations) File.Copy(l.Path, Path.Combine(BackupFolder, Path.GetFileName(l.Path)), true);
                return BackupFolder;
            }
            public void Write(string path, byte[] bytes) { File.WriteAllBytes(path, bytes); }
            public void Wait(int milliseconds) { }
        }

        static FolderOps Machine(TempFolder t, string options)
        {
            FolderOps ops = new FolderOps { BackupFolder = Path.Combine(t.Path, "backup") };
            string path = Path.Combine(t.Path, "service", MilelixAppConfig.FileName);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The options file is stored encrypted, so detection must decode it with the key.
            File.WriteAllBytes(path, MilelixAppConfig.Encode(options, true, Key));
            // The main config carries a password, so no password-related limit comes from it.
            File.WriteAllText(Path.Combine(t.Path, "service", MilelixIncomingLimits.MainConfigName), "password = 'p'\n");
            ops.Files.Add(new AppConfigLocation { Path = path, Label = "سرویس", Service = true });
            return ops;
        }

        [Fact]
        public void DetectFindsTheLimitsAndResetBacksUpAndRewritesTheEncryptedFile()
        {
            using (TempFolder t = new TempFolder())
            {
                FolderOps ops = Machine(t, "[options]\nwhitelist = '10.0.0.1'\napprove-mode = 'click'\n");
                MilelixIncomingLimits.Detection d = MilelixIncomingLimits.Detect(ops);
                Assert.Null(d.Error);
                // Rows come out in this order: whitelist first, then approve-click.
                Assert.Equal(new[] { "whitelist", "approve-click" }, d.Limits.Select(l => l.Id).ToArray());

                ExtraOutcome outcome = MilelixIncomingLimits.Reset(ops);
                // The reset backs up the file before rewriting it, and its message names the
                // backup folder.
                Assert.Equal(ExtraState.Fixed, outcome.State);
                Assert.Contains(ops.BackupFolder, outcome.Message);
                Assert.True(File.Exists(Path.Combine(ops.BackupFolder, MilelixAppConfig.FileName)));
                bool encrypted;
                string after = MilelixAppConfig.Decode(File.ReadAllBytes(ops.Files[0].Path), Key, out encrypted);
                Assert.True(encrypted);
                Assert.Equal("", MilelixAppConfig.GetOption(after, "whitelist"));
                // Detecting again finds nothing, so the reset cleared every limit it had reported.
                Assert.Empty(MilelixIncomingLimits.Detect(ops).Limits);
            }
        }

        [Fact]
        public void ResetSwitchesToSystemOnceTheAppAsksForIt()
        {
            using (TempFolder t = new TempFolder())
            {
                FolderOps ops = Machine(t, "[options]\nallow-only-conn-window-open = 'Y'\nenable-lan-discovery = 'N'\n");
                ops.Exe = "dorsandesk.exe";
                ops.OnlySystemWrites = true;
                Assert.Equal(ExtraState.Fixed, MilelixIncomingLimits.Reset(ops).State);
                // The first plain run is refused and retried as SYSTEM. The next option then goes
                // straight to SYSTEM without another plain attempt, and both options are reset to
                // an empty value.
                Assert.Equal(new[] { "--option allow-only-conn-window-open \"\"", "SYSTEM --option allow-only-conn-window-open \"\"", "SYSTEM --option enable-lan-discovery \"\"" }, ops.Runs.ToArray());
            }
        }

        [Fact]
        public void ResetChangesNothingWhenNothingIsLimitedNotAdministratorOrBackupFails()
        {
            using (TempFolder t = new TempFolder())
            {
                // Machine reuses the same path in the folder, so the next call overwrites this
                // file.
                FolderOps clean = Machine(t, "[options]\n");
                ExtraOutcome o = MilelixIncomingLimits.Reset(clean);
                Assert.Equal(ExtraState.Ok, o.State);

                FolderOps limited = Machine(t, "[options]\nwhitelist = 'bad entry'\n");
                byte[] before = File.ReadAllBytes(limited.Files[0].Path);
                limited.Admin = false;
                // Without administrator rights, the reset stops with Attention.
                Assert.Equal(ExtraState.Attention, MilelixIncomingLimits.Reset(limited).State);
                limited.Admin = true;
                limited.BackupFails = true;
                o = MilelixIncomingLimits.Reset(limited);
                Assert.Equal(ExtraState.Attention, o.State);
                Assert.Contains("disk full", o.Message);
                // The bytes are unchanged, so nothing was written after the backup failed.
                Assert.Equal(before, File.ReadAllBytes(limited.Files[0].Path));

                // Garbage bytes make the config unreadable, so the reset needs attention and
                // detection reports a read error.
                File.WriteAllBytes(limited.Files[0].Path, new byte[] { 0xFF, 0xFE, 0xFD });
                Assert.Equal(ExtraState.Attention, MilelixIncomingLimits.Reset(limited).State);
                Assert.StartsWith("فایل تنظیمات درسان\u200Cدسک خوانده نشد", MilelixIncomingLimits.Detect(limited).Error);
            }
        }

        static List<IncomingLimit> Analyze(string options, bool? password, IncomingUi ui)
        {
            // null leaves the main config unknown, true supplies a password line, and false gives
            // an empty main config with no password.
            IncomingConfig c = MilelixIncomingLimits.Parse(options, password == null ? null : password == true ? "password = 'x'" : "");
            return MilelixIncomingLimits.Analyze(c, ui);
        }

        static string[] Ids(List<IncomingLimit> limits) { return limits.Select(l => l.Id).ToArray(); }

        [Fact]
        public void WhitelistRowsDependOnValidEntries()
        {
            Assert.Empty(Analyze("[options]\nwhitelist = '0.0.0.0,bad'\n", true, IncomingUi.Flutter64));
            // This list gives a single Error row, while the valid list below only warns; /33
            // exceeds the 32 bits of an IPv4 prefix.
            IncomingLimit invalid = Analyze("[options]\nwhitelist = '10.1,1.2.3.4/33'\n", true, IncomingUi.Flutter64).Single();
            Assert.Equal(DiagnosticLevel.Error, invalid.Level);
            IncomingLimit valid = Analyze("[options]\nwhitelist = '10.0.0.0/8,::1'\n", true, IncomingUi.Sciter32).Single();
            Assert.Equal(DiagnosticLevel.Warning, valid.Level);
            // For the Sciter32 interface, Fix returns the NotIn32 text.
            Assert.Equal(MilelixIncomingLimits.NotIn32, valid.Fix(IncomingUi.Sciter32));
        }

        [Fact]
        public void PasswordAndClickRows()
        {
            List<IncomingLimit> none = Analyze("[options]\napprove-mode = 'password'\nverification-method = 'use-permanent-password'\n", false, IncomingUi.Flutter64);
            // With an empty main config, only the no-password row appears. It is an Error whose
            // reset sets approve-mode to empty.
            Assert.Equal(new[] { "no-password" }, Ids(none));
            Assert.Equal(DiagnosticLevel.Error, none[0].Level);
            Assert.Equal("", none[0].Reset["approve-mode"]);
            Assert.Equal(new[] { "permanent-only", "approve-password" },
                Ids(Analyze("[options]\napprove-mode = 'password'\nverification-method = 'use-permanent-password'\n", null, IncomingUi.Flutter64)));
            Assert.Equal(new[] { "approve-click" },
                Ids(Analyze("[options]\napprove-mode = 'click'\nverification-method = 'use-permanent-password'\n", false, IncomingUi.Flutter64)));
        }

        [Fact]
        public void ViewOnlyDependsOnTheUiAndThePermissionsGate()
        {
            Assert.Equal(new[] { "view-only" }, Ids(Analyze("[options]\naccess-mode = 'view'\nenable-audio = 'N'\n", true, IncomingUi.Flutter64)));
            // The same view-only settings give a view-only row on Flutter64 but a permissions row
            // on Sciter32.
            Assert.Equal(new[] { "permissions" }, Ids(Analyze("[options]\naccess-mode = 'view'\nenable-audio = 'N'\n", true, IncomingUi.Sciter32)));
            // Turning audio off alone, without view access, gives no row.
            Assert.Empty(Analyze("[options]\nenable-audio = 'N'\n", true, IncomingUi.Flutter64));
            IncomingLimit unknown = Analyze("[options]\naccess-mode = 'custom'\nenable-keyboard = 'N'\n", true, IncomingUi.Unknown).Single();
            Assert.Equal(DiagnosticLevel.Warning, unknown.Level);
            // Custom access with the keyboard off and an unknown interface gives one Warning,
            // whose reset sets access-mode to full.
            Assert.Equal("full", unknown.Reset["access-mode"]);
        }

        [Fact]
        public void OptionRunTellsSystemAndRefusal()
        {
            // Exit code 1 with output naming SYSTEM means the run must be repeated as SYSTEM; a
            // null result does not.
            Assert.True(MilelixOptionRun.NeedsSystem(new CommandResult { ExitCode = 1, Output = "Please run as SYSTEM" }));
            Assert.False(MilelixOptionRun.NeedsSystem(null));
            // A missing result or a timeout counts as refused, while a default result does not.
            Assert.True(MilelixOptionRun.Refused(null));
            Assert.True(MilelixOptionRun.Refused(new CommandResult { TimedOut = true }));
            Assert.False(MilelixOptionRun.Refused(new CommandResult()));
        }
    }
}
