/*
 * Holds the mod's decision on whether a conflicting LogisticsStationSlots plugin blocks it.
 * BeginScan starts a coroutine on the host that waits one frame, then records the scan and logs an
 * error if there is a conflict. OnMainMenuReady runs the scan itself if that has not happened, and
 * enables features only when no conflict is found. Once Blocked is true, nothing here sets it
 * back.
 */
using System.Collections;
using BepInEx;

namespace StationAssistant
{
    internal static class ConflictStartup
    {
        internal static bool Blocked { get; private set; }
        internal static bool ScanComplete { get; private set; }

        internal static void BeginScan(BaseUnityPlugin host)
        {
            host.StartCoroutine(ScanAfterChainloader());
        }

        private static IEnumerator ScanAfterChainloader()
        {
            yield return null;
            ScanComplete = true;
            Blocked = LogisticsStationSlotsConflict.IsPresent();

            if (Blocked)
            {
                Plugin.Log?.LogError(LogisticsStationSlotsConflict.GetErrorMessage());
            }
        }

        internal static void OnMainMenuReady()
        {
            if (!ScanComplete)
            {
                Blocked = LogisticsStationSlotsConflict.IsPresent();
                ScanComplete = true;
            }

            // Presence is checked again even after a clean scan, so a conflict found later still
            // blocks.
            if (Blocked || LogisticsStationSlotsConflict.IsPresent())
            {
                Blocked = true;
                Plugin.Log?.LogError(LogisticsStationSlotsConflict.GetErrorMessage());
                return;
            }

            FeatureStartup.EnableFeatures();
        }
    }
}
