/*
 * Runs repair offers one after another without intermediate prompts and returns the ones that
 * completed.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PrilaVia
{
    internal static class FreshRepairQueue
    {
        /// <summary>
        /// پیشنهادها را پشت‌سرهم و بدون هیچ پرسش میانی اجرا می‌کند و ایراد هر مورد
        /// را جداگانه ثبت می‌کند.
        /// </summary>
        internal static async Task<List<FreshRepairOffer>> Run(
            IList<FreshRepairOffer> offers,
            Func<bool> current,
            Func<FreshRepairOffer, Task> execute,
            Action<FreshRepairOffer, Exception> failed)
        {
            List<FreshRepairOffer> done = new List<FreshRepairOffer>();
            foreach (FreshRepairOffer offer in offers)
            {
                // current is checked before each offer; once it returns false, all remaining
                // offers are abandoned.
                if (!current())
                {
                    break;
                }
                if (!offer.Automatic)
                {
                    continue;
                }
                try
                {
                    await execute(offer);
                    done.Add(offer);
                }
                catch (Exception ex)
                {
                    // A failure is reported through the callback and the loop moves on. Failed and
                    // non-Automatic offers are both left out of the returned list.
                    failed(offer, ex);
                }
            }
            return done;
        }
    }
}
