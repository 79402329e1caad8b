/*
 * Awake binds the settings, applies CatFeature, patches only MainMenuBootstrap and starts the
 * conflict scan. The feature patch classes are applied later by ApplyPatches, which reuses the
 * Harmony instance that Awake created under the plugin GUID.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace StationAssistant
{
    [BepInPlugin(Guid, "Station Assistant", "0.1.8")]
    public class Plugin : BaseUnityPlugin
    {
        internal const string Guid = "com.jalnomex.dsp.stationassistant";

        internal static ManualLogSource Log;
        internal static Plugin Instance;

        private Harmony harmony;

        private void Awake()
        {
            Log = Logger;
            Instance = this;
            Settings.Bind(Config);
            CatFeature.Apply();
            MainMenuBootstrap.Init(this);
            // ApplyPatches patches through this same instance, so it must not run before Awake has
            // set it.
            harmony = new Harmony(Guid);
            harmony.CreateClassProcessor(typeof(MainMenuBootstrap)).Patch();
            ConflictStartup.BeginScan(this);
        }

        /// <summary>The feature patches; FeatureStartup calls this once, after the conflict check.</summary>
        internal void ApplyPatches()
        {
            foreach (Type type in new[]
            {
                typeof(StationExpandPatch), typeof(StationLogicPatch), typeof(DuplicateItemPatch),
                typeof(HoverIconPatch), typeof(ControlPanelStoragePaging), typeof(ModSaveBridge),
                typeof(StationWindowPatch)
            })
            {
                harmony.CreateClassProcessor(type).Patch();
            }
        }
    }
}
