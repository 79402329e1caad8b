/*
 * Exposes DSPModSave's save interface as a separate plugin, which the loader starts only when
 * DSPModSave is registered; each of the three calls goes straight to ModSaveBridge.
 */
using System.IO;
using BepInEx;
using crecheng.DSPModSave;

namespace StationAssistant
{
    // DSPModSave 调用的伴生插件: 没装 DSPModSave 时加载器直接跳过它。
    [BepInPlugin(ModSaveBridge.CompanionGuid, "Station Assistant ModSave", "0.1.8")]
    [BepInDependency(ModSaveBridge.DspModSaveGuid)]
    public class ModSaveCompanion : BaseUnityPlugin, IModCanSave
    {
        public void Export(BinaryWriter w)
        {
            ModSaveBridge.Export(w);
        }

        public void Import(BinaryReader r)
        {
            ModSaveBridge.Import(r);
        }

        public void IntoOtherSave()
        {
            ModSaveBridge.IntoOtherSave();
        }
    }
}
