using System.Linq;
using VelriRen.ChatOverhaul;
using VelriRen.Configuration;
using VelriRen.HallOfArms;
using VelriRen.Layout;
using VelriRen.Quests;
using VelriRen.Skin;
using VelriRen.Trading;
using VelriRen.UI;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace VelriRen
{
    /// <summary>
    /// Single plugin entry point. Builds the whole customization (layout, bars, window
    /// frames, skins, chat, trading, quests, hall of arms).
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency("MarketplaceAndServerNPCs", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGUID = "weldevex.VikingOS";
        public const string PluginName = "VikingOS";
        public const string PluginVersion = "0.11.0";

        public static Plugin Instance;
        public static BepInEx.Logging.ManualLogSource Log;

        private readonly Harmony _harmony = new Harmony(PluginGUID);

        private static readonly System.Type[] PatchTypes =
        {
            typeof(SessionState.LifecyclePatch),
            typeof(SharedUI.UIFocus.UIFocusPatch),

            typeof(ChatMessagePatch),
            typeof(AlwaysShoutPatch),

            // RPC registration runs on both server and client.
            typeof(ItemShareRpc.RegisterPatch),
            typeof(GifShareRpc.RegisterPatch),
            typeof(TradeRpc.RegisterPatch),
            typeof(ChatRelay.RoutedRpcPatch),
            typeof(EmoteLibrary.SessionPatch),
        };

        // ---- Client-only Harmony patches ---------------------------------
        // Everything that alters LOCAL PLAYER PRESENTATION is gated behind
        // HasUI (see RunMode), so a dedicated server never paints UI.
        private static readonly System.Type[] UiPatchTypes =
        {
            typeof(LayoutBars),
            typeof(EmoteRenderer.ChatHookPatch),
            typeof(ChatWindowFix),
            typeof(ChatOverhaulWindow.DropOutsidePatch),
            typeof(WhisperRpc.RegisterPatch),
            typeof(ChatCommands.InputTextPatch),
            typeof(PanelTheme),
            typeof(QuestWindows.MenuShowPatch),
            typeof(MinimapSkin),
            typeof(ArmsPatches),
            typeof(ExtraUtility),
            typeof(HallOfArmsPanel),
            typeof(Wardrobe),
            typeof(QuickBar),
        };

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            // Files written under an earlier name move first; when the config file moved,
            // the config is reloaded so everything below reads it.
            if (ModPaths.MigrateLegacyNames()) Config.Reload();

            // Must run after the migration and reload, so settings come from the migrated file
            // rather than defaults.
            ConfigManager.Init(Config);

            Log.LogInfo("Running as " + RunMode.Describe() + ".");

            // Without a UI there is no local player to latch on, so latch now.
            if (!RunMode.HasUI) ChatFeatures.LatchForSession();

            // The layout engine exists only with a UI, so LateUpdate and OnGUI below return early
            // on a server.
            if (RunMode.HasUI) LayoutEngine.Init();

            Diagnostics.RegisterConsoleCommand();

            EmoteLibrary.Init();
            ChatRelay.Init();

            // Patching comes after EmoteLibrary and ChatRelay are initialised, so patched methods
            // never run against uninitialised state.
            ApplyPatches();
            Compat.KgChatOverride.Apply(_harmony);
            Log.LogInfo("VikingOS v" + PluginVersion + " loaded successfully.");
        }

        private void ApplyPatches()
        {
            // A server applies only the shared patches. A client applies those first, then the UI
            // patches.
            System.Type[] types = RunMode.HasUI
                ? PatchTypes.Concat(UiPatchTypes).ToArray()
                : PatchTypes;
            foreach (System.Type type in types)
            {
                // Each type is patched on its own, so one failing patch disables only its own
                // feature instead of aborting the rest of the list.
                try
                {
                    _harmony.PatchAll(type);
                    // ChatMessagePatch never gets a "patched" health entry here, though a failure
                    // is still recorded.
                    if (type != typeof(ChatMessagePatch))
                        Diagnostics.Health(type.Name, true, "patched");
                }
                catch (System.Exception ex)
                {
                    Diagnostics.Health(type.Name, false,
                        "failed to patch, related features are disabled. Reason: " + ex.Message);
                    Log.LogError(ex.ToString());
                }
            }
        }

        private void Update()
        {
            // Chat pump runs under either mode.
            ChatRelay.Pump();
            TradeRpc.Tick();
            // Everything below is UI or local-player work and never runs on a dedicated server.
            // ChatRelay and TradeRpc above run in both modes.
            if (!RunMode.HasUI) return;

            EmojiPicker.Watchdog();
            GifPicker.Watchdog();
            GifMedia.Pump();
            ChatOverhaulWindow.PumpInputClaim();
            TradeWindow.PumpInputClaim();
            QuestWindows.Tick();
            QuestWindows.PumpInputClaim();
            MoongatePins.Tick();

            // Hall of Arms resolution + regen are time-driven and must not depend on
            // OnGUI firing.
            ArmsEngine.Tick();
            QuickSlots.Tick();
            HallOfArmsWindow.Tick();

            // Pump the emote-enabled chat only while it is in use.
            if (ChatFeatures.Enabled)
            {
                ChatOverhaulWindow.Tick();
                GifPicker.Tick();
            }

            // Runs after the chat and pickers have ticked for this frame.
            LayoutEditor.Tick();
        }

        private void LateUpdate()
        {
            if (!RunMode.HasUI) return;

            // Applied here, after the game's own updates for the frame.
            StatusEffectNames.LateUpdate();
            LayoutEngine.LateUpdate();
            PaperdollSkin.LateUpdate();
            HallOfArmsPanel.LateUpdate();
            AzuNorseSkin.LateUpdate();
            QuickBar.LateUpdate();
        }

        private void OnGUI()
        {
            if (!RunMode.HasUI) return;

            // Polled before anything is drawn, so every draw call this frame sees the same state.
            IxtalixMode.Poll();

            // Draw order sets stacking: later calls paint over earlier ones, so panels sit beneath
            // the chat, trade and quest windows and the layout editor.
            PanelFrame.Draw();

            HudWidgets.Draw();

            MinimapSkin.OnGUI();

            if (ChatFeatures.Enabled)
            {
                ChatOverhaulWindow.Draw();
            }

            TradeWindow.Draw();

            QuestWindows.Draw();

            LayoutEditor.Draw();

            // The fresh-layout question is drawn LAST, so it stays on top of the editor
            // toolbar and the chat.
            ShippedLayoutPrompt.Draw();
        }
    }
}
