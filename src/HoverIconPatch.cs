/*
 * Enlarges an entity brief info panel's icon array to 32 before its create and update steps run.
 * Grow clones the first non-null icon under the same parent for each added entry and hides the
 * clone; e.g. 8 icons gain 24 clones. Arrays already at 32 or more are left alone. If every entry
 * is null, the array is still lengthened and the added entries stay null.
 */
using CatAPI;
using HarmonyLib;
using UnityEngine;

namespace StationAssistant
{
    [HarmonyPatch]
    public static class HoverIconPatch
    {
        private const int MaxIconCount = 32;

        /// <summary>
        /// Static, so the size change is logged once per run, not once per panel.
        /// </summary>
        private static bool logged;

        [HarmonyPrefix]
        [HarmonyPatch(typeof(UIEntityBriefInfo), "_OnCreate")]
        [Guard("69d3bf097eb80ed0")]
        public static void OnCreate_Prefix(UIEntityBriefInfo __instance)
        {
            Grow(__instance);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(UIEntityBriefInfo), "_OnUpdate")]
        [Guard("a72ad04c70fde856")]
        public static void OnUpdate_Prefix(UIEntityBriefInfo __instance)
        {
            Grow(__instance);
        }

        private static void Grow(UIEntityBriefInfo info)
        {
            if (info?.icons == null || info.icons.Length >= MaxIconCount)
            {
                return;
            }

            UIIconCountInc template = null;
            for (int i = 0; i < info.icons.Length; i++)
            {
                if (info.icons[i] != null)
                {
                    template = info.icons[i];
                    break;
                }
            }

            int originalCount = info.icons.Length;
            System.Array.Resize(ref info.icons, MaxIconCount);
            if (template == null)
            {
                return;
            }
            for (int i = originalCount; i < info.icons.Length; i++)
            {
                UIIconCountInc icon = Object.Instantiate(template, template.transform.parent);
                icon.visible = false;
                info.icons[i] = icon;
            }
            if (!logged)
            {
                logged = true;
                Plugin.Log.LogInfo($"悬停图标 {originalCount} → {info.icons.Length}");
            }
        }
    }
}
