/*
 * Checks how Windows resolves a set of names and makes one undoable change at a time so that they
 * resolve to MilelixDnsProbe.Expected. MilelixDnsScan judges gathered answers. MilelixDnsRepair
 * either sets an adapter's DNS servers through netsh or rewrites the hosts file. SetDns and
 * WriteHosts both refuse while a snapshot file exists. They write the snapshot before changing
 * anything, and delete it again if the change throws. Restore reads the snapshot back through
 * Load, puts back what it recorded, and only then deletes it, which reopens the way for the next
 * change. The snapshot is a key=value text file in CommonApplicationData.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using Microsoft.Win32;

namespace PrilaVia
{
    /// <summary>What MilelixDnsProbe.Scan read: the answers through Windows and through each resolver.</summary>
    internal sealed class MilelixDnsScan
    {
        /// <summary>
        /// Empty arrays rather than null let Healthy, WorkingServers and Describe run before any
        /// answers are filled in.
        /// </summary>
        internal MilelixDnsAnswer[] SystemAnswers = new MilelixDnsAnswer[0];
        internal MilelixDnsAnswer[] ResolverAnswers = new MilelixDnsAnswer[0];

        /// <summary>
        /// An answer counts as right when it has no error and Expected is among its addresses;
        /// extra addresses do not count against it.
        /// </summary>
        static bool Right(MilelixDnsAnswer a) { return a.Error == null && a.Addresses.Contains(MilelixDnsProbe.Expected); }

        /// <summary>Every name resolves through Windows to MilelixDnsProbe.Expected.</summary>
        internal bool Healthy { get { return SystemAnswers.Length > 0 && SystemAnswers.All(Right); } }

        /// <summary>The resolvers that answer every name with Expected, in their order.</summary>
        internal string[] WorkingServers
        {
            get
            {
                // Resolvers are kept in order of first appearance, and only if every one of their
                // answers is right. If A answers both names correctly but B fails one, the result
                // is just A.
                return ResolverAnswers.Select(a => a.Resolver).Distinct()
                    .Where(r => ResolverAnswers.Where(a => a.Resolver == r).All(Right)).ToArray();
            }
        }

        /// <summary>
        /// Writes one line per answer, Windows answers first, in the form "host @ resolver:
        /// addresses or '-' (error) — ms", with the time in the invariant culture. After a blank
        /// line comes a verdict built from Healthy and, when unhealthy, the working resolvers.
        /// </summary>
        internal string Describe()
        {
            StringBuilder sb = new StringBuilder();
            foreach (MilelixDnsAnswer a in SystemAnswers.Concat(ResolverAnswers))
                sb.AppendLine(a.Host + " @ " + a.Resolver + ": "
                    + (a.Addresses.Length > 0 ? string.Join(", ", a.Addresses) : "-")
                    + (a.Error == null ? "" : " (" + a.Error + ")")
                    + " — " + a.Milliseconds.ToString(CultureInfo.InvariantCulture) + " ms");
            sb.AppendLine();
            sb.AppendLine(Healthy
                ? "نتیجه: همهٔ نام\u200Cها از راه ویندوز به " + MilelixDnsProbe.Expected + " می\u200Cرسند."
                : "نتیجه: ویندوز نام\u200Cها را به " + MilelixDnsProbe.Expected + " نمی\u200Cرساند. DNS پاسخ\u200Cگوی درست: "
                    + (WorkingServers.Length > 0 ? string.Join(", ", WorkingServers) : "هیچ\u200Cکدام"));
            return sb.ToString();
        }
    }

    /// <summary>
    /// The DNS tool's changes. Each change first records a MilelixDnsSnapshot in a file; restore puts
    /// back exactly what it holds and removes it, and while it is there no other change is made.
    /// </summary>
    internal static class MilelixDnsRepair
    {
        /// <summary>
        /// This snapshot file is the only record of a change in force, and its existence is what
        /// HasBackup reports.
        /// </summary>
        internal static string SnapshotPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PrilaVia", "dns-snapshot.txt");
        internal static string HostsPath = Path.Combine(Environment.SystemDirectory, "drivers", "etc", "hosts");
        /// <summary>
        /// Appended to every hosts line WriteHosts adds.
        /// </summary>
        const string Marker = "# PrilaVia";

        internal static bool HasBackup { get { return File.Exists(SnapshotPath); } }

        /// <summary>The adapters that are up with an IPv4 gateway, with their manual DNS servers.</summary>
        internal static List<MilelixDnsAdapter> Adapters()
        {
            // Adapters that are down, loopback or tunnel, or that have no IPv4 gateway, are
            // skipped. Index is -1 when the adapter has no IPv4 properties.
            List<MilelixDnsAdapter> list = new List<MilelixDnsAdapter>();
            foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (n.OperationalStatus != OperationalStatus.Up || n.NetworkInterfaceType == NetworkInterfaceType.Loopback
                    || n.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
                IPInterfaceProperties p = n.GetIPProperties();
                if (!p.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork)) continue;
                IPv4InterfaceProperties v4 = p.GetIPv4Properties();
                list.Add(new MilelixDnsAdapter { Id = n.Id, Name = n.Name, Index = v4 == null ? -1 : v4.Index, Manual = ManualServers(n.Id) });
            }
            return list;
        }

        static string[] ManualServers(string id)
        {
            // NameServer under the adapter's Tcpip interface key holds manually set servers
            // separated by commas or spaces. A missing key or value gives an empty array, which
            // Apply treats as DHCP.
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\" + id))
            {
                string servers = k == null ? null : k.GetValue("NameServer") as string;
                return (servers ?? "").Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            }
        }

        /// <summary>Sets the adapter's DNS servers; an empty list gives the adapter back to DHCP.</summary>
        internal static void SetDns(MilelixDnsAdapter adapter, string[] servers, Action<string> log)
        {
            // The administrator check and the snapshot check both come before anything is written.
            MaintenanceSecurity.RequireAdministrator();
            if (adapter == null) throw new ArgumentException("کارت شبکه انتخاب نشده است.");
            if (HasBackup) throw new InvalidOperationException("تغییر قبلی هنوز فعال است؛ اول آن را بازگردانید.");
            // Before holds the adapter's current manual servers, so Restore puts those back, and
            // an empty Before returns the adapter to DHCP. The index is saved for Restore to use
            // when the adapter id no longer matches a listed adapter.
            Save(new MilelixDnsSnapshot { Kind = "dns", AdapterId = adapter.Id, Before = adapter.Manual, Applied = servers, ExpectedDnsAddress = MilelixDnsProbe.Expected }, adapter.Index);
            Changing(() => Apply(adapter.Index, servers, log));
        }

        static void Apply(int index, string[] servers, Action<string> log)
        {
            // netsh addresses the adapter by its IPv4 interface index, not by name.
            string name = "name=" + index.ToString(CultureInfo.InvariantCulture);
            List<string> commands = new List<string>();
            if (servers.Length == 0) commands.Add("interface ipv4 set dnsservers " + name + " source=dhcp");
            // For servers {a, b} this runs "set ... address=a register=primary", then "add ...
            // address=b index=2". validate=no skips netsh's check of each server.
            for (int i = 0; i < servers.Length; i++)
                commands.Add(i == 0
                    ? "interface ipv4 set dnsservers " + name + " source=static address=" + servers[0] + " register=primary validate=no"
                    : "interface ipv4 add dnsservers " + name + " address=" + servers[i] + " index=" + (i + 1).ToString(CultureInfo.InvariantCulture) + " validate=no");
            foreach (string c in commands)
            {
                // Each command has 20 seconds. The first one that times out or exits non-zero
                // throws, and later commands do not run.
                CommandResult r = NativeServerReach.RunPartial(NativeServerReach.System32("netsh.exe"), c, 20000);
                log("DNS: netsh " + c + " -> exit " + r.ExitCode + " " + r.Output.Trim());
                if (r.TimedOut || r.ExitCode != 0) throw new IOException("تنظیم DNS انجام نشد: " + r.Output.Trim());
            }
        }

        /// <summary>Writes one hosts line for each MilelixDnsProbe.Hosts name, pointing at Expected.</summary>
        internal static void WriteHosts(Action<string> log)
        {
            MaintenanceSecurity.RequireAdministrator();
            if (HasBackup) throw new InvalidOperationException("تغییر قبلی هنوز فعال است؛ اول آن را بازگردانید.");
            // The raw bytes and whether the file existed are kept, so Restore can bring back the
            // exact original file or remove it.
            bool existed = File.Exists(HostsPath);
            byte[] before = existed ? File.ReadAllBytes(HostsPath) : new byte[0];
            string text = Encoding.UTF8.GetString(before);
            // Lines that already name one of the hosts are dropped, so the new ones decide.
            List<string> lines = text.Replace("\r\n", "\n").Split('\n')
                .Where(l => !l.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).Skip(1).TakeWhile(w => !w.StartsWith("#")).Any(MilelixDnsProbe.Target))
                .ToList();
            while (lines.Count > 0 && lines[lines.Count - 1].Length == 0) lines.RemoveAt(lines.Count - 1);
            foreach (string host in MilelixDnsProbe.Hosts) lines.Add(MilelixDnsProbe.Expected + " " + host + " " + Marker);
            byte[] applied = Encoding.UTF8.GetBytes(string.Join("\r\n", lines) + "\r\n");
            // The snapshot keeps the before and after bytes, and -1 as its index, since no adapter
            // is involved.
            Save(new MilelixDnsSnapshot { Kind = "hosts", HostsBefore = before, HostsApplied = applied, HostsExisted = existed, ExpectedDnsAddress = MilelixDnsProbe.Expected }, -1);
            Changing(() => File.WriteAllBytes(HostsPath, applied));
            log("DNS: hosts written with " + MilelixDnsProbe.Hosts.Length + " entries for " + MilelixDnsProbe.Expected);
        }

        /// <summary>A change that fails leaves no snapshot behind, since nothing of it is in force.</summary>
        static void Changing(Action change)
        {
            // On failure the snapshot is deleted and the exception rethrown, so HasBackup is false
            // again and no restore is offered for a change that did not happen.
            try { change(); }
            catch (Exception) { File.Delete(SnapshotPath); throw; }
        }

        /// <summary>Puts back what the snapshot holds, then removes it.</summary>
        internal static void Restore(Action<string> log)
        {
            MaintenanceSecurity.RequireAdministrator();
            int index;
            // With no snapshot file, File.ReadAllLines in Load throws and nothing is touched.
            MilelixDnsSnapshot s = Load(out index);
            if (s.Kind == "dns")
            {
                // The adapter is looked up again by id because its interface index can change. The
                // saved index is used only when that adapter is not currently listed.
                MilelixDnsAdapter adapter = Adapters().FirstOrDefault(a => a.Id == s.AdapterId);
                Apply(adapter != null ? adapter.Index : index, s.Before, log);
            }
            else if (s.HostsExisted) File.WriteAllBytes(HostsPath, s.HostsBefore);
            else File.Delete(HostsPath);
            // The snapshot goes only after the restore step succeeded; if that step throws, the
            // snapshot stays and a later Restore can retry.
            File.Delete(SnapshotPath);
            log("DNS: restored the " + s.Kind + " change");
        }

        static void Save(MilelixDnsSnapshot s, int index)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SnapshotPath));
            // Server lists are joined with commas, and the hosts bytes are Base64-encoded so each
            // fits on one line.
            File.WriteAllLines(SnapshotPath, new[]
            {
                "kind=" + s.Kind, "adapter=" + (s.AdapterId ?? ""), "index=" + index.ToString(CultureInfo.InvariantCulture),
                "before=" + string.Join(",", s.Before), "applied=" + string.Join(",", s.Applied),
                "hosts-existed=" + (s.HostsExisted ? "1" : "0"),
                "hosts-before=" + Convert.ToBase64String(s.HostsBefore ?? new byte[0]),
                "hosts-applied=" + Convert.ToBase64String(s.HostsApplied ?? new byte[0]),
                "expected=" + s.ExpectedDnsAddress
            }, Encoding.UTF8);
        }

        internal static MilelixDnsSnapshot Load(out int index)
        {
            // Each line splits at its first "=", so Base64 padding at the end of a value stays in
            // the value. Lines without "=" are ignored.
            Dictionary<string, string> v = File.ReadAllLines(SnapshotPath, Encoding.UTF8).Where(l => l.Contains("="))
                .ToDictionary(l => l.Substring(0, l.IndexOf('=')), l => l.Substring(l.IndexOf('=') + 1));
            index = int.Parse(v["index"], CultureInfo.InvariantCulture);
            // Empty pieces are dropped, so "before=" reads back as an empty list, meaning DHCP.
            Func<string, string[]> list = k => v[k].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            return new MilelixDnsSnapshot
            {
                Kind = v["kind"], AdapterId = v["adapter"], Before = list("before"), Applied = list("applied"),
                HostsExisted = v["hosts-existed"] == "1", HostsBefore = Convert.FromBase64String(v["hosts-before"]),
                HostsApplied = Convert.FromBase64String(v["hosts-applied"]), ExpectedDnsAddress = v["expected"]
            };
        }
    }
}
