// Stand-in for DSPModSave, the mod that keeps other plugins' data beside the game's save: the
// interface it calls on each plugin that implements it.
using System.IO;

namespace crecheng.DSPModSave
{
    public interface IModCanSave
    {
        void Export(BinaryWriter w);
        void Import(BinaryReader r);
        void IntoOtherSave();
    }
}
