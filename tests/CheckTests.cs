using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace PrilaVia.Tests
{
    public class CheckTests
    {
        static DiagnosticResult R(DiagnosticLevel level, DiagnosticActionKind action, string title = "t")
        {
            return new DiagnosticResult { Level = level, ActionKind = action, Title = title };
        }

        [Fact]
        public void ScanOfThisMachineFeedsThePlannerWithFindingsNotExceptions()
        {
            // Every address points at loopback and the ports at 1 or 2, so each check meets a
            // target that refuses or does not answer.
            using (new TestSettings("expected-dns-address = 127.0.0.1\nresolvers = 127.0.0.1\ndata-center-hosts = 127.0.0.1\napp-ports = 1\nhttps-targets = 127.0.0.1:2\n"))
            {
                MaintenanceResult log = new MaintenanceResult();
                DiagnosticScan scan = DiagnosticEngine.Scan((p, t) => { }, log);

                // No registration under Mono, names that do not resolve, ports that refuse: each a finding.
                Assert.Contains(scan.Results, r => r.ActionKind == DiagnosticActionKind.DownloadMilelixDeskInstaller && r.Level == DiagnosticLevel.Error);
                Assert.Contains(scan.Results, r => r.ActionKind == DiagnosticActionKind.CheckDns);
                Assert.Contains(scan.Results, r => r.Title == "دسترسی به سرورهای درسان\u200Cدسک" && r.Level == DiagnosticLevel.Warning);
                // Every finding carries a solution text, including the failed checks.
                Assert.All(scan.Results, r => Assert.False(string.IsNullOrEmpty(r.Solution)));
                // Loopback ports with nothing listening reply with a refusal, so the reach verdict
                // is ServerRefused.
                Assert.Contains(scan.Report, part => part.Contains("verdict: ServerRefused"));

                List<FreshRepairOffer> offers = FreshRepairPlanner.Build(scan.Results);
                // The tool repairs DNS itself, while getting the installer is left to the user.
                Assert.Contains(offers, o => o.Action == DiagnosticActionKind.CheckDns && o.Automatic);
                Assert.Contains(offers, o => o.Action == DiagnosticActionKind.DownloadMilelixDeskInstaller && !o.Automatic);
            }
        }

        [Fact]
        public void BuildMergesByActionServiceFirstErrorsBeforeWarnings()
        {
            // The null is skipped. Results with the same action merge into one offer, except None,
            // which stays one offer per finding. The Info result produces no offer.
            List<FreshRepairOffer> offers = FreshRepairPlanner.Build(new[]
            {
                R(DiagnosticLevel.Warning, DiagnosticActionKind.CheckDns, "w-dns"),
                R(DiagnosticLevel.Info, DiagnosticActionKind.RepairTime),
                null,
                R(DiagnosticLevel.Warning, DiagnosticActionKind.None, "a"),
                R(DiagnosticLevel.Error, DiagnosticActionKind.CheckDns, "e-dns"),
                R(DiagnosticLevel.Warning, DiagnosticActionKind.None, "b"),
                R(DiagnosticLevel.Error, DiagnosticActionKind.RepairService, "svc"),
            });
            // The service offer comes first, then offers holding errors ahead of offers with only
            // warnings.
            Assert.Equal(new[] { DiagnosticActionKind.RepairService, DiagnosticActionKind.CheckDns, DiagnosticActionKind.None, DiagnosticActionKind.None },
                offers.Select(o => o.Action).ToArray());
            // Inside a merged offer the error finding is listed before the warning, and one error
            // makes the whole offer IsError.
            Assert.Equal(new[] { "e-dns", "w-dns" }, offers[1].Findings.Select(f => f.Title).ToArray());
            Assert.True(offers[1].IsError);
            // Offers with no action are not Automatic.
            Assert.False(offers[2].Automatic);
        }

        [Fact]
        public void SelectAndStillPresent()
        {
            List<FreshRepairOffer> offers = FreshRepairPlanner.Build(new[]
            {
                R(DiagnosticLevel.Error, DiagnosticActionKind.RepairService, "svc"),
                R(DiagnosticLevel.Warning, DiagnosticActionKind.CheckDns, "dns"),
            });
            Assert.Equal(2, FreshRepairPlanner.Select(offers, FreshRepairScope.All).Count);
            Assert.Equal(DiagnosticActionKind.RepairService, FreshRepairPlanner.Select(offers, FreshRepairScope.ErrorsOnly).Single().Action);
            Assert.Empty(FreshRepairPlanner.Select(offers, FreshRepairScope.None));

            // Here a finding is still present by its title at Warning or above. "dns" matches
            // although its action changed, while "svc" at Info clears the service offer.
            List<FreshRepairOffer> still = FreshRepairPlanner.StillPresent(offers, new[]
            {
                R(DiagnosticLevel.Warning, DiagnosticActionKind.None, "dns"),
                R(DiagnosticLevel.Info, DiagnosticActionKind.RepairService, "svc"),
            });
            Assert.Equal(DiagnosticActionKind.CheckDns, still.Single().Action);
        }

        [Fact]
        public async Task QueueRecordsAFailureAndGoesOnThenStopsWhenNotCurrent()
        {
            FreshRepairOffer service = FreshRepairPlanner.Build(new[] { R(DiagnosticLevel.Error, DiagnosticActionKind.RepairService) })[0];
            FreshRepairOffer dns = FreshRepairPlanner.Build(new[] { R(DiagnosticLevel.Error, DiagnosticActionKind.CheckDns) })[0];
            FreshRepairOffer manual = FreshRepairPlanner.Build(new[] { R(DiagnosticLevel.Error, DiagnosticActionKind.FirewallSettings) })[0];
            List<DiagnosticActionKind> ran = new List<DiagnosticActionKind>();
            List<FreshRepairOffer> failed = new List<FreshRepairOffer>();
            // The FirewallSettings offer never reaches the runner. The first offer's failure is
            // reported and the queue goes on to the next one.
            List<FreshRepairOffer> done = await FreshRepairQueue.Run(new[] { service, manual, dns }, () => true,
                o => { ran.Add(o.Action); if (o == service) throw new IOException("x"); return Task.CompletedTask; },
                (o, ex) => failed.Add(o));
            Assert.Equal(new[] { DiagnosticActionKind.RepairService, DiagnosticActionKind.CheckDns }, ran.ToArray());
            Assert.Same(service, failed.Single());
            Assert.Same(dns, done.Single());

            int calls = 0;
            // isCurrent is asked before each offer and turns false after the first call. So only
            // one more offer runs and ran grows from 2 to 3.
            await FreshRepairQueue.Run(new[] { service, dns }, () => calls++ == 0, o => { ran.Add(o.Action); return Task.CompletedTask; }, (o, ex) => { });
            Assert.Equal(3, ran.Count);
        }

        [Fact]
        public void SummaryHasThreeTonesAndCountsScanLevels()
        {
            SummaryTone tone;
            // With the last two counts zero the tone is Healthy. Any problem makes it Problems,
            // and the text then starts with that count.
            UnifiedSummary.Text(2, 0, 0, out tone);
            Assert.Equal(SummaryTone.Healthy, tone);
            Assert.Contains("۱ نکته", UnifiedSummary.Text(0, 0, 1, out tone));
            Assert.Equal(SummaryTone.Notes, tone);
            Assert.StartsWith("۳ مشکل", UnifiedSummary.Text(1, 3, 0, out tone));
            Assert.Equal(SummaryTone.Problems, tone);

            UnifiedOutcome o = new UnifiedOutcome { Scan = new DiagnosticScan() };
            // The literal 0 converts implicitly to the action enum's zero value.
            o.Scan.Results.AddRange(new[] { R(DiagnosticLevel.Error, 0), R(DiagnosticLevel.Warning, 0), R(DiagnosticLevel.Info, 0) });
            o.RepairWarnings.Add("r");
            int problems, notes;
            // Findings at Error, Warning and Info plus one repair warning count as 2 problems and
            // 1 note.
            UnifiedSummary.Count(o, out problems, out notes);
            Assert.Equal(2, problems);
            Assert.Equal(1, notes);
        }

        static ReachProbe P(bool ok, int error, string ip = "198.51.100.1", bool dns = false)
        {
            return new ReachProbe { Endpoint = new ReachEndpoint { Host = ip, Port = 1 }, Ip = ip, Ok = ok, Error = error, DnsFailed = dns };
        }

        [Fact]
        public void ClassifyBranches()
        {
            // Winsock codes: 10013 is access denied, 10060 a timeout, and 10061 a refusal from the
            // remote side.
            ReachProbe[] refusedByWindows = { P(false, 10013), P(false, 10013) };
            ReachProbe[] timedOut = { P(false, 10060) };
            ReachProbe[] dcHttps = { P(true, 0, "203.0.113.109") };
            LocalFilterFacts suspects = new LocalFilterFacts { SecurityProducts = { "Some AV" } };
            // One successful probe is enough for None, whatever the others report.
            Assert.Equal(ReachBlock.None, MilelixLocalFilter.Classify(new[] { P(false, 10013), P(true, 0) }, null, null));
            // A name that did not resolve says nothing about filtering.
            Assert.Equal(ReachBlock.None, MilelixLocalFilter.Classify(new[] { P(false, 0, dns: true) }, null, null));
            Assert.Equal(ReachBlock.LocalFilter, MilelixLocalFilter.Classify(refusedByWindows, null, null));
            Assert.Equal(ReachBlock.ServerRefused, MilelixLocalFilter.Classify(new[] { P(false, 10061) }, null, null));
            // Timeouts with no data-center probes to compare against give no verdict.
            Assert.Equal(ReachBlock.None, MilelixLocalFilter.Classify(timedOut, new ReachProbe[0], null));
            // App ports timing out while data-center HTTPS works means a network port filter. A
            // locally installed security product turns this into LocalFilter.
            Assert.Equal(ReachBlock.NetworkPortFilter, MilelixLocalFilter.Classify(timedOut, dcHttps, new LocalFilterFacts()));
            Assert.Equal(ReachBlock.LocalFilter, MilelixLocalFilter.Classify(timedOut, dcHttps, suspects));
            // One data-center probe works while another times out, which gives DataCenterBlocked.
            // When all of them fail the verdict is NoInternet.
            Assert.Equal(ReachBlock.DataCenterBlocked, MilelixLocalFilter.Classify(timedOut, new[] { P(true, 0), P(false, 10060, "203.0.113.109") }, null));
            Assert.Equal(ReachBlock.NoInternet, MilelixLocalFilter.Classify(timedOut, new[] { P(false, 10060) }, null));
            Assert.True(MilelixLocalFilter.OnlyHttpsWorks(timedOut, dcHttps));
            // A refusal is a reply from the server, so HTTPS is not the only thing that works.
            Assert.False(MilelixLocalFilter.OnlyHttpsWorks(new[] { P(false, 10061) }, dcHttps));
            Assert.Equal(DiagnosticLevel.Warning, MilelixLocalFilter.Level(ReachBlock.ServerRefused));
        }

        [Fact]
        public void ThirdPartyProvidersCountsTheirFiltersAndSkipsMicrosoft()
        {
            string xml = @"<wfpstate><providers>
<item><providerKey>{A}</providerKey><displayData><name>Acme Shield</name><description>Acme filter for the Microsoft Windows Filtering Platform</description></displayData></item>
<item><providerKey>{M}</providerKey><displayData><name>Microsoft Corporation</name></displayData></item>
</providers><callouts>
<item><providerKey>{A}</providerKey><displayData><name>c1</name></displayData></item>
<item><displayData><name>Loose Callout</name></displayData></item>
</callouts><filters>
<item><providerKey>{A}</providerKey><displayData><name>f</name></displayData></item>
<item><providerKey>{A}</providerKey><displayData><name>f</name></displayData></item>
<item><providerKey>{M}</providerKey><displayData><name>f</name></displayData></item>
<item><providerKey>{Z}</providerKey><displayData><name>f</name></displayData></item>
</filters></wfpstate>";
            List<string> found = MilelixLocalFilter.ThirdPartyProviders(new StringReader(xml));
            // The Microsoft provider is skipped by its name, not by a description that mentions
            // Microsoft. Filters whose key is missing from the providers are listed under that
            // key. A callout with no provider is listed by its own name.
            Assert.Equal(new[] { "Acme Shield (filters 2, callouts 1)", "unknown provider {Z} (filters 1, callouts 0)", "Loose Callout (callout)" }, found.ToArray());
            // A document with a DOCTYPE yields no entries instead of an exception.
            Assert.Empty(MilelixLocalFilter.ThirdPartyProviders(new StringReader("<!DOCTYPE x><x/>")));
        }

        [Fact]
        public void VpnProxyNameMatchesVpnSoftwareButNotWindowsOwn()
        {
            Assert.True(MilelixLocalFilter.VpnProxyName("openvpnserv", ""));
            Assert.True(MilelixLocalFilter.VpnProxyName("", "WireGuard Tunnel"));
            // Windows' own remote access services do not count, even when the display name
            // mentions VPN.
            Assert.False(MilelixLocalFilter.VpnProxyName("RasMan", "Remote Access Connection Manager"));
            Assert.False(MilelixLocalFilter.VpnProxyName("vpnx", "Windows VPN helper"));
            // Blank and null names never match.
            Assert.False(MilelixLocalFilter.VpnProxyName(" ", null));
        }

        [Fact]
        public void CrashRecordParserTakesTheHeaderUpToTheTail()
        {
            // Only lines between the header and the log tail are read. The first "kind" wins over
            // a later one and a value is split at its first ": ". A line with an empty key is
            // skipped, and "version" after the tail reads as "".
            CrashRecordFile r = MilelixCrashRecords.Parse("MilelixDesk crash record\r\nkind: panic\r\nmessage: a: b\r\nkind: signal\r\n: x\r\n--- last log lines ---\r\nversion: 9\r\n");
            Assert.Equal("panic", r.Get("kind"));
            Assert.Equal("a: b", r.Get("message"));
            Assert.Equal("", r.Get("version"));
            // A record without kind, or with a different first line, is not a crash record.
            Assert.Null(MilelixCrashRecords.Parse("MilelixDesk crash record\nmessage: m\n"));
            Assert.Null(MilelixCrashRecords.Parse("other\nkind: panic\n"));
        }
    }
}
