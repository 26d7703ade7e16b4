using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace PrilaVia
{
    /// <summary>
    /// Overall diagnosis: WHERE the block is, and what the REMOTE-DESKTOP software does about it.
    ///
    /// A TCP connect that times out or is reset is NOT evidence of who blocked it. This file only
    /// turns measurements into a verdict:
    ///   * every remote-desktop connect refused by Windows itself (error 10013) -> a filter on this machine.
    ///   * every sample REFUSED by the server (Windows error 10061) -> the net is fine and the SERVER
    ///     refused: a server-side fault, nothing to clear on this machine.
    ///   * 443/tcp connects to the data centre while the remote-desktop ports are closed -> a filter on
    ///     this machine when likely blockers were found on it, otherwise a port filter in the network.
    ///   * 443/tcp only answers outside the data centre -> this Internet cannot reach the data centre.
    ///   * nothing answers at all -> this machine is NOT connected to the internet.
    /// </summary>
    internal static class MilelixLocalFilter
    {
        /// <summary>Every address of the data centre starts with this.</summary>
        internal const string DataCenterPrefix = "203.0.113.";

        /// <summary>The ports the server must answer on, named for the message to staff.</summary>
        internal const string Ports = "21116\u060c 21117\u060c 12116 \u0648 22116";

        /// <summary>What the main line MUST say when this is the reason (see ClassifyAnswers).</summary>
        internal const string Verdict = "\u0641\u06cc\u0644\u062a\u0631 \u0631\u0648\u06cc \u0647\u0645\u06cc\u0646 \u0633\u06cc\u0633\u062a\u0645";

        // ----- local reachability ------------------------------------------------

        /// <summary>True when a probe went to a data-centre address, or to the API host by name.</summary>
        internal static bool InDataCenter(ReachProbe p)
        {
            if (p == null || p.Endpoint == null) return false;
            // An empty Ip falls back to the endpoint host, so an endpoint written as a literal
            // data-centre address still matches the prefix.
            string ip = string.IsNullOrEmpty(p.Ip) ? p.Endpoint.Host : p.Ip;
            if ((ip ?? "").StartsWith(DataCenterPrefix, StringComparison.Ordinal)) return true;
            // The API host name counts only when no separate address was recorded, so ip fell back
            // to the host text. Once an address is recorded, the prefix test above decides alone.
            return ip == p.Endpoint.Host
                && string.Equals(p.Endpoint.Host, "api.dorsandesk.example", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>True when Windows reaches the Internet through a manual proxy or a PAC script.</summary>
        private static bool ViaProxy(LocalFilterFacts f)
        {
            // A null f or null proxy text means no proxy. "manual proxy" is matched as a
            // case-insensitive prefix, "PAC " as a case-sensitive substring including its space.
            string proxy = f != null ? f.Proxy ?? "" : "";
            return proxy.StartsWith("manual proxy", StringComparison.OrdinalIgnoreCase) || proxy.Contains("PAC ");
        }

        /// <summary>
        /// Where the remote-desktop connects were blocked.
        ///
        ///   * `app` = the remote-desktop port connects. One connected sample means nothing is blocked.
        ///     Error 10013 on every sample means Windows itself refused them; REFUSED (10061) on every
        ///     sample means the SERVER refused every connection.
        ///   * `https` = the 443 control connects. 443 getting through to exactly the server that the
        ///     remote-desktop ports are closed toward means the remote-desktop ports are filtered rather
        ///     than the server being off.
        /// </summary>
        internal static ReachBlock Classify(IList<ReachProbe> appProbes, IList<ReachProbe> https, LocalFilterFacts f)
        {
            if (appProbes == null) return ReachBlock.None;
            // Samples whose name did not resolve are dropped, since a failed lookup says nothing
            // about a port filter. If only such samples remain, the result is None, not
            // NoInternet.
            var app = appProbes.Where(p => p != null && !p.DnsFailed).ToList();
            // One connected sample anywhere means the ports are not blocked, whatever the others
            // report.
            if (app.Count == 0 || app.Any(p => p.Ok)) return ReachBlock.None;
            // The 10013 test runs before the 10061 test. A mix, such as two samples with 10013 and
            // one with 10061, matches neither and falls through to the 443 evidence.
            if (app.All(p => p.Error == 10013)) return ReachBlock.LocalFilter;
            if (app.All(p => p.Error == 10061)) return ReachBlock.ServerRefused;
            var h = (https ?? new ReachProbe[0]).Where(p => p != null).ToList();
            // Without any 443 sample there is no control connection, so no verdict is given.
            if (h.Count == 0) return ReachBlock.None;
            // A data-centre 443 success is tested before any 443 success, so an answer from the
            // data centre never reads as DataCenterBlocked. With f null there are no suspects, so
            // this branch gives NetworkPortFilter.
            if (h.Any(p => p.Ok && InDataCenter(p)))
            {
                // A likely blocker on this machine keeps the block here; without one the network is
                // filtering the remote-desktop ports while HTTPS gets through.
                return f != null && f.Suspects.Count > 0 ? ReachBlock.LocalFilter : ReachBlock.NetworkPortFilter;
            }
            // If port 443 only answers through a non-data-centre address, the data-centre address itself
            // is unreachable.
            if (h.Any(p => p.Ok)) return ReachBlock.DataCenterBlocked;
            // No 443 connect succeeded anywhere, inside or outside the data centre.
            return ReachBlock.NoInternet;
        }

        /// <summary>
        /// The classic cover-up: the software reports "Internet OFF" because its remote-desktop port
        /// connects are refused, while the HTTPS path that the website uses answers — so the Internet
        /// is up and it is not an Internet problem. True only when the ports failed for a reason the
        /// user could act on (LocalFilter / NetworkPortFilter), never for DataCenterBlocked,
        /// NoInternet or ServerRefused. The caller must display an explicit second line whenever this
        /// returns true.
        /// </summary>
        internal static bool OnlyHttpsWorks(IList<ReachProbe> appProbes, IList<ReachProbe> https)
        {
            if (https == null
                || !https.Any(p => p != null && p.Ok && InDataCenter(p))) return false;
            // Classify gets null facts here, so LocalFilter can only come from all samples failing
            // with 10013. The data-centre 443 success checked above rules out DataCenterBlocked
            // and NoInternet, and ServerRefused and None return false.
            var block = Classify(appProbes, https, null);
            return block == ReachBlock.NetworkPortFilter || block == ReachBlock.LocalFilter;
        }

        /// <summary>
        /// At most max names are joined with the Arabic comma. Fewer names are all joined, and none
        /// gives an empty string.
        /// </summary>
        private static string Names(IEnumerable<string> names, int max)
        {
            return string.Join("\u060c ", names.Take(max).ToArray());
        }

        /// <summary>ServerRefused is not a fault and must not read as an ERROR ("do exactly nothing").</summary>
        internal static DiagnosticLevel Level(ReachBlock b)
        {
            // Only ServerRefused is downgraded; every other value maps to Error.
            return b == ReachBlock.ServerRefused
                ? DiagnosticLevel.Warning
                : DiagnosticLevel.Error;
        }

        // ----- the attributed paragraph and its steps ----------------------------

        /// <summary>
        /// One paragraph that is ALSO the cause, not a pointer to it, naming up to three likely
        /// culprits where they are known.
        /// </summary>
        internal static string Finding(
            ReachBlock b, LocalFilterFacts f, IList<ReachProbe> appProbes)
        {
            // A null f is replaced with a fresh object so that the reads below have something to
            // read.
            f = f ?? new LocalFilterFacts();
            var suspects = f.Suspects;
            var apps = (appProbes ?? new ReachProbe[0]).Where(p => p != null && !p.DnsFailed).ToList();
            // This repeats Classify's DNS filter so that both agree. It picks the LocalFilter
            // wording: the 10013 sentence when every sample was refused by Windows, otherwise the
            // "443 open, ports closed" sentence. With no probes, as from the three-argument
            // EvidenceText, the second wording is used.
            bool allRefused = apps.Count > 0 && apps.All(p => p.Error == 10013);
            switch (b)
            {
                case ReachBlock.LocalFilter:
                    return "\u0639\u0644\u062a: \u0641\u06cc\u0644\u062a\u0631 \u0631\u0648\u06cc "
                        + "\u0647\u0645\u06cc\u0646 \u0633\u06cc\u0633\u062a\u0645. "
                        + (allRefused
                            ? "\u062e\u0648\u062f \u0648\u06cc\u0646\u062f\u0648\u0632 \u0627\u062a\u0635\u0627\u0644 "
                                + "\u062f\u0631\u0633\u0627\u0646\u200c\u062f\u0633\u06a9 \u0628\u0647 "
                                + "\u0633\u0631\u0648\u0631\u0647\u0627 \u0631\u0627 \u0631\u062f "
                                + "\u06a9\u0631\u062f (\u062e\u0637\u0627\u06cc 10013)\u061b "
                                + "\u06cc\u0639\u0646\u06cc \u0641\u0627\u06cc\u0631\u0648\u0627\u0644 \u06cc\u0627 "
                                + "\u0628\u0631\u0646\u0627\u0645\u0647\u0654 \u0627\u0645\u0646\u06cc\u062a\u06cc "
                                + "\u0647\u0645\u06cc\u0646 \u0631\u0627\u06cc\u0627\u0646\u0647 \u0622\u0646 "
                                + "\u0631\u0627 \u0628\u0633\u062a\u0647 \u0627\u0633\u062a."
                            : "\u062f\u0631\u06af\u0627\u0647 443 (HTTPS) \u0628\u0647 "
                                + "\u0633\u0631\u0648\u0631 \u062f\u0631\u0633\u0627\u0646 \u0628\u0627\u0632 "
                                + "\u0627\u0633\u062a \u0648\u0644\u06cc \u0647\u0645\u0647\u0654 "
                                + "\u062f\u0631\u06af\u0627\u0647\u200c\u0647\u0627\u06cc \u062f\u0631\u0633\u0627\u0646\u200c\u062f"
                                + "\u0633\u06a9 (" + Ports + ") \u0628\u0633\u062a\u0647\u200c\u0627\u0646\u062f\u061b "
                                + "\u06cc\u0639\u0646\u06cc \u0628\u0631\u0646\u0627\u0645\u0647\u200c\u0627\u06cc "
                                + "\u0631\u0648\u06cc \u0647\u0645\u06cc\u0646 \u0631\u0627\u06cc\u0627\u0646\u0647 "
                                + "\u0622\u0646\u200c\u0647\u0627 \u0631\u0627 \u0645\u06cc\u200c\u0628\u0646\u062f"
                                + "\u062f.")
                        + (suspects.Count > 0
                            ? " \u0639\u0627\u0645\u0644 \u0627\u062d\u062a\u0645\u0627\u0644\u06cc: "
                                + Names(suspects, 3) + "."
                            : "");
                case ReachBlock.NetworkPortFilter:
                    return "\u0639\u0644\u062a: \u062f\u0631\u06af\u0627\u0647\u200c\u0647\u0627\u06cc "
                        + "\u062f\u0631\u0633\u0627\u0646\u200c\u062f\u0633\u06a9 \u062f\u0631 \u0634\u0628\u06a9\u0647\u0654 "
                        + "\u0647\u0645\u06cc\u0646 \u0627\u06cc\u0646\u062a\u0631\u0646\u062a \u0628\u0633\u062a\u0647 "
                        + "\u0627\u0633\u062a (\u0645\u0648\u062f\u0645\u060c "
                        + "\u0641\u0627\u06cc\u0631\u0648\u0627\u0644 \u0634\u0628\u06a9\u0647\u0654 \u0645\u062d\u0644 "
                        + "\u06a9\u0627\u0631 \u06cc\u0627 \u0627\u06cc\u0646\u062a\u0631\u0646\u062a\u200c\u062f\u0647\u0646\u062f\u0647)\u060c "
                        + "\u0646\u0647 \u0631\u0648\u06cc \u0627\u06cc\u0646 \u0631\u0627\u06cc\u0627\u0646\u0647. "
                        + "\u062f\u0631\u06af\u0627\u0647 443 (HTTPS) \u0628\u0647 \u0647\u0645\u0627\u0646 "
                        + "\u0633\u0631\u0648\u0631 \u062f\u0631\u0633\u0627\u0646 \u0628\u0627\u0632 \u0627\u0633\u062a "
                        + "\u0648\u0644\u06cc \u062f\u0631\u06af\u0627\u0647\u200c\u0647\u0627\u06cc "
                        + Ports + " \u0628\u0633\u062a\u0647\u200c\u0627\u0646\u062f \u0648 \u0631\u0648\u06cc "
                        + "\u0627\u06cc\u0646 \u0631\u0627\u06cc\u0627\u0646\u0647 VPN\u060c "
                        + "\u067e\u0631\u0627\u06a9\u0633\u06cc \u06cc\u0627 \u0628\u0631\u0646\u0627\u0645\u0647\u0654 "
                        + "\u0627\u0645\u0646\u06cc\u062a\u06cc "
                        + "\u0641\u06cc\u0644\u062a\u0631\u06a9\u0646\u0646\u062f\u0647\u200c\u0627\u06cc پیدا نشد.";
                case ReachBlock.DataCenterBlocked:
                    return "\u0639\u0644\u062a: \u0627\u06cc\u0646 "
                        + "\u0627\u06cc\u0646\u062a\u0631\u0646\u062a \u0628\u0647 "
                        + "\u0633\u0631\u0648\u0631\u0647\u0627\u06cc "
                        + "\u062f\u0631\u0633\u0627\u0646 (203.0.113.0/24) "
                        + "\u0631\u0627\u0647 \u0646\u062f\u0627\u0631\u062f\u061b "
                        + "\u0633\u0627\u06cc\u062a dorsandesk.example \u0628\u0627\u0632 "
                        + "\u0645\u06cc\u200c\u0634\u0648\u062f \u0648\u0644\u06cc \u0647\u06cc\u0686 "
                        + "\u062f\u0631\u06af\u0627\u0647\u06cc \u0627\u0632 \u0633\u0631\u0648\u0631\u0647\u0627\u06cc"
                        + " \u062f\u0631\u0633\u0627\u0646\u060c \u062d\u062a\u06cc 443\u060c "
                        + "\u062c\u0648\u0627\u0628 \u0646\u0645\u06cc\u200c\u062f\u0647\u062f."
                        + (f.ActiveVpnProxy.Count > 0
                            ? " روی این رایانه روشن است: "
                                + Names(f.ActiveVpnProxy, 3) + "."
                            : " معمولاً از اینترنت\u200cدهنده یا مسیر شبکه است.");
                // NoInternet has two wordings: one for a machine that reaches the Internet only
                // through a proxy, which also shows the proxy text, and one for no connection at
                // all.
                case ReachBlock.NoInternet:
                    if (!ViaProxy(f))
                        return "علت: این رایانه به اینترنت وصل نیست؛ هیچ سایتی، حتی dorsandesk.example، باز نشد.";
                    return "علت: اینترنت این رایانه فقط از راه پراکسی است (" + f.Proxy
                        + ")؛ درسان\u200cدسک بدون پراکسی به سرور نمی\u200cرسد و هیچ سایتی هم مستقیم باز نشد.";
                case ReachBlock.ServerRefused:
                    return "سرورهای درسان اتصال را رد کردند (خطای 10061)؛ شبکه و این رایانه مشکلی ندارند و ایراد از سمت سرور است.";
                // None gives an empty paragraph; EvidenceText calls this only when a block is
                // known.
                default:
                    return "";
            }
        }

        /// <summary>The numbered steps the user can take for each block.</summary>
        internal static string Steps(
            ReachBlock b, LocalFilterFacts f)
        {
            f = f ?? new LocalFilterFacts();
            var suspects = f.Suspects;
            // This ports-and-range clause is shared by the LocalFilter, NetworkPortFilter and
            // NoInternet steps.
            const string outbound = "خروجی TCP و UDP به 203.0.113.0/24 روی درگاه\u200cهای "
                + Ports;
            switch (b)
            {
                // The first step names only suspects[0], the suspect that the evidence text lists as
                // most likely.
                case ReachBlock.LocalFilter:
                    return "\u06f1. "
                        + (suspects.Count > 0
                            ? "\u00ab" + suspects[0] + "\u00bb \u0631\u0627"
                                + " \u06cc\u06a9 \u0628\u0627\u0631 \u06a9\u0627\u0645\u0644 "
                                + "\u062e\u0627\u0645\u0648\u0634 \u06cc\u0627 \u0642\u0637\u0639 \u06a9\u0646\u06cc\u062f"
                            : "\u0622\u0646\u062a\u06cc\u200c"
                                + "\u0648\u06cc\u0631\u0648\u0633\u060c \u0641\u0627\u06cc\u0631\u0648\u0627\u0644 "
                                + "\u06cc\u0627 VPN \u0627\u06cc\u0646 "
                                + "\u0631\u0627\u06cc\u0627\u0646\u0647 \u0631\u0627"
                                + " \u06cc\u06a9 \u0628\u0627\u0631 \u06a9\u0627\u0645\u0644 "
                                + "\u062e\u0627\u0645\u0648\u0634 \u06a9\u0646\u06cc\u062f")
                        + " \u0648 "
                        + "\u062f\u0631\u0633\u0627\u0646\u200c\u062f"
                        + "\u0633\u06a9 \u0631\u0627 "
                        + "\u062f\u0648\u0628\u0627\u0631\u0647 "
                        + "\u0627\u0645\u062a\u062d\u0627\u0646 "
                        + "\u06a9\u0646\u06cc\u062f. "
                        + "\u06f2. \u0627\u06af\u0631 "
                        + "\u0648\u0635\u0644 \u0634\u062f\u060c "
                        + "\u062f\u0631 "
                        + "\u062a\u0646\u0638\u06cc\u0645\u0627\u062a "
                        + "\u0647\u0645\u0627\u0646 "
                        + "\u0628\u0631\u0646\u0627\u0645\u0647\u060c "
                        + "\u062f\u0631\u0633\u0627\u0646\u200c\u062f"
                        + "\u0633\u06a9 \u0631\u0627 "
                        + "\u00ab\u0645\u062c\u0627\u0632 / "
                        + "\u0627\u0633\u062a\u062b\u0646\u0627\u00bb "
                        + "\u06a9\u0646\u06cc\u062f (" + outbound
                        + ") \u0648 "
                        + "\u0628\u0631\u0646\u0627\u0645\u0647 "
                        + "\u0631\u0627 "
                        + "\u062f\u0648\u0628\u0627\u0631\u0647 "
                        + "\u0631\u0648\u0634\u0646 "
                        + "\u06a9\u0646\u06cc\u062f. "
                        + "\u06f3. \u0627\u06af\u0631 "
                        + "\u0648\u0635\u0644 \u0646\u0634\u062f\u060c "
                        + "\u0647\u0645\u06cc\u0646 \u0627\u0628\u0632\u0627\u0631 "
                        + "\u0631\u0627 \u062f\u0648\u0628\u0627\u0631\u0647 "
                        + "\u0627\u062c\u0631\u0627 \u06a9\u0646\u06cc\u062f "
                        + "\u0648 "
                        + "\u0628\u0633\u062a\u0647\u0654 "
                        + "\u06af\u0632\u0627\u0631\u0634 "
                        + "\u0631\u0627 "
                        + "\u0628\u0631\u0627\u06cc "
                        + "\u067e\u0634\u062a\u06cc\u0628\u0627\u0646\u06cc "
                        + "\u062f\u0631\u0633\u0627\u0646 "
                        + "\u0628\u0641\u0631\u0633\u062a\u06cc\u062f.";
                case ReachBlock.NetworkPortFilter:
                    return "\u06f1. \u06cc\u06a9 "
                        + "\u0628\u0627\u0631 "
                        + "\u0628\u0627 "
                        + "\u0627\u06cc\u0646\u062a\u0631\u0646\u062a "
                        + "\u062f\u06cc\u06af\u0631\u06cc (\u0645\u062b\u0644\u0627\u064b "
                        + "\u0627\u06cc\u0646\u062a\u0631\u0646\u062a "
                        + "\u06af\u0648\u0634\u06cc) "
                        + "\u0648\u0635\u0644 "
                        + "\u0634\u0648\u06cc\u062f "
                        + "\u0648 "
                        + "\u062f\u0631\u0633\u0627\u0646\u200c\u062f"
                        + "\u0633\u06a9 \u0631\u0627 "
                        + "\u0627\u0645\u062a\u062d\u0627\u0646 "
                        + "\u06a9\u0646\u06cc\u062f. "
                        + "\u06f2. \u0627\u06af\u0631 "
                        + "\u0628\u0627 "
                        + "\u0627\u06cc\u0646\u062a\u0631\u0646\u062a "
                        + "\u062f\u06cc\u06af\u0631 "
                        + "\u062f\u0631\u0633\u062a "
                        + "\u0634\u062f\u060c "
                        + "\u0627\u0632 "
                        + "\u0645\u0633\u0626\u0648\u0644 "
                        + "\u0634\u0628\u06a9\u0647 "
                        + "\u06cc\u0627 "
                        + "\u067e\u0634\u062a\u06cc\u0628\u0627\u0646\u06cc "
                        + "\u0627\u06cc\u0646\u062a\u0631\u0646\u062a"
                        + "\u200c\u062f\u0647\u0646\u062f\u0647 "
                        + "\u0628\u062e\u0648\u0627\u0647\u06cc\u062f "
                        + outbound + " "
                        + "\u0631\u0627 "
                        + "\u0628\u0627\u0632 "
                        + "\u06a9\u0646\u062f. "
                        + "\u06f3. "
                        + "\u0627\u06af\u0631 "
                        + "\u0628\u0627 "
                        + "\u0627\u06cc\u0646\u062a\u0631\u0646\u062a "
                        + "\u062f\u06cc\u06af\u0631 "
                        + "\u0647\u0645 "
                        + "\u0646\u0634\u062f\u060c "
                        + "\u0628\u0633\u062a\u0647\u0654 "
                        + "\u06af\u0632\u0627\u0631\u0634 "
                        + "\u0631\u0627 "
                        + "\u0628\u0631\u0627\u06cc "
                        + "\u067e\u0634\u062a\u06cc\u0628\u0627\u0646\u06cc "
                        + "\u062f\u0631\u0633\u0627\u0646 "
                        + "\u0628\u0641\u0631\u0633\u062a\u06cc\u062f.";
                case ReachBlock.DataCenterBlocked:
                    return "\u06f1. "
                        + (f.ActiveVpnProxy.Count > 0
                            ? "«" + f.ActiveVpnProxy[0] + "» را خاموش کنید"
                            : "اگر VPN یا فیلترشکن روشن است خاموشش کنید")
                        + " و دوباره امتحان کنید. "
                        + "\u06f2. \u06cc\u06a9 \u0628\u0627\u0631 "
                        + "\u0628\u0627 "
                        + "\u0627\u06cc\u0646\u062a\u0631\u0646\u062a "
                        + "\u062f\u06cc\u06af\u0631\u06cc "
                        + "(\u0645\u062b\u0644\u0627\u064b "
                        + "\u0627\u06cc\u0646\u062a\u0631\u0646\u062a "
                        + "\u06af\u0648\u0634\u06cc) "
                        + "\u0627\u0645\u062a\u062d\u0627\u0646 "
                        + "\u06a9\u0646\u06cc\u062f. "
                        + "\u06f3. \u0627\u06af\u0631 "
                        + "\u0628\u0627 "
                        + "\u0627\u06cc\u0646\u062a\u0631\u0646\u062a "
                        + "\u062f\u06cc\u06af\u0631 "
                        + "\u062f\u0631\u0633\u062a "
                        + "\u0634\u062f\u060c "
                        + "\u0645\u0634\u06a9\u0644 "
                        + "\u0627\u0632 "
                        + "\u0627\u06cc\u0646\u062a\u0631\u0646\u062a "
                        + "\u0641\u0639\u0644\u06cc "
                        + "\u0627\u0633\u062a\u061b "
                        + "\u0628\u0633\u062a\u0647\u0654 "
                        + "\u06af\u0632\u0627\u0631\u0634 "
                        + "\u0631\u0627 "
                        + "\u0628\u0631\u0627\u06cc "
                        + "\u067e\u0634\u062a\u06cc\u0628\u0627\u0646\u06cc "
                        + "\u062f\u0631\u0633\u0627\u0646 "
                        + "\u0628\u0641\u0631\u0633\u062a\u06cc\u062f "
                        + "\u062a\u0627 "
                        + "\u067e\u06cc\u06af\u06cc\u0631\u06cc "
                        + "\u0634\u0648\u062f.";
                case ReachBlock.NoInternet:
                    return "\u06f1. \u06a9\u0627\u0628\u0644 "
                        + "\u0634\u0628\u06a9\u0647 "
                        + "\u06cc\u0627 "
                        + "\u0648\u0627\u06cc\u200c"
                        + "\u0641\u0627\u06cc "
                        + "\u0631\u0627 "
                        + "\u0628\u0631\u0631\u0633\u06cc "
                        + "\u06a9\u0646\u06cc\u062f "
                        + "\u0648 "
                        + "\u06cc\u06a9 "
                        + "\u0633\u0627\u06cc\u062a "
                        + "\u0631\u0627 "
                        + "\u062f\u0631 "
                        + "\u0645\u0631\u0648\u0631\u06af\u0631 "
                        + "\u0628\u0627\u0632 "
                        + "\u06a9\u0646\u06cc\u062f. "
                        + "\u06f2. \u0645\u0648\u062f\u0645 "
                        + "\u0631\u0627 "
                        + "\u06cc\u06a9 "
                        + "\u0628\u0627\u0631 "
                        + "\u062e\u0627\u0645\u0648\u0634 "
                        + "\u0648 "
                        + "\u0631\u0648\u0634\u0646 "
                        + "\u06a9\u0646\u06cc\u062f. "
                        + "\u06f3. \u0648\u0642\u062a\u06cc "
                        + "\u0627\u06cc\u0646\u062a\u0631\u0646\u062a "
                        + "\u0648\u0635\u0644 "
                        + "\u0634\u062f\u060c "
                        + "\u0647\u0645\u06cc\u0646 "
                        + "\u0627\u0628\u0632\u0627\u0631 "
                        + "\u0631\u0627 "
                        + "\u062f\u0648\u0628\u0627\u0631\u0647 "
                        + "\u0627\u062c\u0631\u0627 "
                        + "\u06a9\u0646\u06cc\u062f."
                        + (ViaProxy(f)
                            ? " در شبکهٔ اداری، مسئول شبکه باید " + outbound
                                + " را بدون پراکسی باز کند."
                            : "");
                case ReachBlock.ServerRefused:
                    return "\u06f1. \u0686\u0646\u062f "
                        + "\u062f\u0642\u06cc\u0642\u0647 "
                        + "\u0628\u0639\u062f "
                        + "\u062f\u0648\u0628\u0627\u0631\u0647 "
                        + "\u0627\u0645\u062a\u062d\u0627\u0646 "
                        + "\u06a9\u0646\u06cc\u062f. "
                        + "\u06f2. \u0627\u06af\u0631 "
                        + "\u0627\u062f\u0627\u0645\u0647 "
                        + "\u062f\u0627\u0634\u062a\u060c "
                        + "\u0628\u0633\u062a\u0647\u0654 "
                        + "\u06af\u0632\u0627\u0631\u0634 "
                        + "\u0631\u0627 "
                        + "\u0628\u0631\u0627\u06cc "
                        + "\u067e\u0634\u062a\u06cc\u0628\u0627\u0646\u06cc "
                        + "\u062f\u0631\u0633\u0627\u0646 "
                        + "\u0628\u0641\u0631\u0633\u062a\u06cc\u062f؛ "
                        + "\u0644\u0627\u0632\u0645 "
                        + "\u0646\u06cc\u0633\u062a "
                        + "\u0686\u06cc\u0632\u06cc "
                        + "\u0631\u0627 "
                        + "\u0631\u0648\u06cc "
                        + "\u0627\u06cc\u0646 "
                        + "\u0631\u0627\u06cc\u0627\u0646\u0647 "
                        + "\u062a\u063a\u06cc\u06cc\u0631 "
                        + "\u062f\u0647\u06cc\u062f.";
                default:
                    return "";
            }
        }

        // ----- the closing verdict -------------------------------------------------

        /// <summary>
        /// The closing verdict. It names both 443 (HTTPS) and the remote-desktop ports, plus up to six
        /// likely blockers on this machine.
        /// </summary>
        internal static string VerdictLine(LocalFilterFacts f)
        {
            const string basis = "\u0646\u062a\u06cc\u062c\u0647: \u0641\u0642\u0637 "
                + "\u062f\u0631\u06af\u0627\u0647 443 (HTTPS) \u0628\u0647 "
                + "\u0633\u0631\u0648\u0631\u0647\u0627\u06cc "
                + "\u062f\u0631\u0633\u0627\u0646 \u0628\u0627\u0632 "
                + "\u0627\u0633\u062a \u0648 \u0647\u0645\u0647\u0654 "
                + "\u062f\u0631\u06af\u0627\u0647\u200c\u0647\u0627\u06cc "
                + "\u062f\u0631\u0633\u0627\u0646\u200c\u062f\u0633\u06a9 ("
                + "21116\u060c 21117\u060c 12116\u060c 22116) \u0628\u0633\u062a\u0647\u200c"
                + "\u0627\u0646\u062f \u2190 "
                + "\u0641\u06cc\u0644\u062a\u0631 "
                + "\u0631\u0648\u06cc "
                + "\u0647\u0645\u06cc\u0646 "
                + "\u0633\u06cc\u0633\u062a\u0645.";
            // A null f gives an empty list and so the wording for no known filtering software.
            var suspects = f == null ? new List<string>() : f.Suspects;
            return suspects.Count > 0
                ? basis + " \u0639\u0627\u0645\u0644 "
                    + "\u0627\u062d\u062a\u0645\u0627\u0644\u06cc "
                    + "\u0631\u0648\u06cc "
                    + "\u0627\u06cc\u0646 "
                    + "\u0631\u0627\u06cc\u0627\u0646\u0647: "
                    + string.Join("\u060c ",
                        suspects.Take(6).ToArray())
                    + "."
                : basis + " نرم\u200cافزار فیلترکنندهٔ شناخته\u200cشده\u200cای روی این رایانه پیدا نشد؛ اگر در آن هم نبود، فایروال مودم یا شبکهٔ محل همین درگاه\u200cها را بسته است.";
        }

        /// <summary>The one remedy that covers EITHER finding, since the classifier cannot name which one.</summary>
        internal static string VerdictSteps(LocalFilterFacts f)
        {
            const string remedy = "\u062f\u0631 \u0622\u0646\u062a\u06cc\u200c\u0648\u06cc\u0631\u0648\u0633 / "
                + "\u0641\u0627\u06cc\u0631\u0648\u0627\u0644 / VPN \u0627\u06cc\u0646 "
                + "\u0631\u0627\u06cc\u0627\u0646\u0647\u060c "
                + "\u062e\u0631\u0648\u062c\u06cc TCP \u0648 UDP "
                + "\u0628\u0631\u0646\u0627\u0645\u0647\u0654 "
                + "\u062f\u0631\u0633\u0627\u0646\u200c\u062f\u0633\u06a9 "
                + "\u0628\u0647 "
                + "203.0.113.0/24 "
                + "\u0631\u0648\u06cc "
                + "\u062f\u0631\u06af\u0627\u0647\u200c"
                + "\u0647\u0627\u06cc "
                + Ports + " \u0631\u0627 "
                + "\u0622\u0632\u0627\u062f "
                + "\u06a9\u0646\u06cc\u062f (\u06cc\u0627 "
                + "\u0645\u0648\u0642\u062a\u0627\u064b "
                + "\u0622\u0646 "
                + "\u0646\u0631\u0645"
                + "\u200c\u0627\u0641\u0632\u0627\u0631 "
                + "\u0631\u0627 "
                + "\u063a\u06cc\u0631\u0641\u0639\u0627\u0644 "
                + "\u06a9\u0646\u06cc\u062f "
                + "\u0648 "
                + "\u062f\u0648\u0628\u0627\u0631\u0647 "
                + "\u0627\u0645\u062a\u062d\u0627\u0646 "
                + "\u06a9\u0646\u06cc\u062f).";
            // The VPN/proxy sentence is added only when an active VPN or proxy was found.
            return f != null && f.ActiveVpnProxy.Count > 0
                ? remedy + " VPN / "
                    + "پراکسی روشن است: یک بار آن را خاموش کنید "
                    + "و دوباره امتحان کنید."
                : remedy;
        }

        // ----- which WFP providers belong to NO security suite --------------------

        /// <summary>
        /// True when a provider / callout / filter name is a built-in one that needs no warning: a
        /// Microsoft provider, a BFE / IPsec / WFP built-in, or a Windows service. The check is on the
        /// NAME and then the description, without the platform's own name, and a missing name counts
        /// as built-in.
        /// </summary>
        internal static bool IsMicrosoftWfp(string name, string description)
        {
            string n = (name ?? "").Trim();
            // A trimmed empty name counts as built-in, so nameless providers and callouts are
            // never reported.
            if (n.Length == 0) return true;
            if (MicrosoftWfp.IsMatch(n)) return true;
            // A description match alone is enough, but the platform's own name says nothing of the
            // vendor: a third-party provider's description names the platform it plugs into.
            return MicrosoftWfp.IsMatch(WfpPlatform.Replace(description ?? "", ""));
        }

        /// <summary>
        /// "microsoft" and "windows" match anywhere in the text; most other terms need word
        /// boundaries. "built-?in" matches both "builtin" and "built-in".
        /// </summary>
        private static readonly Regex MicrosoftWfp = new Regex(
            @"microsoft|windows|\bbuilt-?in\b|\bbfe\b|\bipsec\b|\bikeext\b|\bauthip\b|teredo"
            + @"|edge traversal|port scanning prevention|tcp ?chimney|\bmpssvc\b|\bwscsvc\b"
            + @"|\bdefender\b|hyper-?v|\bvmswitch\b|\bhttp\.sys\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private static readonly Regex WfpPlatform = new Regex(
            @"(?:microsoft\s+)?windows\s+filtering\s+platform",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Splits a `netsh wfp show filters` XML into the providers that are NOT Microsoft's, with the
        /// number of filters / callouts each one owns, the providers that are referenced but not listed,
        /// and the anonymous callouts that are not Microsoft's.
        /// </summary>
        internal static List<string> ThirdPartyProviders(TextReader xml)
        {
            // Keys are compared case-insensitively, so one provider key written in two cases is
            // counted as one provider.
            var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var microsoft = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var filters = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var callouts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var anonCallouts = new List<string>();

            // With DTDs prohibited, a DOCTYPE makes the reader throw XmlException, which the catch
            // below turns into a partial result. Skipping comments and whitespace leaves only
            // element text as Text nodes.
            var settings = new XmlReaderSettings {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                IgnoreComments = true,
                IgnoreWhitespace = true,
            };
            // section is never cleared on an end tag. It stays on the last of the five list tags
            // seen until the next one opens.
            string section = null;
            try
            {
                using (var r = XmlReader.Create(xml, settings))
                {
                    var stack = new List<string>();
                    string name = null, description = null, provider = null, providerKey = null;
                    while (r.Read())
                    {
                        if (r.NodeType == XmlNodeType.Element)
                        {
                            string tag = r.LocalName;
                            if (tag == "providers" || tag == "callouts" || tag == "filters"
                                || tag == "subLayers" || tag == "layers")
                                section = tag;
                            // Empty elements produce no EndElement, so pushing them would leave
                            // the stack one level too deep.
                            if (!r.IsEmptyElement) stack.Add(tag);
                            // An <item> counts as an entry only when its direct parent is the
                            // current section tag. An <item> nested deeper inside an entry neither
                            // resets nor ends the entry being collected.
                            if (tag == "item" && !r.IsEmptyElement && stack.Count >= 2
                                && stack[stack.Count - 2] == section)
                            {
                                // a fresh <item> must never inherit the previous one's fields
                                name = null; description = null; provider = null; providerKey = null;
                            }
                        }
                        else if (r.NodeType == XmlNodeType.Text && stack.Count >= 1)
                        {
                            // Text goes to a field by its element and that element's parent: name
                            // and description only under displayData, and providerKey only
                            // directly under item. In the providers section that providerKey is
                            // the provider's own key; in every other section it is the owning
                            // provider.
                            string tag = stack[stack.Count - 1];
                            string up = stack.Count >= 2 ? stack[stack.Count - 2] : "";
                            if (tag == "name" && up == "displayData") name = r.Value;
                            else if (tag == "description" && up == "displayData") description = r.Value;
                            else if (tag == "providerKey" && up == "item" && section != "providers") provider = r.Value.Trim();
                            else if (tag == "providerKey" && up == "item" && section == "providers") providerKey = r.Value.Trim();
                        }
                        else if (r.NodeType == XmlNodeType.EndElement)
                        {
                            string tag = r.LocalName;
                            // itemEnds must be computed before the pop below, because after
                            // RemoveAt the parent check would look one level too high and miss the
                            // entry's own end.
                            bool itemEnds = tag == "item" && stack.Count >= 2 && stack[stack.Count - 2] == section;
                            if (stack.Count > 0) stack.RemoveAt(stack.Count - 1);
                            if (!itemEnds) continue;
                            // A provider entry without its own key is dropped. A later entry with
                            // the same key overwrites the earlier name.
                            if (section == "providers" && providerKey != null)
                            {
                                names[providerKey] = (name ?? "").Trim();
                                // The key is still stored in names above, so the loop after
                                // parsing recognises it as a listed provider and does not report
                                // its filters as unknown.
                                if (IsMicrosoftWfp(name, description)) microsoft.Add(providerKey);
                            }
                            else if (section == "callouts" || section == "filters")
                            {
                                var map = section == "callouts" ? callouts : filters;
                                if (!string.IsNullOrEmpty(provider))
                                {
                                    // TryGetValue leaves n at 0 for a new key, so the first filter
                                    // or callout of a provider stores 1.
                                    int n;
                                    map.TryGetValue(provider, out n);
                                    map[provider] = n + 1;
                                }
                                else if (section == "callouts" && !IsMicrosoftWfp(name, description))
                                    // No providerKey means no provider row can describe it later.
                                    anonCallouts.Add((name ?? "").Trim() + " (callout)");
                            }
                        }
                    }
                }
            }
            catch (XmlException) { /* a half-written document gives whatever was read before it */ }

            var list = new List<string>();
            foreach (var kv in names)
            {
                // Example output line: "X (filters 12, callouts 3)". Counts use invariant digits,
                // and a provider that owns nothing shows 0 and 0.
                if (microsoft.Contains(kv.Key) || string.IsNullOrWhiteSpace(kv.Value)) continue;
                int f, c;
                callouts.TryGetValue(kv.Key, out c); filters.TryGetValue(kv.Key, out f);
                list.Add(kv.Value + " (filters " + f.ToString(CultureInfo.InvariantCulture)
                    + ", callouts " + c.ToString(CultureInfo.InvariantCulture) + ")");
            }
            // A callout or filter whose provider is not in providerData is reported by its key, once.
            foreach (string key in filters.Keys.Concat(callouts.Keys)
                .Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // Any key that has a provider row is skipped, even one flagged Microsoft or with a
                // blank name, so a built-in provider's filters never appear as an unknown
                // provider.
                if (names.ContainsKey(key)) continue;
                int c, f;
                callouts.TryGetValue(key, out c); filters.TryGetValue(key, out f);
                list.Add("unknown provider " + key + " (filters "
                    + f.ToString(CultureInfo.InvariantCulture) + ", callouts "
                    + c.ToString(CultureInfo.InvariantCulture) + ")");
            }
            // Keeps only anonymous callouts that have a name in front of the suffix.
            list.AddRange(anonCallouts.Where(o => o.Length > " (callout)".Length));
            // Duplicates are removed case-insensitively, so two anonymous callouts with the same
            // name are listed once.
            return list.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        // ----- a running VPN / proxy process --------------------------------------

        private static readonly Regex VpnProxy = new Regex(
            @"vpn|openvpn|wireguard|anyconnect|vpnagent|forticlient|fortitray|fortissl|globalprotect"
            + @"|pangps|pangpa|psiphon|v2ray|xray|clash|sing-?box|nekoray|nekobox|hiddify|outline|shadowsocks"
            + @"|ss-local|trojan|tor\.exe|\btor\b|proxifier|proxycap|freegate|ultrasurf|lantern"
            + @"|windscribe|nordvpn|expressvpn|protonvpn|surfshark|cyberghost|tunnelbear|hotspot ?shield|hss(?:wd|-)"
            + @"|cloudflare ?warp|warp-svc|zerotier|tailscale|hamachi|radmin ?vpn|softether|kerio|sophos ?connect"
            + @"|check ?point|tracsrvwrapper|zscaler|netskope|umbrella|privoxy|ccproxy|squid|3proxy|goproxy|v2rayn|\bss\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        // Windows' own remote-access and networking services are not VPN / proxy software.
        private static readonly Regex NotVpnProxy = new Regex(
            @"^(?:rasman|remoteaccess|sstpsvc|ikeext|policyagent|rasauto|winhttpautoproxysvc|iphlpsvc|wlansvc|dnscache|nla|netman)$"
            + @"|microsoft|windows",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>True when a service or executable name belongs to known VPN / proxy software, not Windows' own remote-access machinery.</summary>
        internal static bool VpnProxyName(string serviceOrExe, string displayName)
        {
            string s = (serviceOrExe ?? "").Trim();
            string d = (displayName ?? "").Trim();
            if (s.Length == 0 && d.Length == 0) return false;
            // The exclusion is checked first and against both names, so "Windows" or "Microsoft"
            // in either one vetoes a VPN match in the other. The service list is anchored and
            // matches only a whole trimmed name: "RasMan" is excluded, "RasMan2" is not.
            if (NotVpnProxy.IsMatch(s) || NotVpnProxy.IsMatch(d)) return false;
            return VpnProxy.IsMatch(s) || VpnProxy.IsMatch(d);
        }

        // ----- the named TCP targets the local-filter test actually connects to ---

        /// <summary>
        /// The 443 (HTTPS) ends the local-filter test connects to: the data-centre address by IP
        /// (no DNS involved) and the site's host names.
        /// </summary>
        internal static readonly string[] HttpsTargets = new string[] {
            "203.0.113.109:443", "api.dorsandesk.example:443", "dorsandesk.example:443" };

        // ----- which default routes are the ones the Internet would leave by ------

        /// <summary>
        /// The 0.0.0.0/0 routes of this machine. An active (non-persistent) route comes before a
        /// persistent one, and a lower metric before a higher one.
        /// </summary>
        internal static List<RouteEntry> DefaultRoutes(IEnumerable<RouteEntry> routes)
        {
            return (routes ?? new RouteEntry[0])
                .Where(r => r.Destination == "0.0.0.0" && r.Mask == "0.0.0.0")
                .OrderBy(r => r.Persistent ? 1 : 0)
                .ThenBy(r => r.Metric)
                .ToList();
        }

        // ----- the evidence text -----------------------------------------------------

        /// <summary>`onlyHttps` keeps the older two-argument callers behind the old wording.</summary>
        internal static string EvidenceText(LocalFilterFacts f, IEnumerable<RouteEntry> routes, bool onlyHttps)
        {
            // true maps to LocalFilter when the facts list a likely blocker, as in Classify, else to
            // NetworkPortFilter; false maps to None. There are no probes.
            return EvidenceText(f, routes, !onlyHttps ? ReachBlock.None
                : f.Suspects.Count > 0 ? ReachBlock.LocalFilter : ReachBlock.NetworkPortFilter, null);
        }

        /// <summary>
        /// The candidate order is never reinterpreted here. The attribution word at the end is ONLY the
        /// verdict already decided elsewhere — no probing of any kind, ever.
        /// </summary>
        internal static string EvidenceText(
            LocalFilterFacts f, IEnumerable<RouteEntry> routes, ReachBlock block,
            IList<ReachProbe> appProbes)
        {
            var sb = new StringBuilder();
            // The leading blank line separates this block from the report text before it.
            sb.AppendLine();
            sb.AppendLine("== this computer: what may filter MilelixDesk (3.5.7, "
                + f.Ms.ToString(CultureInfo.InvariantCulture) + " ms) ==");
            sb.AppendLine("HTTPS 443 to our sites: " + (f.Https.Count == 0
                ? "not tried" : string.Join("; ", f.Https.Select(p => p.Detail).ToArray())));
            // The verdict line is written only for a known block. Its LocalFilter wording depends
            // on appProbes, as in Finding.
            if (block != ReachBlock.None)
                sb.AppendLine("verdict: " + block + " \u2014 "
                    + Finding(block, f, appProbes ?? new ReachProbe[0]));
            sb.AppendLine("likely blockers (most likely first): "
                + (f.Suspects.Count == 0 ? "none" : string.Join("; ", f.Suspects.ToArray())));
            sb.AppendLine("antivirus / firewall (SecurityCenter2): "
                + (f.SecurityProducts.Count == 0 ? "none reported (or Windows Server)"
                    : string.Join("; ", f.SecurityProducts.ToArray())));
            // "not read" with the note is kept apart from "none", which means the list was read
            // and found empty.
            sb.AppendLine("third-party WFP providers: "
                + (!f.WfpRead ? "not read (" + f.WfpNote + ")"
                    : f.WfpProviders.Count == 0 ? "none" : string.Join("; ", f.WfpProviders.ToArray())));
            sb.AppendLine("VPN / proxy services running: "
                + (f.VpnProxyServices.Count == 0 ? "none" : string.Join("; ", f.VpnProxyServices.ToArray())));
            sb.AppendLine("VPN / proxy programs running: "
                + (f.VpnProxyPrograms.Count == 0 ? "none" : string.Join("; ", f.VpnProxyPrograms.ToArray())));
            sb.AppendLine("VPN / virtual adapters up: "
                + (f.VpnAdapters.Count == 0 ? "none" : string.Join("; ", f.VpnAdapters.ToArray())));
            // Installed VPN software without a tunnel is listed only when present, and is marked
            // as not counted.
            if (f.IdleVpnProxy.Count > 0)
                sb.AppendLine("VPN / proxy software installed, no tunnel up: "
                    + string.Join("; ", f.IdleVpnProxy.ToArray()) + " (not counted as a blocker)");
            sb.AppendLine("Windows proxy: " + f.Proxy);
            // The routes come out of DefaultRoutes already ordered, active and lowest metric
            // first.
            var defs = DefaultRoutes(routes);
            sb.AppendLine("default routes: " + (defs.Count == 0 ? "(none read)"
                : string.Join("; ", defs.Select(r => r.Text).ToArray())));
            return sb.ToString();
        }

    }
}
