using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using StationAssistant;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StationAssistant.Tests
{
    /// <summary>The host's part: the plugin loads once through the chainloader, with DSPModSave
    /// installed, and frames run through preload and the main menu.</summary>
    public abstract class HostTest
    {
        private static bool started;

        protected HostTest()
        {
            if (started) return;
            started = true;
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "station-assistant-" + Guid.NewGuid().ToString("N"));
            Chainloader.PluginInfos[ModSaveBridge.DspModSaveGuid] = new PluginInfo
            {
                Metadata = new BepInPlugin(ModSaveBridge.DspModSaveGuid, "DSPModSave", "1.0.0")
            };
            Chainloader.Load(typeof(Plugin).Assembly);
            Frames.Step();
            VFPreload.done = true;
            VFPreload.InvokeOnLoadWorkEnded();
            for (var i = 0; i < 3; i++) Frames.Step();
        }

        /// <summary>A new one-planet game, with the feature switches back at their defaults.</summary>
        protected static PlanetFactory NewGame()
        {
            Treat.ExpandOnBuild(false);
            Treat.ExpandOnOpen(false);
            Treat.ManualSlotButton(true);
            Treat.ControlPanelScroll(true);
            Localization.isZHCN = false;
            GameMain.NewGame(1);
            return GameMain.data.factories[0];
        }

        protected static StationComponent Build(PlanetFactory factory, int model)
        {
            return factory.transport.stationPool[factory.entityPool[factory.BuildEntity(model)].stationId];
        }

        /// <summary>An interstellar tower grown on build to the given count.</summary>
        protected static StationComponent Tower(PlanetFactory factory, int slots)
        {
            Treat.ExpandOnBuild(true);
            Treat.AutoStellarSlots(slots);
            var station = Build(factory, 2);
            Treat.ExpandOnBuild(false);
            return station;
        }
    }
}
