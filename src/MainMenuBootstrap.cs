/*
 * Waits for the game's preload to finish, then asks ConflictStartup whether the mod's features may
 * be enabled. Init must supply the host plugin first; without it, both hooks do nothing. The
 * preload hook starts the wait only once, while the UI root hook may start it on every open during
 * the menu demo. The coroutine waits for VFPreload.done plus one frame before calling
 * OnMainMenuReady.
 */
using System.Collections;
using BepInEx;
using CatAPI;
using HarmonyLib;
using UnityEngine;

namespace StationAssistant
{
    [HarmonyPatch]
    internal static class MainMenuBootstrap
    {
        private static BaseUnityPlugin host;
        private static bool preloadHookFired;

        internal static void Init(BaseUnityPlugin pluginHost)
        {
            MainMenuBootstrap.host = pluginHost;
        }

        [HarmonyPatch(typeof(VFPreload), nameof(VFPreload.InvokeOnLoadWorkEnded))]
        [HarmonyPriority(Priority.Last)]
        [Guard("4185730b6448e635")]
        [HarmonyPostfix]
        public static void InvokeOnLoadWorkEnded_Postfix()
        {
            if (preloadHookFired || host == null)
            {
                return;
            }

            preloadHookFired = true;
            host.StartCoroutine(AfterPreloadSplash());
        }

        [HarmonyPatch(typeof(UIRoot), "_OnOpen")]
        [HarmonyPriority(Priority.Last)]
        [Guard("05fc7f22583910d4")]
        [HarmonyPostfix]
        public static void UIRoot_OnOpen_Postfix()
        {
            if (!DSPGame.IsMenuDemo || host == null)
            {
                return;
            }

            host.StartCoroutine(AfterPreloadSplash());
        }

        private static IEnumerator AfterPreloadSplash()
        {
            if (!VFPreload.done)
            {
                yield return new WaitUntil(() => VFPreload.done);
            }
            yield return null;
            ConflictStartup.OnMainMenuReady();
        }
    }

    internal static class FeatureStartup
    {
        private static bool featuresEnabled;

        internal static void EnableFeatures()
        {
            // This can be reached many times; patches are applied at most once and never while
            // blocked.
            if (featuresEnabled || ConflictStartup.Blocked)
            {
                return;
            }
            featuresEnabled = true;
            Plugin.Instance.ApplyPatches();
        }
    }
}
