/*
 * Gathers local-filter findings (security products, WFP providers, VPN or proxy services, programs
 * and adapters, the proxy setting and HTTPS probes) and derives reporting lists from them. VPN or
 * proxy software counts as active only when a VPN adapter is listed; otherwise its programs and
 * services are reported as idle. Suspects merges the active items, security products and any WFP
 * providers not matched to a product by brand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace PrilaVia {
    // ---- local-filter reads -------------------------------------------------------------
    internal sealed class LocalFilterFacts {
        internal bool WfpRead; internal long Ms;
        internal List<string> SecurityProducts = new List<string>();
        internal List<string> WfpProviders = new List<string>();
        internal string WfpNote = "";
        internal List<string> VpnProxyServices = new List<string>();
        internal List<string> VpnProxyPrograms = new List<string>();
        internal List<string> VpnAdapters = new List<string>();
        internal string Proxy = "";
        internal List<ReachProbe> Https = new List<ReachProbe>();
        /// <summary>
        /// Only the five name lists count; Proxy and Https are ignored.
        /// </summary>
        internal bool AnyLocalFilter { get { return SecurityProducts.Count > 0 || WfpProviders.Count > 0 || VpnProxyServices.Count > 0 || VpnProxyPrograms.Count > 0 || VpnAdapters.Count > 0; } }
        internal List<string> ActiveVpnProxy {
            get {
                var all = new List<string>(VpnAdapters);
                if (VpnAdapters.Count > 0) { all.AddRange(VpnProxyPrograms); all.AddRange(VpnProxyServices); }
                // A manual proxy is active even with no VPN adapter, so it is checked separately.
                if ((Proxy ?? "").StartsWith("manual proxy", StringComparison.OrdinalIgnoreCase)) all.Add("پراکسی دستی ویندوز");
                return Clean(all);
            }
        }
        internal List<string> IdleVpnProxy {
            get { return VpnAdapters.Count > 0 ? new List<string>() : Clean(VpnProxyPrograms.Concat(VpnProxyServices)); }
        }
        internal List<string> Suspects {
            get {
                var all = new List<string>(ActiveVpnProxy);
                all.AddRange(SecurityProducts);
                // a WFP provider of the same brand as a security product is that same product
                foreach (string p in WfpProviders.Select(p => Regex.Replace(p, @"\s*\((?:filters|callout).*\)\s*$", "")))
                {
                    // The parenthesised suffix is already stripped, so "Acme (filters: 3)" yields
                    // "Acme".
                    string first = FirstWord(p);
                    // First words under three characters are never matched, so such providers are
                    // always kept.
                    if (first.Length < 3 || !SecurityProducts.Any(s => FirstWord(s).Equals(first, StringComparison.OrdinalIgnoreCase))) all.Add(p);
                }
                return Clean(all);
            }
        }
        /// <summary>
        /// Returns the first run of ASCII letters or digits, or an empty string if there is none.
        /// </summary>
        private static string FirstWord(string s) { var m = Regex.Match(s ?? "", "[A-Za-z0-9]+"); return m.Success ? m.Value : ""; }
        /// <summary>
        /// Drops blank entries and trims the rest. Case-insensitive duplicates are removed, keeping
        /// the first occurrence.
        /// </summary>
        private static List<string> Clean(IEnumerable<string> list) { return list.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList(); }
    }
}
