// An example caller of the VikingSlots API (src/VikingSlots.cs), not a stand-in: another mod's plug-in that, once
// VikingSlots.Ready, registers a torch slot of its own in the Hall of Arms and logs what is in it on every change.
using BepInEx;
using VelriRen;

namespace SlotsExample
{
    [BepInPlugin("example.SlotsExample", "SlotsExample", "1.0.0")]
    [BepInDependency(Plugin.PluginGUID)]
    public class SlotsExamplePlugin : BaseUnityPlugin
    {
        private const string Key = "example.torch";
        private bool _registered;

        private void Update()
        {
            if (_registered || !VikingSlots.Ready) return;
            _registered = true;
            VikingSlots.RegisterSlot("SlotsExample", Key, "Torch", new[] { "Torch" }, "gear", "Satchel", "ᛏ");
            VikingSlots.Changed += () => Logger.LogInfo(Key + " holds " + (VikingSlots.GetItemPrefab(Key) ?? "nothing"));
        }
    }
}
