/*
 * Tests full removal and clean reinstall. It covers the order of the removal flow's steps, the
 * backup and removal of data roots, recognition of the product's own service, and the uninstall
 * commands and registry cleanup derived from installation records. Steps is a fake flow that
 * records each call and throws at a chosen one. The clean-install test builds a program root and a
 * user root in a temporary folder. It then checks Prepare's zip, the config and backup checks, and
 * that Apply removes both roots.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace PrilaVia.Tests
{
    public class RemovalTests
    {
        sealed class Steps : IMilelixFullRemoval
        {
            internal readonly List<string> Calls = new List<string>();
            internal string FailAt;
            /// <summary>
            /// The step is recorded before it throws, which shows the failing step was reached.
            /// </summary>
            void Step(string name) { Calls.Add(name); if (name == FailAt) throw new IOException(name); }
            public void PrepareAndBackup() { Step("backup"); }
            public void RemoveInstallations() { Step("uninstall"); }
            public void RemoveRemainders() { Step("remainders"); }
            public void VerifyAbsent() { Step("verify"); }
        }

        [Fact]
        public void FlowBacksUpFirstAndAnExceptionStopsTheLaterSteps()
        {
            Steps all = new Steps();
            MilelixFullRemovalFlow.Run(all);
            // Backup runs first, so data is saved before anything is removed.
            Assert.Equal(new[] { "backup", "uninstall", "remainders", "verify" }, all.Calls.ToArray());

            Steps failing = new Steps { FailAt = "uninstall" };
            Assert.Throws<IOException>(() => MilelixFullRemovalFlow.Run(failing));
            // The uninstall exception propagates, and the remainder and verify steps never run.
            Assert.Equal(new[] { "backup", "uninstall" }, failing.Calls.ToArray());
        }

        [Fact]
        public void BackupIsCheckedAgainstTheFilesAndTheRootsAreRemoved()
        {
            using (TempFolder t = new TempFolder())
            {
                string program = Path.Combine(t.Path, "MilelixDesk");
                string user = Path.Combine(t.Path, "user");
                // t.File creates the file under the temp folder and returns its path, which the
                // test later overwrites.
                string config = t.File("user/config/MilelixDesk2.toml", "[options]\n");
                t.File("user/log/a.log", "log");
                t.File("MilelixDesk/dorsandesk.exe", "binary");
                // An empty folder checks that directory entries are kept in the backup.
                Directory.CreateDirectory(Path.Combine(user, "empty"));
                List<MilelixDataRoot> roots = new List<MilelixDataRoot>
                {
                    new MilelixDataRoot { Key = "program", Kind = MilelixDataKind.MilelixDesk, Path = program },
                    new MilelixDataRoot { Key = "user", Kind = MilelixDataKind.User, Path = user }
                };
                List<string> log = new List<string>();
                MilelixCleanInstall clean = new MilelixCleanInstall(roots, Path.Combine(t.Path, "backup"), log.Add);
                clean.Prepare();
                Assert.True(clean.Receipt.Verified);
                // Only the user root appears under Data, so the program root's executable is not
                // archived. Sorting by ordinal makes the comparison independent of entry order.
                using (ZipArchive zip = ZipFile.OpenRead(clean.Receipt.Path))
                    Assert.Equal(new[] { "Data/user/config/", "Data/user/config/MilelixDesk2.toml", "Data/user/empty/", "Data/user/log/", "Data/user/log/a.log" },
                        zip.Entries.Select(e => e.FullName).OrderBy(n => n, StringComparer.Ordinal).ToArray());
                // The check passes while the config still matches what was backed up.
                clean.Config.RequireUnchangedConfig();

                File.WriteAllText(config, "[options]\nwhitelist = 'x'\n");
                // Editing the config after Prepare makes the check throw.
                Assert.Throws<IOException>(() => clean.Config.RequireUnchangedConfig());
                using (ZipArchive zip = ZipFile.Open(clean.Receipt.Path, ZipArchiveMode.Update))
                    using (StreamWriter w = new StreamWriter(zip.GetEntry("Data/user/log/a.log").Open())) w.Write("changed");
                // Changing an archived log entry makes Verify throw, so the zip is checked against
                // the files on disk.
                Assert.Throws<IOException>(() => clean.Config.Verify());

                // Both roots still exist, so RequireAbsent throws until Apply has deleted them.
                Assert.Throws<IOException>(() => clean.Tree.RequireAbsent());
                clean.Apply();
                clean.Tree.RequireAbsent();
            }
        }

        [Fact]
        public void OwnServiceIsTheProductsExecutableInsideAProgramRoot()
        {
            using (TempFolder t = new TempFolder())
            {
                string program = Path.Combine(t.Path, "MilelixDesk");
                List<MilelixDataRoot> roots = new List<MilelixDataRoot>
                {
                    new MilelixDataRoot { Key = "program", Kind = MilelixDataKind.MilelixDesk, Path = program },
                    new MilelixDataRoot { Key = "user", Kind = MilelixDataKind.User, Path = Path.Combine(t.Path, "user") }
                };
                // Only dorsandesk.exe inside the program-kind root is treated as the product's own
                // service.
                Assert.True(NativeMilelixFullRemoval.OwnService("\"" + Path.Combine(program, "dorsandesk.exe") + "\" --service", roots));
                Assert.False(NativeMilelixFullRemoval.OwnService("\"" + Path.Combine(program, "other.exe") + "\"", roots));
                // The same file name inside the user root does not count.
                Assert.False(NativeMilelixFullRemoval.OwnService("\"" + Path.Combine(t.Path, "user", "dorsandesk.exe") + "\"", roots));
                // MilelixDesk2 begins with the program root's path text but is a different folder,
                // so it does not count.
                Assert.False(NativeMilelixFullRemoval.OwnService("\"" + Path.Combine(t.Path, "MilelixDesk2", "dorsandesk.exe") + "\"", roots));
                Assert.False(NativeMilelixFullRemoval.OwnService("", roots));
                // A trailing separator on the path still counts as inside the root.
                Assert.True(MilelixDataFiles.Inside(program + "/", program));
            }
        }

        [Fact]
        public void UninstallCommandsForMsiAndForARegisteredString()
        {
            // Three records are given: a Windows Installer entry, one with uninstall strings, and
            // one with neither, which yields no command.
            List<MilelixDeskUpdater.UninstallCommand> commands = MilelixDeskUpdater.BuildUninstallCommands(new[]
            {
                new MilelixInstallationInfo { KeyName = "{12345678-1234-1234-1234-123456789ABC}", WindowsInstaller = true, DisplayName = "MilelixDesk", RegistryPath = "k1" },
                new MilelixInstallationInfo { KeyName = "MilelixDesk", DisplayName = "MilelixDesk", UninstallString = "\"C:\\Program Files\\MilelixDesk\\dorsandesk.exe\" --uninstall",
                    QuietUninstallString = "\"C:\\Program Files\\MilelixDesk\\dorsandesk.exe\" --uninstall --silent", RegistryPath = "k2" },
                new MilelixInstallationInfo { KeyName = "broken", DisplayName = "MilelixDesk", RegistryPath = "k3" }
            });
            Assert.Equal(2, commands.Count);
            Assert.Equal("msiexec.exe", Path.GetFileName(commands[0].FileName));
            // The product code goes to msiexec /x with the quiet and no-restart switches.
            Assert.Equal("/x {12345678-1234-1234-1234-123456789ABC} /qn /norestart", commands[0].Arguments);
            Assert.Equal(@"C:\Program Files\MilelixDesk\dorsandesk.exe", commands[1].FileName);
            // The quiet string wins over the plain one and is split into the quoted executable and
            // its arguments.
            Assert.Equal("--uninstall --silent", commands[1].Arguments);
        }

        [Fact]
        public void ScanTakesOnlyRegistrationsWhoseProgramIsGone()
        {
            using (TempFolder t = new TempFolder())
            {
                // Its install folder exists, so the record is kept.
                MilelixInstallationInfo present = new MilelixInstallationInfo { DisplayName = "MilelixDesk 1.2", InstallLocation = t.Path, RegistryPath = "a" };
                // Both the install folder and the uninstaller are missing.
                MilelixInstallationInfo gone = new MilelixInstallationInfo { DisplayName = "MilelixDesk", InstallLocation = Path.Combine(t.Path, "gone"), UninstallString = Path.Combine(t.Path, "gone", "u.exe"), RegistryPath = "b" };
                // An MsiExec string with a missing folder still makes the record a candidate.
                MilelixInstallationInfo msi = new MilelixInstallationInfo { DisplayName = "MilelixDesk", UninstallString = "MsiExec.exe /X{1}", InstallLocation = Path.Combine(t.Path, "gone"), RegistryPath = "c" };
                // No recorded folder: its uninstall command runs and Windows Installer decides.
                MilelixInstallationInfo msiWithoutFolder = new MilelixInstallationInfo { DisplayName = "MilelixDesk", WindowsInstaller = true, UninstallString = "MsiExec.exe /X{1}", RegistryPath = "e" };
                // The uninstaller file exists, so the record is kept.
                MilelixInstallationInfo uninstaller = new MilelixInstallationInfo { DisplayName = "MilelixDesk", UninstallString = "\"" + t.File("u.exe", "x") + "\" /S", RegistryPath = "d" };
                RegistryCleanupScan scan = MilelixRegistryCleanup.Scan(new[] { present, gone, msi, msiWithoutFolder, uninstaller }, true);
                // Candidates come out in input order.
                Assert.Equal(new[] { gone, msi }, scan.Candidates.ToArray());
                Assert.Equal(2, scan.Notes.Count);
            }
        }
    }
}
