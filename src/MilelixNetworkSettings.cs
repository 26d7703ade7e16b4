using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace PrilaVia
{
    /// <summary>
    /// Every address the checks reach, read from MilelixNetwork.settings beside the executable:
    /// "key = value" lines, '#' starts a comment, lists are comma separated. A key the file does not
    /// set keeps the default written here.
    /// </summary>
    internal static class MilelixNetworkSettings
    {
        internal const string FileName = "MilelixNetwork.settings";
        static Dictionary<string, string> values;

        /// <summary>The file beside the executable; tests may point this at a file of their own.</summary>
        internal static string Path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FileName);

        internal static string ExpectedDnsAddress { get { return Text("expected-dns-address", "203.0.113.27"); } }
        internal static string[] Resolvers { get { return List("resolvers", "1.1.1.1, 8.8.8.8"); } }
        /// <summary>The data-centre hosts the app ports are probed on.</summary>
        internal static string[] DataCenterHosts { get { return List("data-center-hosts", "203.0.113.109, api.dorsandesk.example"); } }
        internal static int[] AppPorts
        {
            get { return List("app-ports", "21116, 21117, 12116, 22116").Select(p => int.Parse(p, NumberStyles.None, CultureInfo.InvariantCulture)).ToArray(); }
        }
        /// <summary>host:port ends of the HTTPS test.</summary>
        internal static string[] HttpsTargets { get { return List("https-targets", string.Join(",", MilelixLocalFilter.HttpsTargets)); } }
        internal static string InstallerUrl { get { return Text("installer-url", "https://dorsandesk.example/download/MilelixDesk-setup.exe"); } }
        /// <summary>The silent switches of the installer.</summary>
        internal static string InstallerArguments { get { return Text("installer-arguments", "--silent-install"); } }

        /// <summary>The app-port endpoints of the data centre, each host on each port.</summary>
        internal static List<ReachEndpoint> AppEndpoints()
        {
            return DataCenterHosts.SelectMany(h => AppPorts.Select(p => new ReachEndpoint { Host = h, Port = p, Source = "app" })).ToList();
        }

        internal static string Text(string key, string fallback)
        {
            string v;
            return Load().TryGetValue(key, out v) ? v : fallback;
        }

        internal static string[] List(string key, string fallback)
        {
            return Text(key, fallback).Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
        }

        /// <summary>Forgets what was read, so the next read takes the file again.</summary>
        internal static void Reload() { values = null; }

        static Dictionary<string, string> Load()
        {
            Dictionary<string, string> v = values;
            if (v != null) return v;
            v = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (File.Exists(Path))
                    foreach (string raw in File.ReadAllLines(Path, Encoding.UTF8))
                    {
                        int hash = raw.IndexOf('#');
                        string line = (hash >= 0 ? raw.Substring(0, hash) : raw).Trim();
                        int eq = line.IndexOf('=');
                        // A later line for the same key wins.
                        if (eq > 0) v[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                    }
            }
            catch (Exception) { }
            values = v;
            return v;
        }
    }

    /// <summary>A resolver list set by policy in the settings file; with it on, the DNS tool repairs nothing.</summary>
    internal static class UnifiedDns
    {
        internal static bool PolicyEnabled
        {
            get { return string.Equals(MilelixNetworkSettings.Text("dns-policy", "off"), "on", StringComparison.OrdinalIgnoreCase) && ActiveResolvers.Length > 0; }
        }
        internal static string[] ActiveResolvers { get { return MilelixNetworkSettings.List("dns-policy-resolvers", ""); } }
        /// <summary>The text the DNS dialog shows in place of its repair guidance, or null with no policy.</summary>
        internal static string PolicyText
        {
            get
            {
                return PolicyEnabled
                    ? "DNS این رایانه طبق سیاست سازمان تعیین شده است (" + string.Join("، ", ActiveResolvers) + ")؛ این ابزار آن را تغییر نمی\u200Cدهد. اگر نام\u200Cها درست تبدیل نمی\u200Cشوند، با مدیر شبکه تماس بگیرید."
                    : null;
            }
        }
    }

    /// <summary>The direct path of the settings file: the local address for direct traffic and the app's direct-server option.</summary>
    internal static class UnifiedDirect
    {
        /// <summary>Binds the socket to the local address the file names for direct traffic; unset leaves the system's choice.</summary>
        internal static void Bind(Socket socket, string remote)
        {
            string local = MilelixNetworkSettings.Text("direct-bind", "");
            if (local.Length == 0) return;
            IPAddress address = IPAddress.Parse(local);
            if (address.AddressFamily != socket.AddressFamily) throw new InvalidOperationException("نشانی محلی «" + local + "» با مقصد " + remote + " هم\u200Cخانواده نیست.");
            socket.Bind(new IPEndPoint(address, 0));
        }

        /// <summary>
        /// Hands the file's direct-server value to MilelixDesk through `--option direct-server`; with
        /// no value set nothing is run.
        /// </summary>
        internal static void ApplyAppOption(string executable, Action<string> log)
        {
            string value = MilelixNetworkSettings.Text("direct-server", "");
            if (value.Length == 0) { log("App direct-server option: not set in " + MilelixNetworkSettings.FileName + "; left as it is."); return; }
            CommandResult run = NativeServerReach.RunPartial(executable, "--option direct-server " + MilelixDeskUpdater.QuoteWindowsArgument(value), 30000);
            log("App direct-server option '" + value + "': exit=" + run.ExitCode + (run.TimedOut ? " (timed out)" : "") + "; output=" + run.Output.Trim());
            if (run.TimedOut || run.ExitCode != 0) throw new IOException("--option direct-server پذیرفته نشد (کد " + run.ExitCode + ").");
        }
    }
}
