/*
 * Detects the LogisticsStationSlots plugin among the plugins loaded by the BepInEx chainloader,
 * and supplies the English and Chinese error text shown when it is found. A direct GUID lookup is
 * tried first, then every loaded plugin is checked by name and by GUID.
 */
using System;
using BepInEx.Bootstrap;

namespace StationAssistant
{
    internal static class LogisticsStationSlotsConflict
    {
        internal const string Guid = "local.logisticsstationslots";

        internal static bool IsPresent()
        {
            if (Chainloader.PluginInfos.ContainsKey(Guid))
            {
                return true;
            }

            // The name must match exactly, ignoring case; the GUID only needs to contain the text
            // anywhere, ignoring case.
            foreach (var info in Chainloader.PluginInfos.Values)
            {
                if (info.Metadata.Name.Equals("LogisticsStationSlots", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
                if (info.Metadata.GUID.IndexOf("logisticsstationslots", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        internal static string GetErrorMessage()
        {
            return
                "Could not load [Station Assistant 0.1.8] because it is incompatible with " +
                "LogisticsStationSlots (local.logisticsstationslots). This mod has been disabled; " +
                "uninstall one of them.\n\n" +
                "无法加载 [Station Assistant 0.1.8]，因其与 LogisticsStationSlots（local.logisticsstationslots）不兼容。" +
                "本 mod 已停用，请卸载其中一个。";
        }
    }
}
