/*
 * Refreshes the quota monitor on demand by calling the game's
 * TimeOfDay.UpdateProfitQuotaCurrentTime through reflection, looking the method up once and
 * caching it. RefreshAfterSale is a coroutine that polls the sell desk every half second until its
 * counter is empty and no grab animation is running, then waits a little longer and calls Refresh.
 * Refresh returns whether the call ran and logs problems instead of throwing.
 */
using System;
using System.Collections;
using System.Reflection;
using UnityEngine;

namespace LocalDeposit
{
    // Rebuilds the quota monitor without waiting for the game's timer tick.
    internal static class QuotaMonitor
    {
        private static MethodInfo update;
        /// <summary>
        /// Limits the "not found" warning to once per process, so repeated sales do not flood the
        /// log.
        /// </summary>
        private static bool missingLogged;

        internal static bool Refresh(string reason)
        {
            try
            {
                var time = TimeOfDay.Instance;
                if (time == null) { return false; }
                if (update == null)
                {
                    // If this lookup fails, update stays null and the lookup runs again on the
                    // next call.
                    update = typeof(TimeOfDay).GetMethod("UpdateProfitQuotaCurrentTime",
                        BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance,
                        null, Type.EmptyTypes, null);
                }
                if (update == null)
                {
                    if (!missingLogged)
                    {
                        missingLogged = true;
                        Plugin.Log.LogWarning("TimeOfDay.UpdateProfitQuotaCurrentTime was not found:"
                            + " the quota monitor is not refreshed after /sell.");
                    }
                    return false;
                }
                update.Invoke(time, null);
                Plugin.Log.LogInfo("Quota monitor refreshed (" + reason + "): "
                    + time.quotaFulfilled + "/" + time.profitQuota + ".");
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Quota monitor refresh failed: " + ex.Message);
                return false;
            }
        }

        // Waits until the counter is empty, then refreshes once, so the monitor
        // shows the final value.
        internal static IEnumerator RefreshAfterSale(DepositItemsDesk desk)
        {
            // 240 polls × 0.5 s = 120 s before the refresh runs anyway.
            const int max = 240; // two minutes, just to stop a stuck queue
            for (int i = 0; i < max; i++)
            {
                yield return new WaitForSeconds(0.5f);
                bool busy;
                // A null desk, or any exception while reading it, counts as not busy, so the loop
                // ends and the refresh still happens.
                try { busy = desk != null && (desk.itemsOnCounter.Count > 0 || desk.inGrabbingObjectsAnimation); }
                catch { busy = false; }
                if (!busy) { break; }
            }
            yield return new WaitForSeconds(1.5f); // let the vanilla callbacks run first
            Refresh("after /sell");
        }
    }
}
