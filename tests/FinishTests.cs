/*
 * Tests the finishing step that starts the service and opens the app window. A fake operations
 * object records each call and can refuse the elevated start or the first launches. Its WindowOpen
 * turns true once launches reach WindowAfter and exceed LaunchFailures, so each test chooses when
 * the window appears. Its Wait returns at once, so retries run without delay. Later tests cover
 * the elevated helper's result file and the command-line helpers that spot the window process,
 * read a service's executable and quote arguments.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace PrilaVia.Tests
{
    public class FinishTests
    {
        sealed class Ops : IMilelixFinishOperations
        {
            internal string Exe = @"C:\Program Files\MilelixDesk\dorsandesk.exe";
            internal bool Running, ElevatedOk;
            internal string ElevatedError;
            internal int LaunchFailures;
            internal readonly List<string> Calls = new List<string>();
            /// <summary>
            /// The launch count after which WindowOpen reports the window; 99 keeps it closed for
            /// the test.
            /// </summary>
            internal int WindowAfter = 1;
            int launches;

            public string FindExecutable() { return Exe; }
            public bool ServiceRunning(string executable) { Calls.Add("running?"); return Running; }
            public void EnsureService(string executable) { Calls.Add("ensure"); Running = true; }
            /// <summary>
            /// Mirrors an elevated start: the error text is always handed back, but the service
            /// only starts when ElevatedOk is set.
            /// </summary>
            public bool EnsureServiceElevated(out string error) { Calls.Add("elevated"); error = ElevatedError; if (ElevatedOk) Running = true; return ElevatedOk; }
            public void WaitForServer() { Calls.Add("server"); }
            public bool WindowOpen() { return launches >= WindowAfter && launches > LaunchFailures; }
            /// <summary>
            /// The first LaunchFailures launches throw, so the window only counts as open after a
            /// retry.
            /// </summary>
            public void LaunchWindow(string executable) { launches++; Calls.Add("launch"); if (launches <= LaunchFailures) throw new InvalidOperationException("rejected"); }
            public void Wait(int milliseconds) { }
        }

        [Fact]
        public void AdministratorRepairsTheServiceThenOpensTheWindow()
        {
            Ops ops = new Ops();
            MilelixFinishOutcome o = MilelixFinishStep.Run(ops, true);
            // An administrator ensures the service directly, so neither the running check nor the
            // elevated start appears in the calls.
            Assert.Equal(new[] { "ensure", "server", "launch" }, ops.Calls.ToArray());
            Assert.True(o.ServiceRunning && o.AppOpen && !o.NeedsAttention);
            Assert.Equal("سرویس dalmeza\u200Cدسک اجرا شد و برنامه باز است.", o.Summary);
        }

        [Fact]
        public void ElevatedHelperStartIsRequestedOnlyWhenTheServiceIsNotRunning()
        {
            Ops running = new Ops { Running = true };
            Assert.True(MilelixFinishStep.Run(running, false).ServiceRunning);
            // The service is already running, so no elevated start is requested.
            Assert.DoesNotContain("elevated", running.Calls);

            Ops refused = new Ops { ElevatedError = "لغو شد" };
            MilelixFinishOutcome o = MilelixFinishStep.Run(refused, false);
            Assert.Equal("لغو شد", o.ServiceError);
            // After a refused elevated start, the server wait is skipped and the refusal text
            // becomes ServiceError.
            Assert.DoesNotContain("server", refused.Calls);
            Assert.True(o.NeedsAttention);

            MilelixFinishOutcome helped = MilelixFinishStep.Run(new Ops { ElevatedOk = true }, false);
            Assert.True(helped.ServiceRunning);
            Assert.Null(helped.ServiceError);
        }

        [Fact]
        public void RejectedLaunchIsTriedAgainAndMissingInstallNeedsNoAttention()
        {
            Ops ops = new Ops { Running = true, LaunchFailures = 1 };
            MilelixFinishOutcome o = MilelixFinishStep.Run(ops, false);
            Assert.True(o.AppOpen);
            // The window opened on the second launch, but AppError keeps the error from the first
            // launch.
            Assert.Equal("rejected", o.AppError);

            MilelixFinishOutcome never = MilelixFinishStep.Run(new Ops { Running = true, WindowAfter = 99 }, false);
            Assert.False(never.AppOpen);
            // The window never opens, so the outcome needs attention.
            Assert.True(never.NeedsAttention);

            MilelixFinishOutcome missing = MilelixFinishStep.Run(new Ops { Exe = null }, true);
            Assert.False(missing.Installed);
            // A missing executable is reported as not installed, and that alone does not ask for
            // attention.
            Assert.False(missing.NeedsAttention);
        }

        [Fact]
        public void ElevatedStartWritesFailAndTheReasonHere()
        {
            using (TempFolder t = new TempFolder())
            {
                string result = Path.Combine(t.Path, "r.txt");
                // The helper gets the elevated switch and a result path, and in this test it
                // returns exit code 1.
                Assert.Equal(1, MilelixFinishStep.RunElevatedHelper(new[] { MilelixFinishStep.ElevatedArgument, MilelixFinishStep.ResultArgument + result }));
                string[] lines = File.ReadAllLines(result);
                Assert.Equal("FAIL", lines[0].TrimStart('\uFEFF'));
                Assert.StartsWith("Log: ", lines[2]);
            }
        }

        [Fact]
        public void WindowCommandLineHasNoSwitch()
        {
            Assert.True(MilelixFinishStep.IsWindowCommandLine("\"C:\\x\\app.exe\""));
            // A "--" inside the path is not a switch. Only one after the executable counts, even
            // with no space after the closing quote.
            Assert.True(MilelixFinishStep.IsWindowCommandLine("C:\\a--b\\app.exe"));
            Assert.False(MilelixFinishStep.IsWindowCommandLine("\"C:\\x\\app.exe\" --server"));
            Assert.False(MilelixFinishStep.IsWindowCommandLine("\"C:\\x\\app.exe\"--cm"));
            Assert.False(MilelixFinishStep.IsWindowCommandLine("  "));
        }

        [Fact]
        public void ServiceExecutableReadsQuotedAndUnquotedCommandLines()
        {
            Assert.Equal(@"C:\Program Files\MilelixDesk\dorsandesk.exe", MilelixDataServicePause.ServiceExecutable("\"C:\\Program Files\\MilelixDesk\\dorsandesk.exe\" --service"));
            Assert.Equal(@"C:\Program Files\MilelixDesk\dorsandesk.exe", MilelixDataServicePause.ServiceExecutable(@"C:\Program Files\MilelixDesk\dorsandesk.exe --service"));
            // An unquoted path with spaces ends at .exe, but a .exe inside a folder name does not
            // end it. Without any .exe, the first space ends the path.
            Assert.Equal(@"C:\a.exe.d\b.exe", MilelixDataServicePause.ServiceExecutable(@"C:\a.exe.d\b.exe -x"));
            Assert.Equal(@"C:\bin\svc", MilelixDataServicePause.ServiceExecutable(@"C:\bin\svc -k"));
            Assert.Equal("", MilelixDataServicePause.ServiceExecutable(null));
        }

        [Fact]
        public void QuoteWindowsArgumentFollowsTheCommandLineRules()
        {
            Assert.Equal("\"\"", MilelixDeskUpdater.QuoteWindowsArgument(""));
            Assert.Equal(@"C:\x\y", MilelixDeskUpdater.QuoteWindowsArgument(@"C:\x\y"));
            // Backslashes right before the closing quote are doubled so they do not escape it,
            // which turns C:\a b\ into "C:\a b\\".
            Assert.Equal("\"C:\\a b\\\\\"", MilelixDeskUpdater.QuoteWindowsArgument("C:\\a b\\"));
            // The embedded quote becomes \", and the backslash just before the final quote becomes
            // \\ followed by \".
            Assert.Equal("\"say \\\"hi\\\\\\\"\"", MilelixDeskUpdater.QuoteWindowsArgument("say \"hi\\\""));
        }
    }
}
