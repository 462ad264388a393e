/*
 * Binds every setting of the mod to the BepInEx config file and keeps the resulting entries in
 * static fields that the rest of the code reads. Init must run once before any of those fields is
 * used. It first scans the raw file text into a section/key dictionary, then binds each entry,
 * using Legacy to turn a value found under an older section or key name into the new entry's
 * default, and finally drops that dictionary. Entries that decide what every player gets are bound
 * through BindServerOwned and added to the one ConfigSync, whose lock entry is bound first; the
 * rest belong to each machine alone. Several entries hook SettingChanged so that edits reach the
 * panel theme, chat window and layout engine while the game runs, and ApplyTheme gathers the theme
 * entries into a ThemeOptions value and passes it to GiltFrameTheme.EnsureBuilt.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ServerSync;
using SharedUI;
using UnityEngine;
using VelriRen.UI;
using System.IO;
using System;
using System.Collections.Generic;
using VelriRen.Layout;
using VelriRen.ChatOverhaul;
using VelriRen.Skin;
using VelriRen.HallOfArms;
using HarmonyLib;

namespace VelriRen.Configuration
{
    /// <summary>
    /// Static holder with no instances, so every entry field below stays null until Init has run.
    /// That is why ApplyTheme guards most of its reads with null checks and falls back to
    /// ThemeOptions defaults for any entry that is not bound yet.
    /// </summary>
    public static class ConfigManager
    {
        /// <summary>
        /// BepInEx stores an enum entry by member name, so renaming a member changes the text a
        /// saved file must contain to keep its value. Init binds this with a default of Top, unless
        /// the older 3 - Chat key held a name that still converts.
        /// </summary>
        public enum ChatStripPlacement
        {
            Side,
            Top,
            Bottom,
        }

        /// <summary>
        /// Only ever bound through BindServerOwned, so the server's choice reaches every client.
        /// Init's default is High, and the member names are what the config file stores.
        /// </summary>
        public enum GifContentFilter
        {
            Low,
            Medium,
            High,
        }

        // Server-owned, enforced on every client (see BindServerOwned).
        private static readonly ConfigSync configSync = new ConfigSync("weldevex.VikingOS")
        {
            DisplayName = "VikingOS",
            CurrentVersion = "0.11.0",
            MinimumRequiredVersion = MinimumClientVersion,
            ModRequired = true
        };

        /// <summary>
        /// A const is substituted at compile time, so the configSync initializer above can read it
        /// even though it is declared further down. As written it matches CurrentVersion, so the
        /// version a client reports must be at least the one this build carries.
        /// </summary>
        private const string MinimumClientVersion = "0.11.0";
        /// <summary>
        /// The ServerSync lock switch. It is bound and registered first in Init, and while true a
        /// client cannot change the entries registered through BindServerOwned on its own.
        /// </summary>
        public static ConfigEntry<bool> serverConfigLocked;
        public static ConfigEntry<bool> shareEmotes;
        public static ConfigEntry<bool> goldTheme;
        public static ConfigEntry<bool> themePanels;
        public static ConfigEntry<bool> giltFrames;
        internal static ConfigEntry<SharedUI.FrameStyle> frameStyle;
        internal static ConfigEntry<UoArtSkinMode> uoArtSkin;
        internal static ConfigEntry<ArmsEngineMode> hallOfArmsEngine;
        internal static ConfigEntry<bool> hallOfArmsExtraUtility;
        /// <summary>
        /// Holds three entries, one per quick slot, filled by the loop in Init. Index i is the
        /// entry named Quick Slot i+1 Key, so index 0 is Quick Slot 1 Key.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut>[] hallOfArmsQuickKeys;
        internal static ConfigEntry<bool> hallOfArmsPanel;
        internal static ConfigEntry<ArmsPreset> hallOfArmsArrangement;
        internal static ConfigEntry<HallLook> hallOfArmsLook;
        internal static ConfigEntry<float> hallOfArmsScale;
        internal static ConfigEntry<bool> hallOfArmsGlow;
        internal static ConfigEntry<bool> hallOfArmsOutlines;
        internal static ConfigEntry<bool> hallOfArmsDressOnDrop;
        internal static ConfigEntry<KeyboardShortcut> hallOfArmsKey;
        public static ConfigEntry<Color> uiGoldColour;
        public static ConfigEntry<bool> uiDeriveTones;
        public static ConfigEntry<Color> uiMetalShadow;
        public static ConfigEntry<Color> uiMetalHighlight;
        public static ConfigEntry<Color> uiPanelColour;
        public static ConfigEntry<float> uiPanelOpacity;
        public static ConfigEntry<Color> uiTextColour;
        public static ConfigEntry<Color> uiMutedTextColour;
        public static ConfigEntry<float> uiTextScale;
        public static ConfigEntry<int> uiFontSizeDelta;
        public static ConfigEntry<int> uiTitleSizeDelta;
        public static ConfigEntry<int> uiSubTitleSizeDelta;
        public static ConfigEntry<int> uiHeaderSizeDelta;
        public static ConfigEntry<int> uiButtonSizeDelta;
        public static ConfigEntry<int> uiRowSizeDelta;
        public static ConfigEntry<int> uiFooterSizeDelta;
        public static ConfigEntry<int> uiFieldSizeDelta;
        public static ConfigEntry<ChatStripPlacement> chatStripPlacement;
        public static ConfigEntry<int> layoutDepth;
        public static ConfigEntry<bool> chatEnabled;
        public static ConfigEntry<bool> alwaysShout;
        public static ConfigEntry<float> chatTextSize;
        public static ConfigEntry<bool> chatLogClipped;
        public static ConfigEntry<float> chatEmoteSize;
        public static ConfigEntry<bool> embeddedEmoji;
        public static ConfigEntry<bool> chatCompleteEmoji;
        public static ConfigEntry<bool> chatZoomEmotes;
        public static ConfigEntry<string> gifApiKey;
        public static ConfigEntry<bool> gifShowShared;
        public static ConfigEntry<bool> gifAutoShow;
        public static ConfigEntry<string> gifCustomerId;
        public static ConfigEntry<bool> gifAllowShared;
        public static ConfigEntry<GifContentFilter> gifContentFilter;
        public static ConfigEntry<bool> chatLog;
        public static ConfigEntry<bool> killKgChat;
        public static ConfigEntry<bool> questWindows;
        public static ConfigEntry<KeyboardShortcut> questJournalKey;
        public static ConfigEntry<bool> hudClock;
        public static ConfigEntry<bool> hudWeight;
        public static ConfigEntry<bool> hudCompass;
        public static ConfigEntry<bool> hudQuestTracker;
        public static ConfigEntry<bool> hudSeNamesDown;
        public static ConfigEntry<float> hudClockX;
        public static ConfigEntry<float> hudClockY;
        public static ConfigEntry<float> hudWeightX;
        public static ConfigEntry<float> hudWeightY;
        public static ConfigEntry<float> hudCompassX;
        public static ConfigEntry<float> hudCompassY;
        public static ConfigEntry<float> hudClockScale;
        public static ConfigEntry<float> hudWeightScale;
        public static ConfigEntry<float> hudCompassScale;
        public static ConfigEntry<float> hudQuestTrackerX;
        public static ConfigEntry<float> hudQuestTrackerY;
        public static ConfigEntry<float> hudQuestTrackerScale;
        public static ConfigEntry<float> hudQuestTrackerOpacity;
        public static ConfigEntry<bool> hudCompassPins;
        public static ConfigEntry<bool> hudCompassPlayers;
        public static ConfigEntry<bool> hudCompassPinLabel;
        public static ConfigEntry<float> hudCompassPinRange;
        public static ConfigEntry<int> hudCompassPinLimit;
        public static ConfigEntry<float> hudCompassPinSize;
        /// <summary>
        /// A negative value marks the box as not placed yet. The default is -1 unless an older file
        /// carried a value under 10 - Window Positions. This entry is bound without a range, so the
        /// sentinel is not clamped away.
        /// </summary>
        public static ConfigEntry<float> shareBoxX;
        public static ConfigEntry<float> shareBoxY;
        public static ConfigEntry<float> tradeWindowX;
        public static ConfigEntry<float> tradeWindowY;
        public static ConfigEntry<float> questDialogX;
        public static ConfigEntry<float> questDialogY;
        public static ConfigEntry<float> questJournalX;
        public static ConfigEntry<float> questJournalY;
        /// <summary>
        /// An int generation counter, not a position. 0 is below any shipped generation, which is
        /// how resetting it makes the default arrangement apply again.
        /// </summary>
        public static ConfigEntry<int> layoutDefaultsGeneration;
        /// <summary>
        /// This field and the three after it use the same counter scheme, one Offered/Extracted
        /// pair per shipped layout. Offered records the revision the player was asked about, and
        /// Extracted records the revision copied to disk; 0 means none yet.
        /// </summary>
        public static ConfigEntry<int> wonderlandOffered;
        public static ConfigEntry<int> wonderlandExtracted;
        public static ConfigEntry<int> ixtalixOnlineOffered;
        public static ConfigEntry<int> ixtalixOnlineExtracted;
        public static ConfigEntry<KeyboardShortcut> layoutEditorKey;
        public static ConfigEntry<bool> layoutTransformInPlace;
        public static ConfigEntry<bool> layoutReflowGrids;
        public static ConfigEntry<bool> layoutUprightText;
        public static ConfigEntry<bool> layoutSnap;
        public static ConfigEntry<float> layoutSnapDistance;
        public static ConfigEntry<bool> layoutSectionMode;
        public static ConfigEntry<float> layoutMenuX;
        public static ConfigEntry<float> layoutMenuY;
        public static ConfigEntry<bool> layoutMenuOpen;
        public static ConfigEntry<bool> debugLogging;
        public static ConfigEntry<bool> debugOverlay;
        /// <summary>
        /// Internal accessor to the single ConfigSync instance created above, so the rest of the
        /// assembly shares the same sync object that Init registers entries with.
        /// </summary>
        internal static ConfigSync Sync => configSync;
        /// <summary>
        /// Must run exactly once, before anything reads the fields. Order inside matters.
        /// LoadLegacy has to fill the dictionary before the first Legacy(...) argument is
        /// evaluated. The lock entry is registered first. _legacy is cleared only after the last
        /// binding. SettingChanged handlers are attached right after their entries, so they fire
        /// only for changes made after this point, not for the values loaded here.
        /// </summary>
        public static void Init(ConfigFile config)
        {
            // Reads the file text before any Bind call, so key/value pairs under section names
            // that no entry uses any more are still captured as they stood at startup. Every
            // Legacy(...) default below depends on this.
            LoadLegacy(config);
            // Bound with config.Bind directly, not through a helper, so it keeps a plain
            // description and stays visible in a settings browser. It defaults to true.
            serverConfigLocked =
            config.Bind("1 - General", "Lock Configuration", true, "If on, the configuration is locked and can be changed by server admins only.");
            // Registering it as the locking entry makes ServerSync consult it. With the default
            // true, the entries added through BindServerOwned follow the server rather than each
            // client's file.
            configSync.AddLockingConfigEntry(serverConfigLocked);

            // Legacy only supplies the default. If 2 - Theme / Gold Theme already exists in the
            // file, BepInEx keeps that stored value, so the old 2 - UI Theme value matters only on
            // the first run after the move. Example: an old file with Gold Theme = false under [2
            // - UI Theme] and no new key binds false here.
            goldTheme = BindLocal(config, "2 - Theme", "Gold Theme",
                Legacy("2 - UI Theme", "Gold Theme", true),
                "The master switch for everything VikingOS paints onto VALHEIM's own " +
                "interface: the black-and-gold panel re-skin and the ornate frames. Turn " +
                "it off and the game's UI looks exactly as it did before you installed the " +
                "mod - while KEEPING the chat window, emoji, item sharing and the whole " +
                "layout editor, none of which are decoration. Toggles live. This is the " +
                "setting for 'I want the features, not the look'.");
            // The handler ignores its arguments, and themePanels calls the same
            // PanelTheme.OnToggled. OnToggled is not told which switch moved, so it must read the
            // current state of both.
            goldTheme.SettingChanged += (_, __) => PanelTheme.OnToggled();
            themePanels = BindLocal(config, "2 - Theme", "Theme Inventory Panels",
                Legacy("2 - UI Theme", "Theme Inventory Panels", true),
                "Re-skins the inventory, container, crafting and item-info panel " +
                "backgrounds in the VikingOS colours (whole panels, never a mix of " +
                "vanilla and themed). Toggles live, so you can compare in play. Bars, " +
                "slots and icons are never touched. Ignored while Gold Theme is off.");
            themePanels.SettingChanged += (_, __) => PanelTheme.OnToggled();
            // The new key is Ornate Frames but the legacy key is Gilt Frames, so the Legacy call
            // is what carries an old value across the rename.
            giltFrames = BindLocal(config, "2 - Theme", "Ornate Frames",
                Legacy("2 - UI Theme", "Gilt Frames", true),
                "Draws the ornate frame - rails, carved corners, crests, the same one the " +
                "chat window wears - around the inventory and character screen, on the " +
                "panels' own edges. Independent of the panel re-skin, so you can have the " +
                "frames on vanilla wood or a themed panel with no frame. Ignored while " +
                "Gold Theme is off.");
            // An enum entry with no legacy key, defaulting to Gilt. ApplyTheme copies it into
            // ThemeOptions.Frame, and PresetEntries lists it.
            frameStyle = BindLocal(config, "2 - Theme", "Frame Style",
                SharedUI.FrameStyle.Gilt,
                "Which carving the ornate frames are cut from. GILT is the original: a " +
                "polished double rail with acanthus corners and a palmette crest. " +
                "RUNIC is a broad chiselled band with square shoulders, a cut bind-rune " +
                "at each corner and drilled pits along the edges - the most austere of " +
                "the four. SERPENT braids two strands down every rail and resolves them " +
                "into a beast head biting each corner. IRONBOUND is a heavy riveted " +
                "strap with a bracket at each corner and a shield boss at the crest. " +
                "All four are drawn at the same size, so switching moves nothing - and " +
                "all four take their metal from the colours below, so a silver serpent " +
                "or a black iron rune band is a second setting away.");

            // A change runs UoArtSkin.Reset followed by PanelTheme.OnToggled; see the handler
            // below. This entry also appears in PresetEntries.
            uoArtSkin = BindLocal(config, "2 - Theme", "UO Art Skin Mode",
                UoArtSkinMode.Auto,
                "Chooses when the Ultima Online art is drawn. Auto draws it in IxtaLix " +
                "mode, which is while you are in a world that runs the IxtaLixOnline mod " +
                "(a single-player world counts, because its host runs the mod), and draws " +
                "nothing otherwise. On draws it always, and Off never does. The art is the " +
                "inventory panels, the small minimap's frame, and on the IxtaLix world the " +
                "minimap picture. The IxtaLixOnline mod writes the art into " +
                "BepInEx/config/IxtaLixOnline/uo-art/ once it has made it. The panels take the " +
                "place of the Gold Theme's frames, so they need Gold Theme and Theme " +
                "Inventory Panels on; the minimap needs nothing else. With no art there " +
                "this does nothing.");

            // The legacy key UIGoldColour differs from the new name Metal Colour. The fallback
            // colour is used both when no old value exists and when the old text fails
            // TomlTypeConverter's conversion to Color.
            uiGoldColour = BindLocal(config, "3 - Theme Colours", "Metal Colour",
                Legacy("2 - UI Theme", "UIGoldColour", new Color(0.80f, 0.62f, 0.26f, 1f)),
                "The metal every frame, rail and heading is made of. Unless you turn off " +
                "the derived tones below, the shadow and highlight are worked out from " +
                "this one colour - so silver, bronze, verdigris or blued steel is a " +
                "single change. Applies live.");
            // No legacy counterpart, so it defaults to true. ApplyTheme also treats an unbound
            // entry as true.
            uiDeriveTones = BindLocal(config, "3 - Theme Colours", "Derive Metal Tones", true,
                "While on, the metal's shadow and highlight are derived from Metal " +
                "Colour, which is what keeps a recolour looking like one material. Turn " +
                "it off to set both by hand below - useful for a metal that is not a " +
                "simple tint of one colour, such as a dark iron with a cold blue sheen.");
            // ApplyTheme copies this into ThemeOptions.Deep whatever Derive Metal Tones says, and
            // passes DeriveTones alongside it.
            uiMetalShadow = BindLocal(config, "3 - Theme Colours", "Metal Shadow",
                new Color(0.26f, 0.17f, 0.05f, 1f),
                "The deep tone in the carved parts of the frame. Ignored unless Derive " +
                "Metal Tones is off.");
            // Copied into ThemeOptions.Bright by ApplyTheme, in the same way as Metal Shadow
            // above.
            uiMetalHighlight = BindLocal(config, "3 - Theme Colours", "Metal Highlight",
                new Color(1f, 0.94f, 0.72f, 1f),
                "The bright tone where the light catches the frame, and the colour of " +
                "window titles. Ignored unless Derive Metal Tones is off. THIS IS THE " +
                "ONE TO BRING DOWN if the headings read as too bright.");
            // No legacy key. A change reaches PanelTheme.OnColourChanged through the handler
            // attached a few lines further down.
            uiPanelColour = BindLocal(config, "3 - Theme Colours", "Panel Colour",
                new Color(0.075f, 0.065f, 0.051f, 1f),
                "The background of every VikingOS window and re-skinned panel. The " +
                "default is the warm near-black the mod shipped with. Raise it for a " +
                "lighter, parchment-ish interface; the buttons, list rows and text " +
                "fields are all derived from it, so they lighten with it instead of " +
                "staying black on a pale panel. While the UO Art Skin is drawing the inventory panels this does not reach them, because the picture is the panel; it still colours the VikingOS windows and the badges.");
            // BindLocalRanged attaches the 0.15..1 range. The default 0.955 already lies inside
            // it, so the Mathf.Clamp applied to the default leaves it unchanged.
            uiPanelOpacity = BindLocalRanged(config, "3 - Theme Colours", "Panel Opacity",
                0.955f,
                "How solid the window backgrounds are. 1 is opaque; lower it to let the " +
                "game show through. Below about 0.5 the text starts competing with " +
                "whatever is behind it. While the UO Art Skin is drawing the inventory panels this does not reach them: the picture sets its own transparency.",
                0.15f, 1f);
            // A plain local colour with no legacy key. ApplyTheme copies it into
            // ThemeOptions.Text.
            uiTextColour = BindLocal(config, "3 - Theme Colours", "Text Colour",
                new Color(0.9f, 0.86f, 0.75f, 1f),
                "The main body text in VikingOS windows - values, list rows, field " +
                "contents.");
            uiMutedTextColour = BindLocal(config, "3 - Theme Colours", "Muted Text Colour",
                new Color(0.6f, 0.56f, 0.48f, 1f),
                "The quieter text: labels, hints, footers and notes. Keep it dimmer " +
                "than Text Colour or the two stop being distinguishable, which is the " +
                "whole job they do.");
            // Colour and opacity edits go to OnColourChanged rather than OnToggled. These three
            // handlers are attached only after all four colour-related entries are bound.
            uiGoldColour.SettingChanged += (_, __) => PanelTheme.OnColourChanged();
            uiPanelColour.SettingChanged += (_, __) => PanelTheme.OnColourChanged();
            uiPanelOpacity.SettingChanged += (_, __) => PanelTheme.OnColourChanged();
            // UoArtSkin.Reset runs before PanelTheme.OnToggled inside the lambda, so the theme
            // re-applies after the art state has been reset for the new mode.
            uoArtSkin.SettingChanged += (_, __) => { UoArtSkin.Reset(); PanelTheme.OnToggled(); };

            // The old UITextScale value becomes the default. ApplyTheme reads this entry without a
            // null check and copies it into ThemeOptions.Scale.
            uiTextScale = BindLocal(config, "4 - Text Sizes", "Text Scale",
                Legacy("2 - UI Theme", "UITextScale", 1.05f),
                "Scales all text in VikingOS windows, and the layout around it. 1 is the " +
                "theme's designed size. This is the proportional zoom - use it to make " +
                "everything bigger at once, and the per-kind settings below to change " +
                "the balance between them.");
            // Holds the flat body delta. ApplyTheme copies it into ThemeOptions.BodyDelta, with
            // the per-kind deltas below passed separately.
            uiFontSizeDelta = BindLocal(config, "4 - Text Sizes", "All Text Size",
                Legacy("2 - UI Theme", "UIFontSizeDelta", 3),
                "FLAT points added to every text size, applied after Text Scale. 0 = the " +
                "theme's own base sizes. Every setting below is added ON TOP of this one, " +
                "so this stays the single dial for 'a bit bigger everywhere'.");
            // One old heading delta seeds three new entries. For example, an old
            // UIHeadingSizeDelta of 2 makes Window Title Size, Sub-Title Size and Small Label Size
            // all default to 2. Storing it in a local means the lookup and conversion happen once.
            int legacyHeadingDelta = Legacy("2 - UI Theme", "UIHeadingSizeDelta", 0);
            uiTitleSizeDelta = BindLocal(config, "4 - Text Sizes", "Window Title Size", legacyHeadingDelta,
                "FLAT points added to WINDOW TITLES only, on top of All Text Size. Negative " +
                "shrinks them. The title band resizes itself to match, so nothing clips. " +
                "Use it when the body text is right but the titles are shouting.");
            uiSubTitleSizeDelta = BindLocal(config, "4 - Text Sizes", "Sub-Title Size", legacyHeadingDelta,
                "FLAT points added to SUB-TITLES only - the larger gold headings inside a " +
                "window - on top of All Text Size.");
            uiHeaderSizeDelta = BindLocal(config, "4 - Text Sizes", "Small Label Size", legacyHeadingDelta,
                "FLAT points added to the SMALL GOLD LABELS only - the caps headings over " +
                "the chat strip, the pickers and each column of the trade window - on top " +
                "of All Text Size.");
            // Button, row, footer and field deltas had no old counterpart, so they default to 0.
            // ApplyTheme also uses 0 for each one that is unbound.
            uiButtonSizeDelta = BindLocal(config, "4 - Text Sizes", "Button Text Size", 0,
                "FLAT points added to BUTTON text only, on top of All Text Size. The chat " +
                "button bar divides the width it has between five buttons, so this is the " +
                "setting for 'the labels are too small to read' without enlarging the whole " +
                "window.");
            uiRowSizeDelta = BindLocal(config, "4 - Text Sizes", "List Row Size", 0,
                "FLAT points added to LIST ROWS only - the layout editor's element list, the " +
                "player list, the emoji footer - on top of All Text Size.");
            uiFooterSizeDelta = BindLocal(config, "4 - Text Sizes", "Footer Size", 0,
                "FLAT points added to the FOOTER line at the bottom of a window, on top of " +
                "All Text Size. The footer band resizes itself to match.");
            uiFieldSizeDelta = BindLocal(config, "4 - Text Sizes", "Input Field Size", 0,
                "FLAT points added to TEXT FIELDS only - the layout editor's search and " +
                "preset name boxes - on top of All Text Size.");


            // Bound through BindServerOwned, so the entry is hidden from a settings browser
            // (Browsable = false) and registered with configSync. The default still comes from the
            // old 3 - Chat key in this machine's own file.
            chatEnabled = BindServerOwned(config, "5 - Chat", "Enable VikingOS Chat",
                Legacy("3 - Chat", "Enable VikingOS Chat", true),
                "The server's master switch for everything VikingOS does to chat: the shout " +
                "and emoji strip, the emoji picker and autocomplete, drag-and-drop item " +
                "sharing, emote rendering and Always Shout. Turn it off and every player on " +
                "this server keeps Valheim's own chat, untouched - useful when the server " +
                "already runs another chat mod. Server-owned and read ONCE, when a player " +
                "joins, so a change here needs a SERVER RESTART to take effect; it cannot be " +
                "flipped mid-session, because half the overhaul is installed while the game is " +
                "starting up. Leave it at true unless you have a reason not to. Two things it " +
                "deliberately does NOT switch off, because neither reaches another player: the " +
                "fix that stops shouts being rewritten in CAPITALS (removed from the game's " +
                "code at load, so there is nothing to put back) and each player's own Chat Text " +
                "Size.");
            // Server-owned like chatEnabled, with its legacy default read from 3 - Chat / Share
            // Emotes.
            shareEmotes = BindServerOwned(config, "5 - Chat", "Share Emotes",
                Legacy("3 - Chat", "Share Emotes", true),
                "While on, PNG and GIF files the admin drops into config/VikingOS/emotes/ " +
                "on the SERVER are offered to every player, who then type :filename: in " +
                "chat to use them. Turning it off publishes an empty emote list. " +
                "Server-owned, like every chat rule. Reload live with the " +
                "'vikingos_emotereload' console command (admins only).");
            // A third server-owned chat rule, defaulting to false unless an older value existed
            // under 3 - Chat.
            alwaysShout = BindServerOwned(config, "5 - Chat", "Always Shout",
                Legacy("3 - Chat", "Always Shout", false),
                "While on, every chat message you send goes out as Shout range regardless " +
                "of typed /w or /s prefix, until you turn it back off. Server-owned: set it " +
                "in weldevex.VikingOS.cfg on the SERVER, the same way KG Chat is switched " +
                "with EnableKGChat in MarketPlace.cfg.");
            // Local to this machine, with its legacy default read from the older 3 - Chat section.
            embeddedEmoji = BindLocal(config, "5 - Chat", "Embedded Emoji Library",
                Legacy("3 - Chat", "Embedded Emoji Library", true),
                "The standard emoji set built into VikingOS: ~1,900 emojis under their usual " +
                ":shortcodes: (:joy:, :fire:, :sob: - the same names Discord uses) plus an " +
                "animated set that takes priority over its static twins. Type :name: in chat. " +
                "Costs some video memory for the atlas; turn it off to keep only server " +
                "emotes and your own emojipacks folder.");
            // A local entry added without a legacy key, so every profile starts with it on.
            chatCompleteEmoji = BindLocal(config, "5 - Chat", "Complete Typed Emoji", true,
                "Type an emoji's full name after a colon - :smile, :wink, :fire - and it closes itself: the moment you press space, and again when the line is sent, so a shortcode you typed out in full is drawn as the picture without having to click it in the strip or remember the second colon. Only EXACT names are completed; a half-typed name is left alone for the strip to offer. Turn it off if you write things like 3:100 and would rather they stayed text.");
            // Local, with its legacy default from 3 - Chat / Chat Transcript.
            chatLog = BindLocal(config, "5 - Chat", "Chat Transcript",
                Legacy("3 - Chat", "Chat Transcript", true),
                "Writes every chat message this machine sees to " +
                "config/VikingOS/Chats/chat-YYYY-MM-DD.log, one file per day. On a SERVER that is " +
                "every message it relays, which is the closest thing Valheim has to a shout " +
                "log. The same folder holds outbox.txt: anything written into that file is " +
                "broadcast to every player as a shout and the file is then emptied, which is " +
                "how a headless server can talk without a console.");
            // TomlTypeConverter turns the old text into the enum by name. An old value that no
            // longer names a member makes the conversion throw, and Legacy then returns Top.
            chatStripPlacement = BindLocal(config, "5 - Chat", "Chat Button Bar",
                Legacy("3 - Chat", "Chat Button Bar", ChatStripPlacement.Top),
                "Where the VikingOS chat buttons sit. Top is one row above the chat box, which " +
                "puts them next to the emoji picker and gives the chat log the full width. " +
                "Bottom is the same row underneath. Side is the original column beside the " +
                "chat box. Switching to or from Side widens or narrows the chat box once to " +
                "match, which you can then adjust like any other layout change.");
            // Range 12..40. A legacy value outside it is clamped before it becomes the default, so
            // an old 50 binds with a default of 40, and an old 10 with 12.
            chatTextSize = BindLocalRanged(config, "5 - Chat", "Chat Text Size",
                Legacy("3 - Chat", "Chat Text Size", 18f),
                "Point size of the chat log and input text. Vanilla is 18, which reads small " +
                "on a 1440p or 4K monitor. Applies live.", 12f, 40f);
            // The lambda ignores its arguments and only tells ChatWindowFix that the size changed,
            // so OnTextSizeChanged reads the new value from this entry.
            chatTextSize.SettingChanged += (_, __) => ChatWindowFix.OnTextSizeChanged();
            // Range 0.5..4 with a default of 2 and no legacy key. Its change handler is attached
            // on the next line.
            chatEmoteSize = BindLocalRanged(config, "5 - Chat", "Emote Size",
                2f,
                "How big emotes and GIFs draw in chat, as a multiple of a line of chat " +
                "text. 1 is one line tall, which is what every version before 0.9.4 drew and " +
                "is far too small to actually see an animation. Applies live, and follows " +
                "Chat Text Size, so raising one does not un-size the other. The emote atlas " +
                "stores cells 56 pixels tall, so past about 3 on a 1440p screen they are " +
                "being enlarged beyond the detail that is there and will start to soften.",
                0.5f, 4f);
            // Lets EmoteRenderer re-apply its scale whenever the multiplier is edited.
            chatEmoteSize.SettingChanged += (_, __) => EmoteRenderer.ApplyScale();
            // A plain local toggle with no range, legacy key or change handler in this file.
            chatZoomEmotes = BindLocal(config, "5 - Chat", "Zoom Emotes On Hover", true,
                "Hover an emote or GIF in the chat log and it pops up big next to the " +
                "cursor, decoded fresh from its own file rather than stretched from its " +
                "small shared atlas cell - the cell is what caps Emote Size, so this is " +
                "the way to actually see detail past that point. Moving off hides it " +
                "again. Turn it off if the popups get in the way while you read fast-moving " +
                "chat.");
            // Bound locally, never through configSync, so a key entered here stays in this
            // machine's file. The empty default is what marks it as not set.
            gifApiKey = BindLocal(config, "5 - Chat", "GIF Search API Key", string.Empty,
                "OPTIONAL - your own free KLIPY API key for GIF search (the GIF button, or " +
                "/gif cat). VikingOS comes with a shared key, so search works out of the box; " +
                "that key has one hourly allowance for everybody who uses it. If the GIF " +
                "panel says the allowance is used up, or you want searches that are only " +
                "yours, get a key at partner.klipy.com (create an account, add an app under " +
                "API Keys) and paste it here. It stays on this machine and is used only to " +
                "ask KLIPY for GIFs - the search runs from YOUR game, not the server's, " +
                "which is what KLIPY's terms require. You do NOT need any key to SEE GIFs " +
                "other players send.");
            // Local toggle that defaults to on. Auto-Show Shared GIFs below is described as
            // depending on it.
            gifShowShared = BindLocal(config, "5 - Chat", "Show Shared GIFs", true,
                "Load and show the GIFs other players share. Each one is fetched straight " +
                "from KLIPY's servers by your game when it is shown (and never saved to " +
                "disk), so turn this off if you do not want your game contacting KLIPY. With " +
                "it off a shared GIF is just a line of text.");
            gifAutoShow = BindLocal(config, "5 - Chat", "Auto-Show Shared GIFs", true,
                "When a GIF is shared, pop it up big above the chat window for a few " +
                "seconds, even with the chat hidden. Turn it off to see GIFs only when you " +
                "hover their link in the chat log. Needs Show Shared GIFs.");
            // Bound straight through config.Bind so it can carry Browsable = false like the
            // server-owned entries. It is not added to configSync, so every machine keeps its own
            // value. The empty default marks it as not generated yet.
            gifCustomerId = config.Bind("5 - Chat", "GIF Customer Id", string.Empty, new ConfigDescription(
                "Anonymous random id sent to KLIPY with GIF searches (it asks for a stable " +
                "one per user). Generated on first use; not your name or account.",
                null, new ConfigManagerAttributes { Browsable = false }));
            // Server-owned with no legacy key, defaulting to true.
            gifAllowShared = BindServerOwned(config, "5 - Chat", "Allow Shared GIFs",
                true,
                "Whether players on this server may share GIFs in chat. Server-owned: it " +
                "decides what everyone sees, so it is the server's to set. Turn it off and " +
                "the GIF button greys out for everyone and any GIF a client does send is " +
                "ignored. GIFs are fetched from KLIPY by each player's own game; the server " +
                "only relays a short address, never a picture.");
            // Server-owned enum, bound with GifContentFilter.High as its default and synced
            // through configSync.
            gifContentFilter = BindServerOwned(config, "5 - Chat", "GIF Content Filter",
                GifContentFilter.High,
                "How strictly KLIPY filters GIF search results for adult content: High (the " +
                "default) is the strictest, Low the loosest. Server-owned, so one setting " +
                "covers everybody on the server. KLIPY's own filter is good, not perfect - on " +
                "a server with younger players keep it on High and consider turning Allow " +
                "Shared GIFs off if something gets through.");
            // Default true, no legacy key. It is one of the chat entries listed in PresetEntries.
            chatLogClipped = BindLocal(config, "5 - Chat", "Chat Log Stays In The Box", true,
                "Keeps the chat history inside the chat box. Vanilla lets the log overflow " +
                "its own window - the box only ever shows the newest few lines and the rest " +
                "draw straight over the game above it, which at a raised Chat Text Size or " +
                "Emote Size becomes a wall of text covering half the screen. With this on, " +
                "what does not fit is simply not drawn; vanilla's own chat scrolling still " +
                "pages older lines back into the box, and making the box taller shows " +
                "more at once. Turn it off to get vanilla's overflow back. Applies live.");
            // Lets ChatWindowFix re-apply clipping as soon as the toggle is edited.
            chatLogClipped.SettingChanged += (_, __) => ChatWindowFix.OnLogClipChanged();

            // HUD widget toggles moved from 5 - HUD Widgets to 6 - HUD Widgets. Only Clock and
            // Weight Meter pass through Legacy; the compass and quest tracker entries use plain
            // defaults.
            hudClock = BindLocal(config, "6 - HUD Widgets", "Clock",
                Legacy("5 - HUD Widgets", "Clock", true),
                "A small VikingOS clock on the HUD: your local time, server time (EST), and the " +
                "in-game day and time of day. Drag it anywhere while the cursor is free " +
                "(inventory, chat or edit mode). Hides with the HUD (Ctrl+F3).");
            hudWeight = BindLocal(config, "6 - HUD Widgets", "Weight Meter",
                Legacy("5 - HUD Widgets", "Weight Meter", true),
                "A live carry-weight meter on the HUD - the 45/300 readout with a fill bar, " +
                "without opening the inventory. Blinks red when overloaded, exactly like the " +
                "inventory's own number. Drag it anywhere while the cursor is free. Hides with " +
                "the HUD (Ctrl+F3).");
            hudCompass = BindLocal(config, "6 - HUD Widgets", "Compass", true,
                "A compass across the top of the screen: a sliding tape of the horizon " +
                "centred on where you are looking, with the eight cardinal points and a " +
                "bearing in degrees. North is lit, because north is the one you look for. " +
                "It reads the CAMERA rather than your body, so it turns with the view " +
                "rather than lagging behind it, and its bearings match the map's. Drag it " +
                "anywhere while the cursor is free, and drag the corner grip to resize. Hides " +
                "with the HUD (Ctrl+F3).");
            hudQuestTracker = BindLocal(config, "6 - HUD Widgets", "Quest Tracker", true,
                "The quests you have pinned to the screen: each one's name, its objectives " +
                "with how far along they are, and a line when it is ready to hand in, on a " +
                "see-through panel. Pin a quest by ticking it in the journal (the journal " +
                "key, J by default). Part of the IxtaLix quest windows, so it shows only in a " +
                "world that runs the IxtaLixOnline mod and only while IxtaLix Quest Windows " +
                "(9 - Compatibility) is on. Drag it anywhere while the cursor is free (the " +
                "journal open, the inventory open, edit mode), and drag the corner grip to " +
                "resize. Hides with the HUD (Ctrl+F3).");
            // Range 0..1, so 0 (no panel) is a legal value and is not clamped away.
            hudQuestTrackerOpacity = BindLocalRanged(config, "6 - HUD Widgets", "Quest Tracker Opacity", 0.45f,
                "How solid the panel behind the pinned quests is. 0 draws no panel at all, " +
                "only the shadowed text, like the clock and the compass; 1 is as solid as " +
                "a window. The text itself is always fully opaque.",
                0f, 1f);
            hudSeNamesDown = BindLocal(config, "6 - HUD Widgets", "Buff Names Read Downward", true,
                "Valheim writes each status effect's name vertically beside its icon, " +
                "reading BOTTOM TO TOP. While this is on, the names are turned to read top " +
                "to bottom instead - the way a book spine reads - and modded buffs drawn " +
                "through the same list get the same treatment. Turn it off for vanilla's " +
                "upward text. Applies live.");
            // This toggle and the pin settings that follow are all listed in PresetEntries.
            hudCompassPins = BindLocal(config, "6 - HUD Widgets", "Compass Map Pins", true,
                "Show your map pins on the compass. Every pin the map knows about appears, " +
                "whoever made it - your own markers, your death and your bed, boss stones, " +
                "and the pins any other mod leaves behind, portals and shops included. A pin " +
                "type you have hidden with the map's filter buttons is hidden here too, so the " +
                "compass and the map always agree.");
            hudCompassPlayers = BindLocal(config, "6 - HUD Widgets", "Compass Players", true,
                "Show other players on the compass, as the same small red figure the map uses. " +
                "Only players sharing their position appear, exactly as on the map.");
            hudCompassPinLabel = BindLocal(config, "6 - HUD Widgets", "Compass Pin Names", true,
                "Name whatever you have turned to face, underneath the compass, with how far " +
                "away it is. Only the mark nearest the centre line is named - a caption on every " +
                "pin would be a row of overlapping text.");
            // Range 0..10000 metres with a default of 0. Because 0 is the lower bound, the
            // no-limit value survives the clamp.
            hudCompassPinRange = BindLocalRanged(config, "6 - HUD Widgets", "Compass Pin Range",
                0f,
                "How far away a pin can be and still show on the compass, in metres. 0 means no " +
                "limit. Raise it to steer towards something across the map; lower it to clear " +
                "the clutter of a busy base.", 0f, 10000f);
            // Uses the int variant of the ranged helper: 1..100, default 24. A value of 0 would be
            // raised to 1.
            hudCompassPinLimit = BindLocalRangedInt(config, "6 - HUD Widgets", "Compass Pin Limit",
                24,
                "The most pins the compass will show at once. The nearest ones win, counted " +
                "across the whole map rather than across what is in front of you - so the marks " +
                "do not change as you turn.", 1, 100);
            hudCompassPinSize = BindLocalRanged(config, "6 - HUD Widgets", "Compass Pin Size",
                1f,
                "How big the pin icons are on the compass, relative to the strip they sit in.",
                0.4f, 2f);

            // Window positions moved from 10 - Window Positions to 8 - Window Positions. Each
            // Legacy call still looks under the old section name.
            hudClockX = BindLocal(config, "8 - Window Positions", "Clock X",
                Legacy("10 - Window Positions", "Clock X", 0.45f),
                "Where the clock sits, as a fraction of screen width (0 = left edge, 1 = right). " +
                "Drag the widget to move it - this just remembers where you left it.");
            hudClockY = BindLocal(config, "8 - Window Positions", "Clock Y",
                Legacy("10 - Window Positions", "Clock Y", 0.005f),
                "Where the clock sits, as a fraction of screen height (0 = top, 1 = bottom).");
            hudWeightX = BindLocal(config, "8 - Window Positions", "Weight Meter X",
                Legacy("10 - Window Positions", "Weight Meter X", 0.86f),
                "Where the weight meter sits, as a fraction of screen width.");
            hudWeightY = BindLocal(config, "8 - Window Positions", "Weight Meter Y",
                Legacy("10 - Window Positions", "Weight Meter Y", 0.72f),
                "Where the weight meter sits, as a fraction of screen height.");
            // Compass and quest tracker positions have no legacy key and bind plain defaults.
            hudCompassX = BindLocal(config, "8 - Window Positions", "Compass X",
                0.395f,
                "Where the compass sits, as a fraction of screen width. Drag the widget to move it.");
            hudCompassY = BindLocal(config, "8 - Window Positions", "Compass Y",
                0.078f,
                "Where the compass sits, as a fraction of screen height. The default clears " +
                "the clock; set it to 0 to put the compass hard against the top edge.");
            // The legacy value passes through Mathf.Clamp in BindLocalRanged, so an old Clock Size
            // of 5 would become a default of 3.
            hudClockScale = BindLocalRanged(config, "8 - Window Positions", "Clock Size",
                Legacy("10 - Window Positions", "Clock Size", 1f),
                "How big the clock is. Drag the gold grip in its bottom-right corner to resize - " +
                "this just remembers where you left it. The box measures itself around the " +
                "text, so it grows and shrinks as one piece.",
                0.5f, 3f);
            hudWeightScale = BindLocalRanged(config, "8 - Window Positions", "Weight Meter Size",
                Legacy("10 - Window Positions", "Weight Meter Size", 1f),
                "How big the weight meter is. Drag the gold grip in its bottom-right corner to resize.",
                0.5f, 3f);
            hudCompassScale = BindLocalRanged(config, "8 - Window Positions", "Compass Size",
                1f,
                "How big the compass is. Drag the gold grip in its bottom-right corner to resize. A wider " +
                "compass shows the same half-turn of horizon spread over more pixels, so the marks separate " +
                "rather than the sweep changing.",
                0.5f, 3f);
            // Unlike the clock, this X places the tracker's right edge, so its default of 0.985
            // sits near the right side of the screen.
            hudQuestTrackerX = BindLocal(config, "8 - Window Positions", "Quest Tracker X",
                0.985f,
                "Where the quest tracker's right edge sits, as a fraction of screen width. " +
                "Drag the widget to move it - this just remembers where you left it.");
            hudQuestTrackerY = BindLocal(config, "8 - Window Positions", "Quest Tracker Y",
                0.3f,
                "Where the quest tracker's top sits, as a fraction of screen height.");
            hudQuestTrackerScale = BindLocalRanged(config, "8 - Window Positions", "Quest Tracker Size",
                1f,
                "How big the quest tracker is. Drag the gold grip in its bottom-right corner to resize.",
                0.5f, 3f);
            // Bound with BindLocal, which has no range, so a negative value stays stored as the
            // not-placed marker. For example, -1 from a fresh install or an old file keeps the box
            // unplaced.
            shareBoxX = BindLocal(config, "8 - Window Positions", "Share Item Box X",
                Legacy("10 - Window Positions", "Share Item Box X", -1f),
                "Where the Share Item box sits, as a fraction of screen width. " +
                "Drag the box by its title bar to move it - this just remembers where you left it. " +
                "Below zero means 'not placed yet', and an unplaced box docks itself beside your " +
                "character panel wherever your layout puts it; set this back to -1 to get that behaviour again.");
            shareBoxY = BindLocal(config, "8 - Window Positions", "Share Item Box Y",
                Legacy("10 - Window Positions", "Share Item Box Y", -1f),
                "Where the Share Item box sits, as a fraction of screen height. " +
                "Below zero means 'not placed yet' - see Share Item Box X.");
            // Bound without a range. The default of 320, or any older value, is stored exactly as
            // given.
            tradeWindowX = BindLocal(config, "8 - Window Positions", "Trade Window X",
                Legacy("10 - Window Positions", "Trade Window X", 320f),
                "Where the trade window opens. Drag it by its title bar to move it - this just " +
                "remembers where you left it.");
            tradeWindowY = BindLocal(config, "8 - Window Positions", "Trade Window Y",
                Legacy("10 - Window Positions", "Trade Window Y", 180f),
                "Where the trade window opens. Drag it by its title bar to move it - this just " +
                "remembers where you left it.");
            questDialogX = BindLocal(config, "8 - Window Positions", "Quest Dialog X", 0.5f,
                "Where the middle of a quest giver's dialog opens, as a fraction of screen width. " +
                "Drag the window by its title bar to move it - this just remembers where you left it.");
            questDialogY = BindLocal(config, "8 - Window Positions", "Quest Dialog Y", 0.46f,
                "Where the middle of a quest giver's dialog opens, as a fraction of screen height.");
            questJournalX = BindLocal(config, "8 - Window Positions", "Quest Journal X", 0.5f,
                "Where the middle of the quest journal opens, as a fraction of screen width. " +
                "Drag the window by its title bar to move it - this just remembers where you left it.");
            questJournalY = BindLocal(config, "8 - Window Positions", "Quest Journal Y", 0.46f,
                "Where the middle of the quest journal opens, as a fraction of screen height.");
            // Starts at 0 on a fresh profile, which is below every shipped generation.
            layoutDefaultsGeneration = BindLocal(config, "8 - Window Positions", "Default Arrangement Applied", 0,
                "Bookkeeping. Which generation of VikingOS's shipped default arrangement this profile " +
                "has already had. Set it back to 0 to have the default screen applied again on the " +
                "next frame - which is also what the layout menu's \"Default arrangement\" button " +
                "does. If a preset called \"Default\" exists it is used in preference to the " +
                "built-in one, so saving your own screen under that name makes it the default.");
            // This entry and the three after it start at 0, the value that asks again or
            // re-extracts the shipped layout.
            wonderlandOffered = BindLocal(config, "8 - Window Positions", "Wonderland Layout Offered", 0,
                "Bookkeeping. Which revision of the shipped Wonderland layout this profile has been " +
                "asked about at the main menu. Set it back to 0 to be asked again the next time the " +
                "menu loads.");
            wonderlandExtracted = BindLocal(config, "8 - Window Positions", "Wonderland Layout Extracted", 0,
                "Bookkeeping. Which revision of the shipped Wonderland layout has been copied into " +
                "config/VikingOS/presets/. Set it back to 0 to restore the shipped file on the next " +
                "visit to the main menu - the way back if you deleted or overwrote it.");
            ixtalixOnlineOffered = BindLocal(config, "8 - Window Positions", "IxtaLix Online Layout Offered", 0,
                "Bookkeeping. Which revision of the IxtaLix Online layout this profile has been asked " +
                "about at the main menu. Only asked while the IxtaLixOnline mod is installed. " +
                "Set it back to 0 to be asked again the next time the menu loads.");
            ixtalixOnlineExtracted = BindLocal(config, "8 - Window Positions", "IxtaLix Online Layout Extracted", 0,
                "Bookkeeping. Which revision of the IxtaLix Online layout has been copied into " +
                "config/VikingOS/presets/, which happens only while the IxtaLixOnline mod is installed. " +
                "Set it back to 0 to restore the shipped file on the next visit to the main menu - " +
                "the way back if you deleted or overwrote it.");
            // The layout menu's position and open state carry over from 10 - Window Positions
            // through Legacy.
            layoutMenuX = BindLocal(config, "8 - Window Positions", "Layout Menu X",
                Legacy("10 - Window Positions", "Layout Menu X", 24f),
                "Drag the VikingOS menu by its title bar to move it - this just remembers where you left it.");
            layoutMenuY = BindLocal(config, "8 - Window Positions", "Layout Menu Y",
                Legacy("10 - Window Positions", "Layout Menu Y", 24f),
                "Drag the VikingOS menu by its title bar to move it - this just remembers where you left it.");
            layoutMenuOpen = BindLocal(config, "8 - Window Positions", "Layout Menu Open",
                Legacy("10 - Window Positions", "Layout Menu Open", true),
                "Whether the VikingOS menu is expanded or rolled up to its title pill. Click the " +
                "arrow in its title bar to change it.");

            // Bound with config.Bind directly, the same call BindLocal makes. The old
            // KeyboardShortcut text is parsed by TomlTypeConverter, and F10 is used if there is
            // none or it cannot be parsed.
            layoutEditorKey = config.Bind("7 - Layout", "Edit Mode Key",
                Legacy("11 - Layout", "Edit Mode Key", new KeyboardShortcut(KeyCode.F10)),
                "Opens and closes layout edit mode, where you can drag any VikingOS-managed UI " +
                "element to move it, scroll over it to resize it, and right-click it to reset it. " +
                "Rebind freely - modifier combinations work, and None disables the hotkey in " +
                "favour of the 'vikingos_layout edit' console command. Ignored while you are " +
                "typing in chat, the console or a text field - except for function keys, which " +
                "type nothing and so have nothing to stand down for.");
            // Int range 1..5, with the legacy default clamped into it, so an old Element Depth of
            // 7 would bind with a default of 5.
            layoutDepth = BindLocalRangedInt(config, "7 - Layout", "Element Depth",
                Legacy("11 - Layout", "Element Depth", 2),
                "How far into each UI panel the layout editor looks for things you can move. 2 lists " +
                "panels and their major parts, which is what most screens want. 3 and 4 reach individual " +
                "labels, icons and bar fills - far more entries, and the search box becomes the way you " +
                "find anything. Nothing is lost by lowering it again: positions you have already set are " +
                "remembered by name and return when you raise it.", 1, 5);
            // Asks LayoutEngine to rediscover elements whenever the depth changes.
            layoutDepth.SettingChanged += (_, __) => LayoutEngine.RediscoverSoon();
            // Layout toggles moved from 11 - Layout to 7 - Layout, and all but Grab Whole Sections
            // and Snap Distance pass through Legacy.
            layoutTransformInPlace = BindLocal(config, "7 - Layout", "Scale And Rotate In Place",
                Legacy("11 - Layout", "Scale And Rotate In Place", true),
                "Unity scales and rotates a UI element around its PIVOT, and Valheim's pivots are rarely the " +
                "centre - the health panel's is its top-left corner, so resizing it makes it slide down-right " +
                "and rotating it swings it off the screen entirely. While this is on, VikingOS compensates so " +
                "elements grow and turn about their own centre, which is what everyone means by 'make it " +
                "bigger'. Turn it off only if you specifically want raw pivot behaviour.");
            layoutReflowGrids = BindLocal(config, "7 - Layout", "Re-Flow Grids On Resize",
                Legacy("11 - Layout", "Re-Flow Grids On Resize", true),
                "Valheim positions the slots in the hotbar and in every inventory grid by hand in code rather " +
                "than with a Unity layout group, so resizing one of those boxes would otherwise change the box " +
                "and leave the slots exactly where they were. With this on, VikingOS re-flows them to fit: make " +
                "the hotbar narrower and it wraps onto a second row, make it wider and it unwraps. Only " +
                "containers whose children really are a uniform grid are ever touched, and only after you have " +
                "resized one. Reset the size and the game's own arrangement comes back.");
            layoutSnap = BindLocal(config, "7 - Layout", "Snap While Dragging",
                Legacy("11 - Layout", "Snap While Dragging", true),
                "While arranging, things snap to the screen's centre and edges, to the edges and centres of other " +
                "panels, and to the VikingOS clock, weight meter and compass - with a gold guide line across the " +
                "screen showing what you lined up with. Applies to moving an element, to dragging a corner grip " +
                "to resize one, and to dragging the HUD widgets. Hold Ctrl to drag freehand - no snapping - for " +
                "as long as you hold it (Alt still works too).");
            // Range 1..30 pixels with a default of 8 and no legacy key.
            layoutSnapDistance = BindLocalRanged(config, "7 - Layout", "Snap Distance",
                8f,
                "How close, in screen pixels, an edge has to come to a guide before it snaps to it. Small " +
                "values make snapping feel precise but hard to catch; large ones make it hard to place " +
                "something deliberately NEAR an edge without landing on it. Raise it on a 4K screen, " +
                "where the same distance is a smaller part of the picture.", 1f, 30f);
            layoutSectionMode = BindLocal(config, "7 - Layout", "Grab Whole Sections",
                true,
                "While on, clicking anywhere inside a panel in edit mode picks up the WHOLE panel - everything " +
                "in it moves together, which is almost always what you want. Hold Shift while you click to " +
                "reach the individual piece under the cursor instead (this was Ctrl before 0.9.5 - Ctrl now " +
                "drags freehand, without snapping). " +
                "Turn this off to go back to the reverse: pieces by default, and the panel only by its red " +
                "border. Either way, choosing a row from the list above always selects exactly that row.");
            layoutUprightText = BindLocal(config, "7 - Layout", "Keep Text Upright When Rotated",
                Legacy("11 - Layout", "Keep Text Upright When Rotated", true),
                "Rotating an element rotates everything inside it, labels included - so turning the health " +
                "bar on its side turns its numbers on their side too. With this on, VikingOS cancels the " +
                "rotation back out of the text and the ICONS: the numbers keep the position the rotation " +
                "gave them, so they still travel along a vertical bar, but they stay the right way up and " +
                "readable, and a rotated status effect row keeps its icons square instead of tipping every " +
                "buff on its corner. Bar fills and panel backgrounds still turn with the panel, because those " +
                "are the shape of the thing rather than something to read. Turn it off if you actually want " +
                "everything to turn together.");

            // Local, not server-owned, with its legacy default from 4 - Compatibility / Disable KG
            // Chat.
            killKgChat = BindLocal(config, "9 - Compatibility", "Disable KG Chat",
                Legacy("4 - Compatibility", "Disable KG Chat", true),
                "KG Chat (bundled inside KG Marketplace & Server NPCs) replaces Valheim's chat " +
                "outright - it DESTROYS the vanilla Chat component, deactivates the vanilla input " +
                "field and unregisters vanilla's ChatMessage RPC, then installs its own. VikingOS " +
                "cannot skin, extend or coexist with what is no longer there. While this is on, " +
                "VikingOS stops that swap from ever happening; the rest of KG Marketplace - the " +
                "marketplace, NPCs, quests, everything else - is untouched and works normally. " +
                "NOTE: if you run the server, the tidier fix is KG's own switch - set " +
                "EnableKGChat=false in the server's MarketPlace.cfg (it defaults to true and is " +
                "server-side only, so it cannot be set from a client). This setting is for when you " +
                "are NOT the admin. Turn it OFF to keep KG Chat and give up VikingOS's chat " +
                "features.");

            // A new local toggle, default true, with no legacy key.
            questWindows = BindLocal(config, "9 - Compatibility", "IxtaLix Quest Windows", true,
                "IxtaLixOnline has quest windows of its own - a giver's dialog, a journal, a " +
                "small tracker - plain ones, there so the quests work with no other mod. With " +
                "this on, VikingOS draws them instead, in the same gilt frame as every other " +
                "VikingOS window, and IxtaLix's plain ones stay hidden: the dialog opens when " +
                "you speak to a giver, the journal opens and closes on IxtaLixOnline's own " +
                "journal key, and the tracker is the Quest Tracker widget (6 - HUD Widgets). " +
                "IxtaLix still decides everything - what you may take, what a quest asks, what " +
                "it pays - VikingOS only draws it and sends your clicks back. It does nothing " +
                "outside a world that runs IxtaLixOnline, nor with a IxtaLixOnline too old to " +
                "offer it; IxtaLix's own windows serve then. Turn it OFF to have IxtaLix's plain " +
                "windows back. Applies live.");
            // Bound locally with J as the default shortcut.
            questJournalKey = BindLocal(config, "9 - Compatibility", "Quest Journal Key",
                new KeyboardShortcut(KeyCode.J),
                "Opens and closes the quest journal while VikingOS is drawing the IxtaLix " +
                "quest windows. In the journal, tick a quest to pin it to the screen. " +
                "IxtaLixOnline's own journal key (L unless it has been changed) opens it too, " +
                "so nobody who learned that one is left without. Applies live.");

            // The Hall of Arms entries are all local, with no legacy keys. This one defaults to
            // ArmsEngineMode.Auto.
            hallOfArmsEngine = BindLocal(config, "10 - Hall of Arms", "Slots", ArmsEngineMode.Auto,
                "Hall of Arms gives your equipment its own slots: three rows after your bag that hold what " +
                "you wear (helm, chest, legs, cape, utility, trinket, and the slots of Jewelcrafting, " +
                "Backpacks and BowsBeforeHoes when they are installed) plus three quick slots. " +
                "Auto turns it on unless AzuExtendedPlayerInventory is " +
                "installed; then VikingOS stays out of its way and only skins its panel. Off empties the rows " +
                "into your bag (gear stays worn) and gives the inventory back to vanilla. Before removing " +
                "VikingOS, set this to Off or type vikingos_slots_unpack, or Valheim will drop whatever is " +
                "still in the rows at your feet.");
            hallOfArmsExtraUtility = BindLocal(config, "10 - Hall of Arms", "Wishbone and Demister Slots", true,
                "The Wishbone and the Demister (Wisplight) get slots of their own, so both can be worn " +
                "alongside whatever is in the Utility slot (a Megingjord, say). Off: they are plain Utility " +
                "items again, one at a time, as in vanilla.");
            // Sized to 3. The braces below scope the key list to the loop that fills this array.
            hallOfArmsQuickKeys = new ConfigEntry<KeyboardShortcut>[3];
            {
                // Parallel to the entry array: keys[i] is read for every index of
                // hallOfArmsQuickKeys, so this list needs at least as many keys as the array has
                // slots.
                KeyCode[] keys = { KeyCode.Z, KeyCode.X, KeyCode.C };
                // Example: i = 0 binds Quick Slot 1 Key to Z with LeftAlt, and i = 2 binds Quick
                // Slot 3 Key to C with LeftAlt.
                for (int i = 0; i < hallOfArmsQuickKeys.Length; i++)
                    hallOfArmsQuickKeys[i] = BindLocal(config, "10 - Hall of Arms", $"Quick Slot {i + 1} Key",
                        new KeyboardShortcut(keys[i], KeyCode.LeftAlt),
                        $"Uses whatever is in quick slot {i + 1} of the Hall of Arms pouch (drink the mead, eat " +
                        "the food, take up the tool), the way the hotbar keys use the bag's top row.");
            }
            hallOfArmsPanel = BindLocal(config, "10 - Hall of Arms", "Show Panel", true,
                "The Hall of Arms panel beside your inventory: your figure in a carved doorway, every slot " +
                "round it, the pouch, the rune stones. Off hides the panel (the slots still work; their cells " +
                "then show nowhere, so keep it on unless you are testing).");
            // Enum entry defaulting to ArmsPreset.UoBody.
            hallOfArmsArrangement = BindLocal(config, "10 - Hall of Arms", "Arrangement", ArmsPreset.UoBody,
                "Where the slots sit. UoBody: in two columns either side of your figure, the way Ultima " +
                "Online's paperdoll does it. Strip: in a column of wells on the right. Grid: in three columns " +
                "to the left. Each arrangement keeps its own socket moves from the layout editor (F10).");
            // Enum entry defaulting to HallLook.Auto.
            hallOfArmsLook = BindLocal(config, "10 - Hall of Arms", "Look", HallLook.Auto,
                "Norse: carved oak, iron bands, runes. Leather: the IxtaLix leather and brass (only where " +
                "IxtaLix's art is installed). Auto: Leather in IxtaLix, Norse everywhere else.");
            // Range 0.4..1.6, with a default of 0.85 that already lies inside it.
            hallOfArmsScale = BindLocalRanged(config, "10 - Hall of Arms", "Panel Scale", 0.85f,
                "The panel's size. The layout editor (F10) can move and scale it further, and remembers that " +
                "per resolution.", 0.4f, 1.6f);
            hallOfArmsGlow = BindLocal(config, "10 - Hall of Arms", "Drag Glow", true,
                "While you carry an item, the sockets that take it glow and the rest dim.");
            hallOfArmsOutlines = BindLocal(config, "10 - Hall of Arms", "Empty Slot Outlines", true,
                "An empty socket shows a faint outline of what goes there.");
            hallOfArmsDressOnDrop = BindLocal(config, "10 - Hall of Arms", "Dress On Drop", true,
                "Drop an item on your figure and it goes to its slot (a weapon goes into your hand).");
            hallOfArmsKey = BindLocal(config, "10 - Hall of Arms", "Hall of Arms Key", new KeyboardShortcut(KeyCode.P),
                "Opens the Hall of Arms on its own, away from the inventory, to look at and change what you wear.");

            // Legacy uses the same section and key here, so it only matters if the stored text
            // fails to bind as it stands.
            debugLogging = BindLocal(config, "99 - Debug", "Debug Logging",
                Legacy("99 - Debug", "Debug Logging", false),
                "Verbose per-message and per-action logging to the BepInEx console: item shares " +
                "sent and received, link resolution and why anything was rejected, drag detection, " +
                "and panel visibility. Off by default because it is noisy. Toggle it live with " +
                "the 'vikingos_debug' console command, which also prints a status summary.");
            // Bound like Debug Logging, with the same section in the old and new layout.
            debugOverlay = BindLocal(config, "99 - Debug", "Debug Overlay",
                Legacy("99 - Debug", "Debug Overlay", false),
                "Draws a compact live state readout in the chat panel: visibility gates, drag " +
                "state, cached share count. Independent of Debug Logging - useful when the " +
                "question is 'why is nothing happening' rather than 'what happened'.");

            // Dropping the dictionary releases the parsed file text and makes any later Legacy
            // call return its fallback at once. Old values can therefore only shape defaults
            // during this one Init.
            _legacy = null;
        }

        /// <summary>
        /// Returns a new array on each call, so a caller that changes the array does not affect the
        /// next one. Every element is read from the static fields when the method runs, so it has
        /// to be called after Init; before that the array would hold nulls.
        /// </summary>
        public static ConfigEntryBase[] PresetEntries() => new ConfigEntryBase[]
        {
            hudClock, hudWeight, hudCompass,
            hudClockX, hudClockY, hudWeightX, hudWeightY, hudCompassX, hudCompassY,
            hudClockScale, hudWeightScale, hudCompassScale, hudQuestTracker, hudQuestTrackerX, hudQuestTrackerY,
            hudQuestTrackerScale, hudQuestTrackerOpacity, questDialogX, questDialogY, questJournalX, questJournalY,
            hudCompassPins, hudCompassPlayers, hudCompassPinLabel, hudCompassPinRange, hudCompassPinLimit, hudCompassPinSize,
            shareBoxX, shareBoxY, layoutMenuX, layoutMenuY, tradeWindowX, tradeWindowY,
            frameStyle, uoArtSkin,
            uiGoldColour, uiDeriveTones, uiMetalShadow, uiMetalHighlight,
            uiPanelColour, uiPanelOpacity, uiTextColour, uiMutedTextColour,
            uiTextScale, uiFontSizeDelta, uiTitleSizeDelta, uiSubTitleSizeDelta, uiHeaderSizeDelta,
            uiButtonSizeDelta, uiRowSizeDelta, uiFooterSizeDelta, uiFieldSizeDelta,
            chatTextSize, chatEmoteSize, chatLogClipped,
        };

        /// <summary>
        /// Hides the entry from a settings browser through ConfigManagerAttributes.Browsable =
        /// false and registers it with configSync, so a connected client uses the server's value
        /// rather than its own file while the lock entry is on.
        /// </summary>
        private static ConfigEntry<T> BindServerOwned<T>(ConfigFile config, string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> entry = config.Bind(section, key, defaultValue,
                new ConfigDescription(description, null, new ConfigManagerAttributes { Browsable = false }));
            configSync.AddConfigEntry(entry);
            return entry;
        }

        /// <summary>
        /// Like BindServerOwned, registers the entry with configSync, but keeps a plain string
        /// description, so the entry stays browsable.
        /// </summary>
        private static ConfigEntry<T> BindSynced<T>(ConfigFile config, string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> entry = config.Bind(section, key, defaultValue, description);
            configSync.AddConfigEntry(entry);
            return entry;
        }

        /// <summary>
        /// Builds one ThemeOptions value from the current entries and hands it to
        /// GiltFrameTheme.EnsureBuilt. Because of the null guards, it can run with most entries
        /// unbound.
        /// </summary>
        public static void ApplyTheme()
        {
            // Starts from ThemeOptions.Default, so any field that is not assigned below, or whose
            // entry is null, keeps its default.
            ThemeOptions o = ThemeOptions.Default;
            // Unbound, it gives the Gilt style.
            o.Frame = frameStyle != null ? frameStyle.Value : SharedUI.FrameStyle.Gilt;
            o.Metal = uiGoldColour.Value;
            // An unbound Derive Metal Tones counts as on, matching the entry's own default of
            // true.
            o.DeriveTones = uiDeriveTones == null || uiDeriveTones.Value;
            o.Deep = uiMetalShadow != null ? uiMetalShadow.Value : o.Deep;
            o.Bright = uiMetalHighlight != null ? uiMetalHighlight.Value : o.Bright;
            o.Panel = uiPanelColour != null ? uiPanelColour.Value : o.Panel;
            o.PanelOpacity = uiPanelOpacity != null ? uiPanelOpacity.Value : o.PanelOpacity;
            o.Text = uiTextColour != null ? uiTextColour.Value : o.Text;
            o.MutedText = uiMutedTextColour != null ? uiMutedTextColour.Value : o.MutedText;
            // uiTextScale and uiFontSizeDelta, like uiGoldColour above, are read without a null
            // check, so this method relies on Init having bound them.
            o.Scale = uiTextScale.Value;
            o.BodyDelta = uiFontSizeDelta.Value;
            // Each per-kind delta falls back to 0 when unbound, so an unbound entry adds nothing
            // on top of BodyDelta.
            o.TitleDelta = uiTitleSizeDelta != null ? uiTitleSizeDelta.Value : 0;
            o.SubTitleDelta = uiSubTitleSizeDelta != null ? uiSubTitleSizeDelta.Value : 0;
            o.HeaderDelta = uiHeaderSizeDelta != null ? uiHeaderSizeDelta.Value : 0;
            o.ButtonDelta = uiButtonSizeDelta != null ? uiButtonSizeDelta.Value : 0;
            o.RowDelta = uiRowSizeDelta != null ? uiRowSizeDelta.Value : 0;
            o.FooterDelta = uiFooterSizeDelta != null ? uiFooterSizeDelta.Value : 0;
            o.FieldDelta = uiFieldSizeDelta != null ? uiFieldSizeDelta.Value : 0;
            // All fields are gathered first, and EnsureBuilt receives the complete value in one
            // call.
            GiltFrameTheme.EnsureBuilt(o);
        }

        /// <summary>
        /// Thin wrapper over config.Bind with a plain description: no range, no sync, and visible
        /// in a settings browser.
        /// </summary>
        private static ConfigEntry<T> BindLocal<T>(ConfigFile config, string section, string key, T defaultValue, string description)
        {
            return config.Bind(section, key, defaultValue, description);
        }

        /// <summary>
        /// Clamps only the default before binding. The AcceptableValueRange attached to the
        /// description is what BepInEx uses to keep later values inside min..max. Example: default
        /// 50 with 12..40 binds a default of 40.
        /// </summary>
        private static ConfigEntry<float> BindLocalRanged(ConfigFile config, string section, string key, float defaultValue, string description, float min, float max)
        {
            return config.Bind(section, key, Mathf.Clamp(defaultValue, min, max),
                new ConfigDescription(description, new AcceptableValueRange<float>(min, max)));
        }

        /// <summary>
        /// The int counterpart of BindLocalRanged, with the same clamping of the default and the
        /// same range attached to the description.
        /// </summary>
        private static ConfigEntry<int> BindLocalRangedInt(ConfigFile config, string section, string key, int defaultValue, string description, int min, int max)
        {
            return config.Bind(section, key, Mathf.Clamp(defaultValue, min, max),
                new ConfigDescription(description, new AcceptableValueRange<int>(min, max)));
        }

        // Key/value pairs already present in the config file, read before Init binds
        // anything so that settings saved under older sections can carry over.
        private static Dictionary<string, string> _legacy;

        /// <summary>
        /// A minimal reader of the file's text: it keeps section headers and key = value pairs, and
        /// skips everything else. It never throws to Init.
        /// </summary>
        private static void LoadLegacy(ConfigFile config)
        {
            // Created before anything can fail, so Legacy always finds a dictionary during Init,
            // even an empty one. Case-insensitive matching lets [2 - ui theme] match a lookup for
            // 2 - UI Theme.
            _legacy = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string path = config.ConfigFilePath;
                // With no path or no file yet, as on a first run, the dictionary stays empty and
                // every Legacy call returns its fallback.
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                    return;

                // Pairs that appear before any header are stored under an empty section name.
                string section = string.Empty;
                foreach (string raw in File.ReadAllLines(path))
                {
                    string line = raw.Trim();
                    // Lines are trimmed first, so indented comments and blank lines are skipped as
                    // well.
                    if (line.Length == 0 || line[0] == '#')
                        continue;
                    // Example: [3 - Chat] sets section to 3 - Chat. The brackets are removed and
                    // the inner text is trimmed.
                    if (line[0] == '[' && line[line.Length - 1] == ']')
                    {
                        section = line.Substring(1, line.Length - 2).Trim();
                        continue;
                    }
                    // The split happens at the first '=', so a value that itself contains '='
                    // keeps the rest of its text.
                    int eq = line.IndexOf('=');
                    // Skips lines with no '=' (IndexOf returns -1) and lines that start with '='
                    // (index 0), since neither has a key.
                    if (eq <= 0)
                        continue;
                    // Example: Clock X = 0.45 under [10 - Window Positions] stores 0.45 under that
                    // section and Clock X. A repeated key overwrites the earlier one, so the last
                    // occurrence wins.
                    _legacy[LegacyKey(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
            catch (Exception ex)
            {
                // The failure is only logged. Whatever is already in the dictionary stays there,
                // and any missing key simply returns its fallback in Legacy.
                Plugin.Log.LogWarning("could not read the existing config for migration (non-fatal, 0.8.x settings may return to defaults). Reason: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds the composite key used to store and look up section/key pairs.
        /// </summary>
        private static string LegacyKey(string section, string key)
        {
            return section + "\u0001" + key;
        }

        // The value a 0.8.x install most likely left in this section/key, or the
        // fallback if there is nothing to carry over.
        private static T Legacy<T>(string oldSection, string oldKey, T fallback)
        {
            // After Init sets _legacy to null, this returns the fallback without looking anything
            // up.
            if (_legacy == null)
                return fallback;
            if (!_legacy.TryGetValue(LegacyKey(oldSection, oldKey), out string raw))
                return fallback;
            try
            {
                // TomlTypeConverter parses the raw text with the converter registered for T.
                // Example: true becomes a bool, and 18 becomes 18f for a float.
                return (T)TomlTypeConverter.ConvertToValue(raw, typeof(T));
            }
            catch
            {
                // Any failure to convert, such as text that does not parse as T, gives the
                // fallback rather than stopping Init.
                return fallback;
            }
        }
    }
}
