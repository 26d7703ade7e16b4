/*
 * Turns uninstall registrations into runnable commands, starts a program with administrator rights
 * and waits for its exit code, quotes one argument the way Windows splits command lines, and
 * downloads an installer to a temporary file. Each method is independent and keeps no state;
 * failures surface as IOException or TimeoutException carrying a user-facing message. Download
 * reports progress through the caller's MilelixDownloadProgress and logs through a callback, and
 * it removes its temporary file on any failure.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace PrilaVia
{
    /// <summary>Uninstalling, downloading and installing MilelixDesk.</summary>
    internal static class MilelixDeskUpdater
    {
        internal sealed class UninstallCommand
        {
            internal string FileName, Arguments, Description;
        }

        /// <summary>
        /// Matches a brace-wrapped GUID in the 8-4-4-4-12 hex layout, in either letter case.
        /// </summary>
        static readonly Regex ProductCode = new Regex(@"\{[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\}", RegexOptions.CultureInvariant);

        /// <summary>
        /// msiexec /x for an MSI product, otherwise the registered quiet uninstall command (the plain
        /// one when no quiet one is registered). A registration with neither gives no command.
        /// </summary>
        internal static List<UninstallCommand> BuildUninstallCommands(IEnumerable<MilelixInstallationInfo> installations)
        {
            List<UninstallCommand> commands = new List<UninstallCommand>();
            foreach (MilelixInstallationInfo i in installations)
            {
                // For example "Name 1.2 [registry path]"; the version and its space are left out
                // when it is empty.
                string description = i.DisplayName + (string.IsNullOrEmpty(i.DisplayVersion) ? "" : " " + i.DisplayVersion) + " [" + i.RegistryPath + "]";
                // The product code is taken from the key name first. The uninstall string is
                // searched only when the key name has none and the string mentions msiexec.
                Match code = ProductCode.Match(i.KeyName ?? "");
                if (!code.Success && (i.UninstallString ?? "").IndexOf("msiexec", StringComparison.OrdinalIgnoreCase) >= 0)
                    code = ProductCode.Match(i.UninstallString);
                // An MSI registration whose product code cannot be found falls through and uses
                // its registered command line instead.
                if (i.Msi && code.Success)
                {
                    // /x uninstalls by product code, /qn shows no UI, /norestart suppresses a
                    // reboot.
                    commands.Add(new UninstallCommand { FileName = NativeServerReach.System32("msiexec.exe"), Arguments = "/x " + code.Value + " /qn /norestart", Description = description });
                    continue;
                }
                string line = !string.IsNullOrWhiteSpace(i.QuietUninstallString) ? i.QuietUninstallString : i.UninstallString;
                // A registration with no usable command line adds nothing, so the result can be
                // shorter than the input.
                if (string.IsNullOrWhiteSpace(line)) continue;
                // The result is treated as the leading program path of line; its length decides
                // where the arguments begin.
                string file = MilelixDataServicePause.ServiceExecutable(line);
                string rest = line.Trim();
                rest = rest.StartsWith("\"", StringComparison.Ordinal) ? rest.Substring(Math.Min(rest.Length, file.Length + 2)) : rest.Substring(file.Length);
                commands.Add(new UninstallCommand { FileName = file, Arguments = rest.Trim(), Description = description });
            }
            return commands;
        }

        /// <summary>
        /// Runs a program with administrator rights (asking for them when this process lacks them),
        /// calls started once it runs and returns its exit code.
        /// </summary>
        internal static int RunElevated(string file, string arguments, int timeout, string title, Action started)
        {
            // The runas verb needs UseShellExecute. An already elevated process uses the empty
            // verb and gets no elevation prompt.
            ProcessStartInfo start = new ProcessStartInfo(file, arguments ?? "") { UseShellExecute = true, Verb = MaintenanceSecurity.IsAdministrator ? "" : "runas" };
            Process p;
            try { p = Process.Start(start); }
            catch (Win32Exception ex)
            {
                // Native error 1223 is the Win32 code for a cancelled operation, which is what a
                // declined elevation prompt raises; it gets its own message.
                throw new IOException(ex.NativeErrorCode == 1223
                    ? "«" + title + "» لغو شد؛ دسترسی مدیر داده نشد."
                    : "«" + title + "» اجرا نشد: " + ex.Message, ex);
            }
            // With shell execute, Process.Start can return null when no new process is started.
            if (p == null) throw new IOException("«" + title + "» اجرا نشد.");
            using (p)
            {
                // Runs after the process has started and before the wait, so a caller can update
                // its UI between the two.
                started();
                // Timeout is in milliseconds. On timeout, the exception is thrown while the
                // process is left running.
                if (!p.WaitForExit(timeout)) throw new TimeoutException("«" + title + "» در زمان مقرر تمام نشد.");
                return p.ExitCode;
            }
        }

        /// <summary>
        /// One argument as Windows splits command lines: quoted when empty or holding a space, tab or
        /// quote; backslashes before a quote, and at the end of a quoted argument, are doubled.
        /// </summary>
        internal static string QuoteWindowsArgument(string argument)
        {
            // An empty or null argument becomes a pair of quotes, so it still counts as one
            // argument.
            if (string.IsNullOrEmpty(argument)) return "\"\"";
            // Without a space, tab, quote, newline or vertical tab, the argument is returned
            // unchanged, backslashes and all.
            if (argument.IndexOfAny(new[] { ' ', '\t', '"', '\n', '\v' }) < 0) return argument;
            StringBuilder sb = new StringBuilder("\"");
            int slashes = 0;
            foreach (char c in argument)
            {
                if (c == '\\') { slashes++; continue; }
                // N backslashes before a quote become 2N+1, followed by the quote: a\"b becomes
                // a\\\"b. The doubling keeps the backslashes literal, and the extra one escapes
                // the quote.
                if (c == '"') sb.Append('\\', slashes * 2 + 1).Append('"');
                else sb.Append('\\', slashes).Append(c);
                slashes = 0;
            }
            // Trailing backslashes are doubled so they do not escape the closing quote: "C:\my
            // dir\" is written as "C:\my dir\\" in quotes.
            return sb.Append('\\', slashes * 2).Append('"').ToString();
        }

        /// <summary>
        /// Downloads the installer into a temporary file, reporting through progress; a failed or cut
        /// download deletes the file and throws with the reason.
        /// </summary>
        internal static string Download(string url, MilelixDownloadProgress progress, Action<string> log)
        {
            // A GUID-based name in the temp folder keeps separate downloads from overwriting each
            // other.
            string file = Path.Combine(Path.GetTempPath(), "MilelixDesk-setup-" + Guid.NewGuid().ToString("N") + ".exe");
            long bytes = 0, expected = -1;
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                // Both the response wait and each read time out after 30 seconds.
                request.Timeout = 30000;
                request.ReadWriteTimeout = 30000;
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (Stream body = response.GetResponseStream())
                using (FileStream output = File.Create(file))
                {
                    // ContentLength is -1 when the server sends no length, which turns off the
                    // size check below.
                    expected = response.ContentLength;
                    byte[] buffer = new byte[81920];
                    int n;
                    while ((n = body.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        output.Write(buffer, 0, n);
                        bytes += n;
                        progress.Update(bytes, expected, false);
                    }
                }
                // Checked only when a length was given: 500 bytes received against 1000 expected
                // throws as a cut download.
                if (expected > 0 && bytes != expected) throw new IOException("دریافت نیمه\u200Cکاره ماند (" + bytes + " از " + expected + " بایت).");
                if (bytes == 0) throw new IOException("فایل دریافتی خالی است.");
                // The final flag is sent only after both checks pass.
                progress.Update(bytes, expected, true);
                log("Download " + url + ": " + bytes + " bytes -> " + file);
                return file;
            }
            catch (Exception ex)
            {
                // The partial file is removed, and a failed delete is ignored so the original
                // error still surfaces.
                try { File.Delete(file); } catch (Exception) { }
                log("Download " + url + " failed after " + bytes + " bytes: " + ex.Message);
                // IOExceptions, including the two thrown above, pass through unchanged. Anything
                // else is wrapped in an IOException carrying the base exception's message.
                if (ex is IOException) throw;
                throw new IOException("دریافت فایل نصب از " + url + " انجام نشد: " + ex.GetBaseException().Message, ex);
            }
        }
    }
}
