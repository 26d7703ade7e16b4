/*
 * Turns running byte counts from a download into throttled reports of a percent and a text line
 * with megabytes and, after the first second, speed.
 */
using System;
using System.Diagnostics;

namespace PrilaVia
{
    internal sealed class MilelixDownloadProgress
    {
        private readonly Action<int, string> report;
        private readonly Func<long> elapsed;
        /// <summary>
        /// Starts at -250 so the very first call passes the 250 ms throttle even when elapsed time
        /// is still 0.
        /// </summary>
        private long last = -250;

        internal MilelixDownloadProgress(Action<int, string> report, Func<long> elapsed = null)
        {
            this.report = report;
            Stopwatch clock = Stopwatch.StartNew();
            this.elapsed = elapsed ?? (() => clock.ElapsedMilliseconds);
        }

        internal void Update(long bytes, long expected, bool finished)
        {
            if (report == null) return;
            long now = elapsed();
            // Non-final updates within 250 ms of the last report are dropped; the finished update
            // always goes through.
            if (!finished && now - last < 250) return;
            last = now;
            double mb = bytes / 1048576.0;
            double speed = now > 0 ? mb * 1000.0 / now : 0;
            string total = expected > 0 ? " از " + (expected / 1048576.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) : "";
            // A known size maps to 5..45: 30 MB of 60 MB gives 5 + 40*30/60 = 25. An unknown size
            // reports 20 while running and 45 when finished.
            report(expected > 0 ? 5 + (int)Math.Min(40, 40L * bytes / expected) : (finished ? 45 : 20),
                "دریافت فایل: " + mb.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + total + " MB" + (now >= 1000 ? "  |  " + speed.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " MB/s" : ""));
        }
    }
}
