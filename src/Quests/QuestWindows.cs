/*
 * Takes over drawing of the quest dialog and journal windows from IxtalixQuestBridge while all
 * quest logic stays behind that bridge. Each Tick polls the bridge, claims or releases the quest
 * UI depending on the config switch, the world and the binding, and re-reads the journal and
 * dialog JSON on a timer or after a bridge event. It also syncs pins, handles the journal keys and
 * runs a watchdog. Draw runs from OnGUI: it lays out whichever window is open with a Flow,
 * measuring first and then drawing, and queues every button press into Pending, which runs after
 * both windows are drawn. Any exception ends in Fail, which hands the UI back for the rest of the
 * session, and the Harmony prefix on Menu.Show keeps Esc from opening the game menu while a window
 * is open.
 */
using System;
using System.Collections.Generic;
using VelriRen.Configuration;
using VelriRen.HallOfArms;
using VelriRen.Skin;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using SharedUI;
using TMPro;
using UnityEngine;

namespace VelriRen.Quests;

/// <summary>
/// VikingOS draws IxtaLix's quest windows for it.
///
/// The quest data, the offers, progress, abandonment and rewards all stay in IxtaLix: every
/// choice the player makes goes through its bridge. What VikingOS owns is the drawing, so once
/// <see cref="IxtalixQuestBridge.ClaimUi"/> hands the quest UI over, the windows are drawn here.
///
/// Two windows:
///   * the dialog that appears when a quest-giver is spoken to, where the accept, decline and
///     turn-in buttons live; and
///   * the journal, which lists active and finished quests with their progress and a pin beside
///     each active one; the pinned ones are handed to the tracker through PinnedBlocks.
///
/// When this is switched off, the quest UI is held by another skin, or the windows have failed,
/// IxtaLix keeps its own windows.
/// </summary>
internal static class QuestWindows
{
    /// <summary>
    /// Key under which UIFocus records the cursor and input claims; the same string is used to set
    /// and to clear them in PumpInputClaim, ResetSession and Fail.
    /// </summary>
    public const string WindowId = "VikingOS_QuestWindows";

    /// <summary>
    /// All messages from this class go to this one source, so its warnings and errors can be found
    /// together.
    /// </summary>
    private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("VikingOS.Quests");

    // id -> option chosen, only for dialogs that are open. Lost when the dialog closes, which is
    // right: the reward is picked at the moment the quest is turned in.
    private static readonly Dictionary<string, int> Picked = new(StringComparer.Ordinal);

    // id -> the giver's line after a refusal, shown under the entry while the dialog is open.
    private static readonly Dictionary<string, string> Refused = new(StringComparer.Ordinal);

    // Actions gathered during the OnGUI and done all together right after it, once nothing can be
    // mid-walk over the lists they would change.
    private static readonly Queue<Action> Pending = new();

    /// <summary>
    /// Fallback poll period for Refresh. Because it is measured in unscaled time, a paused or
    /// slowed game still re-reads the bridge at this rate.
    /// </summary>
    private const float ReadInterval = 0.4f; // seconds, unscaledTime
    /// <summary>
    /// After ClaimUi refuses, TryClaim waits this long before asking again, so a refusal is not
    /// retried every frame.
    /// </summary>
    private const float ClaimRetrySeconds = 2f;

    /// <summary>
    /// True from a successful ClaimUi until Unclaim. While it is false, Tick stops right after the
    /// claim logic and Active is false, so Draw only hides the frames.
    /// </summary>
    private static bool _claimed;
    /// <summary>
    /// Nothing in the class sets this back to false; ClearState and ResetSession leave it alone, so
    /// the windows stay off for later worlds in the same run.
    /// </summary>
    private static bool _failed;             // gave up for this session
    /// <summary>
    /// Owner name the bridge reported at the last refused claim, or null after a successful one;
    /// TryClaim compares against it so the refusal is logged once per owner.
    /// </summary>
    private static string? _refusedBy;
    /// <summary>
    /// TryClaim returns at once while Time.unscaledTime is below this value.
    /// </summary>
    private static float _claimRetryAt;

    /// <summary>
    /// Last parsed journal. It is null before the first read, when the bridge returns no journal
    /// JSON, and after ClearState.
    /// </summary>
    private static QuestJournal? _journal;
    /// <summary>
    /// Raw journal JSON last seen; Refresh parses again only when the new text differs ordinally
    /// from this one.
    /// </summary>
    private static string? _journalText;
    /// <summary>
    /// Open dialog as last parsed; non-null means the dialog window is open, and it takes priority
    /// over the journal.
    /// </summary>
    private static QuestDialog? _dialog;
    /// <summary>
    /// Raw dialog JSON last seen, compared ordinally like _journalText; it is cleared whenever the
    /// dialog is dropped so the next text always counts as new.
    /// </summary>
    private static string? _dialogText;

    /// <summary>
    /// The player's wish to see the journal; the window only shows when a journal has also been
    /// parsed (see JournalShown).
    /// </summary>
    private static bool _journalOpen;
    /// <summary>
    /// Which journal tab is showing: false for active quests, true for finished ones.
    /// </summary>
    private static bool _showFinished;
    /// <summary>
    /// May name a quest that has since left the journal; SelectedId then falls back to the first
    /// active quest rather than clearing this.
    /// </summary>
    private static string? _selected;
    /// <summary>
    /// Quest id whose Abandon button has been clicked once. A second click on the same id abandons
    /// it, and any other selection, opening or closing disarms it.
    /// </summary>
    private static string? _armedAbandon;
    // The frame a window last closed, so the Esc press that closed it does not also open the menu.
    private static int _closedFrame = -10;
    private static float _nextRead;          // when to look at the state again (fallback poll)
    /// <summary>
    /// Set by bridge events, a successful claim and ToggleJournal; it makes the next Tick call
    /// Refresh without waiting for _nextRead.
    /// </summary>
    private static bool _readNow;

    /// <summary>
    /// Guards HookEvents so the bridge events are subscribed only once per run; nothing here
    /// unsubscribes them.
    /// </summary>
    private static bool _hooked;
    /// <summary>
    /// Shared empty list, so PinnedBlocks returns a list rather than null when there is nothing to
    /// show.
    /// </summary>
    private static readonly List<TrackerBlock> NoBlocks = new();
    /// <summary>
    /// Last tracker blocks built from the journal and pins; replaced, not edited, on each rebuild.
    /// </summary>
    private static List<TrackerBlock> _blocks = NoBlocks;
    /// <summary>
    /// Set whenever the pins or the journal change; PinnedBlocks rebuilds lazily on its next read
    /// and clears it.
    /// </summary>
    private static bool _blocksDirty = true;
    /// <summary>
    /// The extra count QuestTracker.Build reports through its out parameter, exposed through
    /// PinnedOverflow.
    /// </summary>
    private static int _blocksMore;

    // The self-test: a window that is OPEN but never drawn is invisible to the player while still
    // holding the cursor and the game input. After 1.5 seconds and 20 frames open with nobody
    // drawing, we close them and log why; three times in a row and the windows are off for the
    // session.
    private static float _lastDrawAt = -10f;
    /// <summary>
    /// Starts far in the past so that, with _lastDrawAt at -10, the Max in Watchdog picks
    /// _openSince and _openFrame for a window opened before any draw.
    /// </summary>
    private static int _lastDrawFrame = -100;
    /// <summary>
    /// -1 means no window is open; Watchdog stamps it, with _openFrame, on the first Tick it sees
    /// one open.
    /// </summary>
    private static float _openSince = -1f;
    private static int _openFrame;
    /// <summary>
    /// Consecutive trips only: Drawn sets it back to 0 as soon as a window is actually drawn.
    /// </summary>
    private static int _watchdogTrips;
    /// <summary>
    /// Both limits must be passed before a trip. At 60 fps, 1.5 s is 90 frames, so the time
    /// decides; at 10 fps, 1.5 s is only 15 frames, so the trip waits for frame 20, about 2 s.
    /// </summary>
    private const float WatchdogSeconds = 1.5f;
    private const int WatchdogFrames = 20;

    /// <summary>
    /// Frame of the last ToggleJournal; -1 lets the very first toggle through.
    /// </summary>
    private static int _toggledFrame = -1;

    // The wheel, read once per frame in Tick.
    private static float _wheel;

    /// <summary>
    /// Colour for finished objectives, their dots and their bars.
    /// </summary>
    private static readonly Color Green = new(0.53f, 0.82f, 0.47f, 1f);
    /// <summary>
    /// Colour for the locked and retired tags picked in TagStyle.
    /// </summary>
    private static readonly Color Red = new(0.88f, 0.45f, 0.42f, 1f);

    /// <summary>
    /// Each window keeps its own frame, so dragging the dialog never moves the journal.
    /// </summary>
    private static readonly WindowFrame DialogFrame = new();
    private static readonly WindowFrame JournalFrame = new();
    /// <summary>
    /// Ids come from hashing fixed names, so GUI.Window gets the same id every frame and keeps its
    /// drag state.
    /// </summary>
    private static readonly int DialogWindowId = "VikingOS_QuestDialog".GetStableHashCode();
    private static readonly int JournalWindowId = "VikingOS_QuestJournal".GetStableHashCode();

    /// <summary>
    /// Scroll offsets for the dialog body, the journal list and the journal detail. ClearState
    /// zeroes all three, and openings and tab or selection changes zero the one they affect.
    /// </summary>
    private static Vector2 _dialogScroll;
    private static Vector2 _journalListScroll;
    private static Vector2 _journalDetailScroll;

    // --- state seen from outside ---------------------------------------------------------------

    public static bool Active => _claimed && !_failed;

    /// <summary>
    /// The journal window needs both the player's wish and a parsed journal; either one alone draws
    /// nothing.
    /// </summary>
    private static bool JournalShown => _journalOpen && _journal != null;

    /// <summary>
    /// False whenever the windows are not Active, even if stale state is left over; an open dialog
    /// counts even when the journal is closed.
    /// </summary>
    public static bool WindowOpen => Active && (_dialog != null || JournalShown);

    /// <summary>
    /// Blocks for the pinned active quests, built lazily by QuestTracker.Build and cached until
    /// _blocksDirty is set again.
    /// </summary>
    public static List<TrackerBlock> PinnedBlocks
    {
        get
        {
            // Not Active or no journal gives the shared empty list without touching the cache.
            if (!Active || _journal == null)
            {
                return NoBlocks;
            }
            if (_blocksDirty)
            {
                // QuestPins.IsPinned is passed as the filter, and the overflow count comes back
                // through the out parameter.
                _blocks = QuestTracker.Build(_journal, QuestPins.IsPinned, out _blocksMore);
                _blocksDirty = false;
            }
            return _blocks;
        }
    }

    /// <summary>
    /// While the cache is dirty _blocksMore belongs to an old build, so 0 is returned; read
    /// PinnedBlocks first to get a current number.
    /// </summary>
    public static int PinnedOverflow => _blocksDirty ? 0 : _blocksMore;

    /// <summary>
    /// Screen rectangle of the window currently drawn, or an empty Rect when none is open.
    /// </summary>
    public static Rect PanelRect
    {
        get
        {
            if (!WindowOpen)
            {
                return default;
            }
            // The dialog wins over the journal here, in the same order Draw uses to choose which
            // window to draw.
            return _dialog != null ? DialogFrame.Rect : JournalFrame.Rect;
        }
    }

    /// <summary>
    /// True while a window is open and on the next frame after one closes. For example, closed at
    /// frame 100: at 101 the difference is 1, so the menu is still blocked; at 102 it is 2 and the
    /// menu may open.
    /// </summary>
    public static bool SwallowsMenu => Active && (WindowOpen || Time.frameCount - _closedFrame <= 1);

    /// <summary>
    /// One-line status for diagnostics, built from the config switch, the claim state, the journal
    /// counts, the pin count and which windows are open.
    /// </summary>
    public static string Describe()
    {
        // The chain is checked in order, so the first matching condition names the state; for
        // example, a switched-off config is reported even after a failure.
        string state = !ConfigManager.questWindows.Value ? "switched off"
            : _failed ? "FAILED this session (IxtaLix's own windows are serving)"
            : _claimed ? "drawing"
            : _refusedBy != null ? "not drawing: the quest UI is held by " + _refusedBy
            : !IxtalixQuestBridge.Bound ? "not drawing: " + IxtalixQuestBridge.Problem
            : !IxtalixMode.Active ? "waiting (not in a IxtaLix world)"
            : "waiting";
        // Counts come from the last parsed journal; "not read" means nothing has been parsed since
        // the last clear.
        string journal = _journal != null
            ? _journal.Active.Count + " active, " + _journal.Done.Count + " finished"
            : "not read";
        // Gives, for example, "drawing; journal 2 active, 5 finished, 1 pinned; dialog closed;
        // journal window open".
        return string.Format("{0}; journal {1}, {2} pinned; ", state, journal, QuestPins.Count)
            + "dialog " + (_dialog != null ? "open with " + _dialog.NpcName : "closed")
            + "; journal window " + (JournalShown ? "open" : "closed");
    }

    // --- per frame -----------------------------------------------------------------------------

    public static void Tick()
    {
        // Runs once per frame. Any exception from the steps below ends in Fail, which turns the
        // windows off for the session.
        try
        {
            // Poll runs before HookEvents, so a bridge that binds during this poll gets its events
            // attached on the same frame.
            IxtalixQuestBridge.Poll();
            HookEvents();

            // Every condition must hold to want the UI. The config entry is checked for null
            // before its Value is read.
            bool wanted = !_failed
                && ConfigManager.questWindows != null
                && ConfigManager.questWindows.Value
                && IxtalixQuestBridge.Bound
                && IxtalixMode.Active;
            // TryClaim is throttled by _claimRetryAt, so calling it every frame while wanted is
            // cheap.
            if (wanted && !_claimed)
            {
                TryClaim();
            }
            else if (!wanted && _claimed)
            {
                // Losing any condition, for example leaving the world or switching the config off,
                // hands the UI back and clears all window state.
                Unclaim("no longer wanted");
            }
            // Until the claim succeeds nothing below runs: no pins, no reads, no keys.
            if (!_claimed)
            {
                return;
            }

            // Without a living local player the windows are shut and the rest of the frame is
            // skipped; the next Tick tries again.
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead())
            {
                if (_journalOpen || _dialog != null)
                {
                    CloseAll();
                }
                return;
            }

            // QuestPins.Sync returning true means the pins changed, so the tracker cache is marked
            // stale and the pins are pruned against the current journal when there is one.
            if (QuestPins.Sync(player))
            {
                _blocksDirty = true;
                if (_journal != null)
                {
                    QuestPins.Prune(_journal);
                }
            }

            // Unscaled time keeps the poll and the watchdog running while the game is paused.
            float now = Time.unscaledTime;
            // Reads when an event asked for it or the interval has passed; the next timed read is
            // then pushed 0.4 s ahead either way.
            if (_readNow || now >= _nextRead)
            {
                _readNow = false;
                _nextRead = now + ReadInterval;
                Refresh();
                // A failed parse inside Refresh has already unclaimed, so the rest of the frame
                // must not run on cleared state.
                if (_failed || !_claimed)
                {
                    return;
                }
            }

            // Keys are handled after the read, so a toggle sees the journal as it stands this
            // frame.
            HandleJournalKeys();
            // Refresh can drop the journal to null; the wish to show it is dropped too, so it does
            // not reopen by itself when a journal returns.
            if (_journalOpen && _journal == null)
            {
                _journalOpen = false;
            }
            // Runs after the keys, so a window opened by a key this frame starts its watchdog
            // clock now.
            Watchdog(now);
            // Captured last, so the wheel value is ready for this frame's OnGUI passes.
            WheelScroll();
        }
        catch (Exception ex)
        {
            Fail("Tick", ex);
        }
    }

    /// <summary>
    /// Measures how long a window has been open since the later of its opening and its last draw,
    /// in seconds and in frames, and trips only when both limits are passed.
    /// </summary>
    private static void Watchdog(float now)
    {
        // No window open resets the clock, so the next opening is timed from its own start.
        if (!WindowOpen)
        {
            _openSince = -1f;
            return;
        }
        if (_openSince < 0f)
        {
            _openSince = now;
            _openFrame = Time.frameCount;
        }
        // For example, open at 10.0 s and last drawn at 11.0 s: at 12.4 s the gap is 1.4 s, so no
        // trip; at 12.6 s it is 1.6 s and the frame count is checked next.
        if (now - Mathf.Max(_openSince, _lastDrawAt) <= WatchdogSeconds)
        {
            return;
        }
        if (Time.frameCount - Math.Max(_openFrame, _lastDrawFrame) < WatchdogFrames)
        {
            return;
        }
        // Cleared before CloseAll, so a window opened again is timed afresh.
        _openSince = -1f;
        _watchdogTrips++;
        Log.LogWarning(string.Format(
            "quests: a quest window was open for {0}+ frames over {1:F1} s without being drawn (something earlier in OnGUI is probably failing), so it was closed to give the cursor and the keyboard back (trip {2} of 3).",
            WatchdogFrames, WatchdogSeconds, _watchdogTrips));
        // CloseAll also closes the bridge's dialog when one was open here, giving the cursor and
        // input back.
        CloseAll();
        // The third trip in a row without any draw in between turns the windows off for the
        // session.
        if (_watchdogTrips >= 3)
        {
            Fail("the watchdog", new InvalidOperationException("the quest windows were open but never drawn, three times in a row"));
        }
    }

    /// <summary>
    /// Called by Draw right after a window's GUI.Window call, so the watchdog can see that drawing
    /// really happens.
    /// </summary>
    private static void Drawn()
    {
        _lastDrawAt = Time.unscaledTime;
        _lastDrawFrame = Time.frameCount;
        // Only consecutive trips count, so any successful draw starts the count over.
        _watchdogTrips = 0;
    }

    /// <summary>
    /// Sets the cursor and input claims together, both on or both off, every call. A failure while
    /// checking counts as no window, so the game keeps its input.
    /// </summary>
    public static void PumpInputClaim()
    {
        bool claim;
        try
        {
            claim = WindowOpen && Player.m_localPlayer != null;
        }
        catch (Exception)
        {
            claim = false;
        }
        UIFocus.SetWantsCursor(WindowId, claim);
        UIFocus.SetBlocksGameInput(WindowId, claim);
    }

    /// <summary>
    /// Called when the world ends: hands the UI back, clears all window state and drops both focus
    /// claims. _failed, _hooked and the watchdog fields are left as they are.
    /// </summary>
    public static void ResetSession()
    {
        try
        {
            if (_claimed)
            {
                Unclaim("the world ended");
            }
            ClearState();
            UIFocus.SetWantsCursor(WindowId, false);
            UIFocus.SetBlocksGameInput(WindowId, false);
        }
        catch (Exception ex)
        {
            // Any error here is logged as a warning only and never calls Fail.
            Log.LogWarning("quests: reset failed (non-fatal). Reason: " + ex.Message);
        }
    }

    // --- claiming the quest UI -----------------------------------------------------------------

    private static void TryClaim()
    {
        // Within ClaimRetrySeconds of a refusal the bridge is not asked again.
        if (Time.unscaledTime < _claimRetryAt)
        {
            return;
        }
        // On success the first Refresh is forced for the next Tick instead of waiting up to 0.4 s.
        if (IxtalixQuestBridge.ClaimUi())
        {
            _claimed = true;
            _refusedBy = null;
            _readNow = true;
            Log.LogInfo("quests: VikingOS now draws IxtaLix's quest windows.");
            return;
        }
        _claimRetryAt = Time.unscaledTime + ClaimRetrySeconds;
        // A null owner from the bridge is reported as "another skin".
        string owner = IxtalixQuestBridge.UiOwner() ?? "another skin";
        // Logged only when the owner changes, so a refusal repeated every 2 s writes one line.
        if (_refusedBy != owner)
        {
            _refusedBy = owner;
            Log.LogInfo("quests: the quest UI is held by " + _refusedBy + ", so VikingOS leaves the quest windows to it.");
        }
    }

    /// <summary>
    /// ReleaseUi is called only when the UI was actually claimed, but the state is cleared in
    /// either case.
    /// </summary>
    private static void Unclaim(string why)
    {
        if (_claimed)
        {
            IxtalixQuestBridge.ReleaseUi();
            Log.LogInfo("quests: VikingOS gave the quest UI back (" + why + ").");
        }
        _claimed = false;
        ClearState();
    }

    /// <summary>
    /// Drops the parsed data and the raw texts, so the next Refresh parses again even if the bridge
    /// text has not changed. It also drops all window, pin and scroll state. _claimed, _failed and
    /// _hooked are not touched.
    /// </summary>
    private static void ClearState()
    {
        _journal = null;
        _journalText = null;
        _dialog = null;
        _dialogText = null;
        _journalOpen = false;
        _showFinished = false;
        _selected = null;
        _armedAbandon = null;
        _readNow = false;
        Picked.Clear();
        Refused.Clear();
        Pending.Clear();
        QuestPins.Reset();
        _blocks = NoBlocks;
        _blocksMore = 0;
        _blocksDirty = true;
        // Reset, unlike Hide, also empties the Rect, so the next Layout places the window from the
        // stored config position.
        DialogFrame.Reset();
        JournalFrame.Reset();
        _journalDetailScroll = Vector2.zero;
        _journalListScroll = Vector2.zero;
        _dialogScroll = Vector2.zero;
    }

    /// <summary>
    /// Only the first failure is logged with its exception; later calls return at once.
    /// </summary>
    private static void Fail(string where, Exception ex)
    {
        if (_failed)
        {
            return;
        }
        _failed = true;
        Log.LogError(string.Format(
            "quests: VikingOS's quest windows failed in {0} and are off for this session; IxtaLix's own windows take over. Reason: {1}",
            where, ex));
        // Releasing is wrapped so that an error while failing cannot escape into Tick or Draw.
        try
        {
            Unclaim("a fault");
            UIFocus.SetWantsCursor(WindowId, false);
            UIFocus.SetBlocksGameInput(WindowId, false);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Subscribes to the bridge events once the bridge is bound; before that, every call returns
    /// and is retried on the next Tick.
    /// </summary>
    private static void HookEvents()
    {
        if (_hooked || !IxtalixQuestBridge.Bound)
        {
            return;
        }
        _hooked = true;
        // The event only marks a read for the next Tick. The parse itself is done there, not
        // inside IxtaLix's call.
        IxtalixQuestBridge.Changed += () => _readNow = true;
        // Handles the dialog opening, changing or closing on the bridge side.
        IxtalixQuestBridge.DialogChanged += OnDialogChanged;
        // Lets the bridge's own journal request open or close the window drawn here.
        IxtalixQuestBridge.JournalRequested += OnJournalRequested;
    }

    /// <summary>
    /// Any dialog change forces a read on the next Tick; a close is also applied at once, so
    /// nothing stale is drawn in the meantime.
    /// </summary>
    private static void OnDialogChanged(string? npcId)
    {
        _readNow = true;
        // The dialog was closed by IxtaLix, so the state is dropped here without calling
        // CloseDialog back.
        if (npcId == null && _dialog != null)
        {
            // Marks the closing frame, so an Esc in the same frame cannot open the game menu.
            _closedFrame = Time.frameCount;
            _dialog = null;
            _dialogText = null;
            Picked.Clear();
            Refused.Clear();
        }
    }

    /// <summary>
    /// Ignored while not Active, and while a dialog is open so the journal never opens over it from
    /// this path.
    /// </summary>
    private static void OnJournalRequested()
    {
        if (!Active || _dialog != null)
        {
            return;
        }
        ToggleJournal();
    }

    /// <summary>
    /// Opens the journal when it is closed and a journal has been parsed; otherwise closes
    /// everything through CloseAll.
    /// </summary>
    private static void ToggleJournal()
    {
        // Only one toggle per frame. The own key and IxtaLix's journal event can both arrive in
        // the same frame, and two toggles would open and at once close the journal.
        if (_toggledFrame == Time.frameCount)
        {
            return;
        }
        _toggledFrame = Time.frameCount;
        // Closing goes through CloseAll, which also clears reward picks and refusals, and closes
        // the bridge dialog if one is open here.
        if (_journalOpen)
        {
            CloseAll();
            return;
        }
        // Asks for a fresh read even when opening succeeds, so the window soon shows current data.
        _readNow = true;
        if (_journal == null)
        {
            // Nothing has been parsed yet, so a message is shown instead of an empty window.
            Tell("No quest journal yet - the world may have quests switched off.");
            return;
        }
        _journalOpen = true;
        // Opening disarms any pending abandon and resets the detail scroll, while the selection,
        // tab and list scroll are kept.
        _armedAbandon = null;
        _journalDetailScroll = Vector2.zero;
    }

    /// <summary>
    /// Returns false when the windows are not Active, telling the caller nothing was toggled;
    /// otherwise it toggles and returns true.
    /// </summary>
    internal static bool ToggleJournalFromHall()
    {
        if (!Active)
        {
            return false;
        }
        ToggleJournal();
        return true;
    }

    /// <summary>
    /// Shows a short top-left message to the local player when there is one; errors are swallowed
    /// so a message can never fail a Tick.
    /// </summary>
    private static void Tell(string text)
    {
        try
        {
            Player player = Player.m_localPlayer;
            if (player != null)
            {
                player.Message(MessageHud.MessageType.TopLeft, text, 0, null, false);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Either key toggles, but not while a dialog is open or chat is being typed in, and opening
    /// also needs the game's other UI to be closed. Closing is allowed even when other UI is open.
    /// </summary>
    private static void HandleJournalKeys()
    {
        // The own key is read only when its config entry exists.
        bool ownKey = ConfigManager.questJournalKey != null && ConfigManager.questJournalKey.Value.IsDown();
        // IxtaLix's key is watched here only to close the journal. Opening by that key comes
        // through OnJournalRequested instead.
        bool ixtalixKey = _journalOpen && IxtalixQuestBridge.JournalKeyPressed();
        if (!ownKey && !ixtalixKey)
        {
            return;
        }
        if (_dialog != null)
        {
            return;
        }
        if (TypingInChat())
        {
            return;
        }
        if (!_journalOpen && !InputFree())
        {
            return;
        }
        ToggleJournal();
    }

    /// <summary>
    /// False while the console, a text input, the menu, focused chat, the inventory, the map or a
    /// store is open. An error also gives false, so a key never opens the journal by mistake.
    /// </summary>
    private static bool InputFree()
    {
        try
        {
            if (global::Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible())
            {
                return false;
            }
            if (Chat.instance != null && Chat.instance.HasFocus())
            {
                return false;
            }
            return !InventoryGui.IsVisible() && !Minimap.IsOpen() && !StoreGui.IsVisible();
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// True only while the chat input field has focus; an error gives false.
    /// </summary>
    private static bool TypingInChat()
    {
        try
        {
            return Chat.instance != null && Chat.instance.m_input != null && Chat.instance.m_input.isFocused;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Reads the journal first and then the dialog, parsing each only when its raw text has changed
    /// since the last read.
    /// </summary>
    private static void Refresh()
    {
        string? journalText = IxtalixQuestBridge.JournalJson();
        if (!string.Equals(journalText, _journalText, StringComparison.Ordinal))
        {
            _journalText = journalText;
            // No journal text from the bridge clears the parsed journal and marks the tracker
            // cache stale.
            if (journalText == null)
            {
                _journal = null;
                _blocksDirty = true;
            }
            else if (QuestJson.TryParseJournal(journalText, out var journal, out var journalError))
            {
                _journal = journal;
                _blocksDirty = true;
                // The new journal is handed to QuestPins.Prune, the same call Tick makes after a
                // pin sync.
                QuestPins.Prune(journal);
            }
            else
            {
                // A journal that does not parse ends the session's windows, so IxtaLix's own take
                // over rather than showing stale or partial data.
                Fail("reading the journal", new FormatException(journalError));
                // Returning here skips the dialog read, because Fail has already unclaimed and
                // cleared the state.
                return;
            }
        }

        // An unchanged dialog text ends the read with the current dialog kept as it is.
        string? dialogText = IxtalixQuestBridge.DialogJson();
        if (string.Equals(dialogText, _dialogText, StringComparison.Ordinal))
        {
            return;
        }
        // Taken before _dialog is replaced, so a close or a switch can be told apart from a first
        // opening.
        bool wasOpen = _dialog != null;
        _dialogText = dialogText;
        if (dialogText == null)
        {
            if (wasOpen)
            {
                // The close frame is stamped only when a dialog had been open, so a null text
                // before any dialog does not block the menu.
                _closedFrame = Time.frameCount;
            }
            _dialog = null;
            return;
        }
        if (QuestJson.TryParseDialog(dialogText, out var dialog, out var dialogError))
        {
            // A first opening, or a dialog for a different NPC, resets the picks, refusals and
            // scroll; an update from the same NPC keeps them. The null-forgiving read is covered
            // by wasOpen.
            if (!wasOpen || _dialog!.NpcId != dialog.NpcId)
            {
                OnDialogOpened();
            }
            _dialog = dialog;
            return;
        }
        // A dialog that does not parse ends the windows for the session, just as a bad journal
        // does.
        Fail("reading the dialog", new FormatException(dialogError));
    }

    /// <summary>
    /// A new dialog closes the journal, since Draw shows only one window and the dialog comes
    /// first.
    /// </summary>
    private static void OnDialogOpened()
    {
        _journalOpen = false;
        _armedAbandon = null;
        _dialogScroll = Vector2.zero;
        Picked.Clear();
        Refused.Clear();
    }

    /// <summary>
    /// Closes both windows and clears the choices made in the dialog; only an open dialog causes a
    /// call back into the bridge.
    /// </summary>
    private static void CloseAll()
    {
        if (_journalOpen || _dialog != null)
        {
            // The close frame is stamped only when something was really open.
            _closedFrame = Time.frameCount;
        }
        _journalOpen = false;
        _armedAbandon = null;
        if (_dialog != null)
        {
            _dialog = null;
            _dialogText = null;
            // CloseDialog is called only when a dialog was open here, so closing the journal alone
            // never touches IxtaLix's dialog.
            IxtalixQuestBridge.CloseDialog();
        }
        Picked.Clear();
        Refused.Clear();
    }

    /// <summary>
    /// Reads the wheel once per Tick, and only while a window is open, so no scroll is left over
    /// from play when one opens.
    /// </summary>
    private static void WheelScroll()
    {
        _wheel = WindowOpen ? ZInput.GetMouseScrollWheel() : 0f;
    }

    /// <summary>
    /// Returns a scroll step for the area under the mouse. An IMGUI ScrollWheel event inside the
    /// area is used and consumed first; otherwise the wheel value from Tick counts when the cursor
    /// is visible and over the area in screen space.
    /// </summary>
    private static float TakeWheel(Rect inside, Rect windowRect)
    {
        Event current = Event.current;
        if (current != null && current.type == EventType.ScrollWheel && inside.Contains(current.mousePosition))
        {
            // A positive event delta scrolls down by one step of S(54).
            float step = Mathf.Sign(current.delta.y) * GiltFrameTheme.S(54f);
            current.Use();
            // Clearing the Tick value makes the first area that takes it this frame the only one
            // to scroll.
            _wheel = 0f;
            return step;
        }
        if (Mathf.Approximately(_wheel, 0f) || !Cursor.visible)
        {
            return 0f;
        }
        // The area is in window coordinates, so it is moved by the window's position before
        // testing the screen mouse.
        if (!WindowToScreen(windowRect, inside).Contains(GuiMouse()))
        {
            return 0f;
        }
        // The Tick wheel value is positive for scrolling up, so its sign is reversed: for example,
        // 0.1 gives -S(54), moving the view up.
        float wheelStep = -Mathf.Sign(_wheel) * GiltFrameTheme.S(54f);
        _wheel = 0f;
        return wheelStep;
    }

    /// <summary>
    /// Input.mousePosition counts y up from the bottom of the screen; GUI counts it down from the
    /// top, so y is flipped.
    /// </summary>
    private static Vector2 GuiMouse()
    {
        Vector3 mouse = Input.mousePosition;
        return new Vector2(mouse.x, Screen.height - mouse.y);
    }

    // --- drawing -------------------------------------------------------------------------------

    public static void Draw()
    {
        // Called from OnGUI, possibly several times a frame. When the windows are not Active both
        // frames are hidden, so the next Layout places them from the config again.
        if (!Active)
        {
            DialogFrame.Hide();
            JournalFrame.Hide();
            return;
        }
        try
        {
            if (!WindowOpen)
            {
                DialogFrame.Hide();
                JournalFrame.Hide();
                return;
            }

            // The theme is applied before the styles are checked, so a theme change rebuilds them
            // in the same pass.
            ConfigManager.ApplyTheme();
            EnsureStyles();

            Event current = Event.current;
            // Esc closes both windows and consumes the key. The close frame that CloseAll stamps
            // keeps Menu.Show blocked on this frame and the next.
            if (current != null && current.type == EventType.KeyDown && current.keyCode == KeyCode.Escape)
            {
                CloseAll();
                current.Use();
                return;
            }

            // Only one window is drawn at a time and the dialog wins; the other frame is hidden so
            // its drag state is cleared.
            if (_dialog != null)
            {
                JournalFrame.Hide();
                DrawDialog();
                // Marks a real draw only after the window call returned without throwing.
                Drawn();
            }
            else if (JournalShown)
            {
                DialogFrame.Hide();
                DrawJournal();
                Drawn();
            }
            else
            {
                DialogFrame.Hide();
                JournalFrame.Hide();
            }

            // Button actions run here, after both windows have finished walking their lists. Each
            // runs in its own try, so one failing action neither stops the rest nor ends the
            // windows.
            while (Pending.Count > 0)
            {
                Action action = Pending.Dequeue();
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    Log.LogWarning("quests: a window action failed (non-fatal). Reason: " + ex.Message);
                }
            }
        }
        catch (Exception ex)
        {
            Fail("Draw", ex);
        }
    }

    // --- window placement ----------------------------------------------------------------------

    /// <summary>One draggable window: it remembers, as a fraction of the screen, where it was put.</summary>
    private sealed class WindowFrame
    {
        /// <summary>
        /// Written back from the value GUI.Window returns, so it carries the player's drag between
        /// frames.
        /// </summary>
        public Rect Rect;
        /// <summary>
        /// True after a Layout, false after Hide or Reset; until then the rectangle is rebuilt from
        /// the config position.
        /// </summary>
        private bool _shown;
        private bool _wasDown;
        /// <summary>
        /// Window position at the moment the left button went down, used to tell a drag from a
        /// plain click.
        /// </summary>
        private Vector2 _downAt;

        // Back to closed, so the next Layout puts the window where the player left it rather than
        // assuming the press is still on it.
        public void Reset()
        {
            // Clears the rectangle as well as the press tracking.
            Rect = default;
            _shown = false;
            _wasDown = false;
        }

        // Shut, but keep where the player left it.
        public void Hide()
        {
            _shown = false;
            _wasDown = false;
        }

        /// <summary>
        /// Called every frame before GUI.Window. It saves a finished drag to the config as a screen
        /// fraction, then positions and clamps the window.
        /// </summary>
        public void Layout(Vector2 size, ConfigEntry<float> cx, ConfigEntry<float> cy)
        {
            bool down = Input.GetMouseButton(0);
            // For example, a window released with its centre at x 960 on a 1920-wide screen stores
            // 0.5 in cx.
            if (_shown && _wasDown && !down && Vector2.Distance(Rect.position, _downAt) > 0.5f)
            {
                // Released away from where the press began: treat it as the player dragging it.
                cx.Value = Mathf.Clamp01(Rect.center.x / Mathf.Max(1f, Screen.width));
                cy.Value = Mathf.Clamp01(Rect.center.y / Mathf.Max(1f, Screen.height));
            }
            // Records where the window was when a new press begins.
            if (down && !_wasDown)
            {
                _downAt = Rect.position;
            }
            // Tracks the button only while shown, so a press that began before the window appeared
            // never counts as a drag.
            _wasDown = down && _shown;

            Rect.width = size.x;
            Rect.height = size.y;

            // While the button is down, leave it alone: GUI.Window is dragging it, and overwriting
            // the position each frame would chase the cursor the wrong way round.
            if (!down || !_shown)
            {
                // For example, cx 0.5 on a 1920-wide screen with a 600-wide window gives x = 960 -
                // 300 = 660.
                Rect.x = Mathf.Clamp01(cx.Value) * Screen.width - size.x * 0.5f;
                Rect.y = Mathf.Clamp01(cy.Value) * Screen.height - size.y * 0.5f;
            }

            // Never let the player drag one off screen where it cannot be found, and even at that,
            // clamp - a resolution change can leave the stored spot outside the new screen.
            if (Screen.width >= 1 && Screen.height >= 1)
            {
                // At least S(28) of the window stays on screen sideways and its top stays on
                // screen. For example, with width 600, keep 28 and a 1920 screen, x is held
                // between -572 and 1892.
                float keep = GiltFrameTheme.S(28f);
                Rect.x = Mathf.Clamp(Rect.x, -Rect.width + keep, Mathf.Max(-Rect.width + keep, Screen.width - keep));
                Rect.y = Mathf.Clamp(Rect.y, 0f, Mathf.Max(0f, Screen.height - keep));
            }

            // Set last, so this frame's layout counts as shown for the next press check.
            _shown = true;
        }
    }

    // --- our styles, derived from the theme's own, with our colours -------------------------

    private static GUIStyle? _body;
    private static GUIStyle? _bodyMuted;
    private static GUIStyle? _quote;
    private static GUIStyle? _line;
    private static GUIStyle? _lineDone;
    private static GUIStyle? _count;
    private static GUIStyle? _tag;
    private static GUIStyle? _tagReady;
    private static GUIStyle? _tagLocked;
    private static GUIStyle? _option;
    private static GUIStyle? _small;
    private static GUIStyle? _hint;
    private static GUIStyle? _entryTitle;
    private static GUIStyle? _rowText;
    private static GUIStyle? _rowBright;
    // The theme's button style the others were built against; a new one means a rebuild.
    private static GUIStyle? _themeMark;

    /// <summary>
    /// Builds every style on the first call and again whenever the theme's Button style is a
    /// different object; otherwise it returns at once.
    /// </summary>
    private static void EnsureStyles()
    {
        if (_body != null && _themeMark == GiltFrameTheme.Button)
        {
            return;
        }
        // Remembered by reference, so the next call can tell whether the theme has been rebuilt.
        _themeMark = GiltFrameTheme.Button;
        _body = Plain(GiltFrameTheme.Key, GiltFrameTheme.Parchment, TextAnchor.UpperLeft, true);
        _bodyMuted = Plain(GiltFrameTheme.Key, GiltFrameTheme.Muted, TextAnchor.UpperLeft, true);
        // Same colour as the muted body text, but italic; used for credits and quoted refusals.
        _quote = Plain(GiltFrameTheme.Key, GiltFrameTheme.Muted, TextAnchor.UpperLeft, true);
        _quote.fontStyle = FontStyle.Italic;
        _line = Plain(GiltFrameTheme.Key, GiltFrameTheme.Parchment, TextAnchor.UpperLeft, true);
        _lineDone = Plain(GiltFrameTheme.Key, Green, TextAnchor.UpperLeft, true);
        // Count and tag styles do not wrap, so they are clipped and stay on one line in their
        // right-hand columns.
        _count = Plain(GiltFrameTheme.Key, GiltFrameTheme.Muted, TextAnchor.UpperRight, false);
        _tag = Plain(GiltFrameTheme.Key, GiltFrameTheme.Muted, TextAnchor.UpperRight, false);
        // Ready and report tags stand out in bold gold.
        _tagReady = Plain(GiltFrameTheme.Key, GiltFrameTheme.Gold, TextAnchor.UpperRight, false);
        _tagReady.fontStyle = FontStyle.Bold;
        _tagLocked = Plain(GiltFrameTheme.Key, Red, TextAnchor.UpperRight, false);
        _option = Plain(GiltFrameTheme.Key, GiltFrameTheme.Parchment, TextAnchor.MiddleLeft, true);
        _small = Plain(GiltFrameTheme.Key, GiltFrameTheme.Muted, TextAnchor.MiddleCenter, false);
        _hint = Plain(GiltFrameTheme.Key, GiltFrameTheme.Muted, TextAnchor.UpperCenter, true);
        _rowText = Plain(GiltFrameTheme.Key, GiltFrameTheme.Parchment, TextAnchor.MiddleLeft, false);
        // Used for the selected row in the journal list.
        _rowBright = Plain(GiltFrameTheme.Key, GiltFrameTheme.GoldBright, TextAnchor.MiddleLeft, false);
        // Entry titles use the theme's SubTitle style, in gold, and wrap.
        _entryTitle = Plain(GiltFrameTheme.SubTitle, GiltFrameTheme.Gold, TextAnchor.UpperLeft, true);
    }

    // A quest text carries no markup, so it is drawn as it was written.
    private static GUIStyle Plain(GUIStyle source, Color colour, TextAnchor anchor, bool wrap)
    {
        // Copies the given theme style and overrides only markup, wrapping, alignment, clipping
        // and the text colour.
        return new GUIStyle(source)
        {
            richText = false,
            wordWrap = wrap,
            alignment = anchor,
            // Wrapping and clipping fight over the same height, so a label either wraps and grows
            // or stays one line and is clipped - never both at once. Clipping is what stops one
            // row running into another inside the scroll box.
            clipping = wrap ? TextClipping.Overflow : TextClipping.Clip,
            normal = { textColor = colour }
        };
    }

    // --- shared pieces -------------------------------------------------------------------------

    private static void DrawObjectives(Flow flow, List<QuestObjective> objectives)
    {
        // Works in both Flow passes: heights are always computed and Y always advanced, while
        // drawing happens only when flow.Drawing is set, so both passes agree on height.
        float dot = GiltFrameTheme.S(9f);
        float textLeft = dot + GiltFrameTheme.S(8f);
        foreach (QuestObjective objective in objectives)
        {
            // An empty label falls back to the objective's id, so no row is left blank.
            string label = objective.Label.Length > 0 ? objective.Label : objective.Id;
            string count = QuestText.Count(objective);
            GUIStyle style = objective.Done ? _lineDone : _line;
            // Width of the right-hand count column, measured from its text plus S(8); the label
            // gets the rest.
            float countWidth = Mathf.Ceil(_count.CalcSize(new GUIContent(count)).x) + GiltFrameTheme.S(8f);
            float labelWidth = flow.Width - textLeft - countWidth;
            // At least S(16), so the dot and count line up even on a one-line label.
            float height = Mathf.Max(flow.TextHeight(label, style, labelWidth), GiltFrameTheme.S(16f));
            if (flow.Drawing)
            {
                // The dot is centred in the first S(16) of the row, not in the whole wrapped
                // height.
                GiltFrameTheme.DrawDot(
                    new Rect(flow.X + 2f, flow.Y + (GiltFrameTheme.S(16f) - dot) * 0.5f + 1f, dot, dot),
                    objective.Done ? Green : GiltFrameTheme.Metal(0.45f));
                GUI.Label(new Rect(flow.X + textLeft, flow.Y, labelWidth, height), label, style);
                GUI.Label(new Rect(flow.X + flow.Width - countWidth, flow.Y, countWidth, height), count, _count);
            }
            flow.Y += height;

            // A bar is drawn only for objectives that are not raw counters and need more than one.
            // For example, Need 5 with Fraction 0.4 fills 40% of the bar.
            if (!objective.IsRawCounter && objective.Need > 1)
            {
                float barHeight = Mathf.Max(3f, GiltFrameTheme.S(3f));
                if (flow.Drawing)
                {
                    Rect bar = new(flow.X + textLeft, flow.Y + 1f, flow.Width - textLeft - countWidth, barHeight);
                    GiltFrameTheme.DrawFill(bar, new Color(0f, 0f, 0f, 0.45f));
                    GiltFrameTheme.DrawFill(
                        new Rect(bar.x, bar.y, bar.width * objective.Fraction, bar.height),
                        objective.Done ? Green : GiltFrameTheme.Metal(0.85f));
                }
                // The bar's height plus a 3-pixel gap; rows without a bar get only the gap.
                flow.Y += barHeight + 3f;
            }
            else
            {
                flow.Y += 3f;
            }
        }
    }

    /// <summary>
    /// skipChoose is true in the dialog, where choices appear as selectable options, and false in
    /// the journal, which has no options.
    /// </summary>
    private static void DrawRewardLine(Flow flow, List<QuestReward> rewards, bool skipChoose)
    {
        string line = QuestText.RewardsLine(rewards, skipChoose);
        // An empty reward line adds neither the gap nor any text.
        if (line.Length == 0)
        {
            return;
        }
        flow.Gap(GiltFrameTheme.S(4f));
        flow.Text("Reward: " + line, _bodyMuted);
    }

    /// <summary>
    /// Ready and report are gold, locked and retired are red, and any other state, including "",
    /// uses the muted tag style.
    /// </summary>
    private static GUIStyle TagStyle(string state)
    {
        if (state == "ready" || state == "report")
        {
            return _tagReady;
        }
        if (state == "locked" || state == "retired")
        {
            return _tagLocked;
        }
        return _tag;
    }

    // --- the dialog ----------------------------------------------------------------------------

    private static void DrawDialog()
    {
        // At most S(600) by S(560), but never more than 94% of the screen width or 90% of its
        // height.
        Vector2 size = new(
            Mathf.Min(GiltFrameTheme.S(600f), Screen.width * 0.94f),
            Mathf.Min(GiltFrameTheme.S(560f), Screen.height * 0.9f));
        DialogFrame.Layout(size, ConfigManager.questDialogX, ConfigManager.questDialogY);
        // GUIStyle.none leaves the whole frame to DrawChrome; the returned rectangle carries any
        // drag.
        DialogFrame.Rect = GUI.Window(DialogWindowId, DialogFrame.Rect, DialogWindow, GUIContent.none, GUIStyle.none);
    }

    /// <summary>
    /// Takes one copy of the dialog so the whole pass draws a single object; with no dialog nothing
    /// is drawn.
    /// </summary>
    private static void DialogWindow(int id)
    {
        QuestDialog? dialog = _dialog;
        if (dialog == null)
        {
            return;
        }
        Rect win = new(0f, 0f, DialogFrame.Rect.width, DialogFrame.Rect.height);
        DrawChrome(win, dialog.NpcName.Length > 0 ? dialog.NpcName : "Quests");
        Rect body = GiltFrameTheme.Body(win);
        float buttonHeight = GiltFrameTheme.S(32f);
        float gap = GiltFrameTheme.S(8f);
        float top = body.y;

        if (dialog.PlayerTitle.Length > 0)
        {
            // The greeting sits above the scroll area and is drawn only when the dialog carries a
            // player title.
            string greeting = "Well met, " + dialog.PlayerTitle + ".";
            float greetingHeight = _bodyMuted.CalcHeight(new GUIContent(greeting), body.width);
            GUI.Label(new Rect(body.x, top, body.width, greetingHeight), greeting, _bodyMuted);
            top += greetingHeight + gap * 0.5f;
        }

        // The scroll area fills from the greeting down to the button row, but never shorter than
        // S(60).
        Rect scrollArea = new(body.x, top, body.width, Mathf.Max(GiltFrameTheme.S(60f), body.yMax - buttonHeight - gap - top));
        float contentWidth = scrollArea.width - GiltFrameTheme.S(18f);
        // Measuring pass only: it gives the content height before the scroll view opens.
        float contentHeight = LayDialog(dialog, new Flow(contentWidth, false));
        // The content is never shorter than one pixel below the visible area.
        Rect content = new(0f, 0f, contentWidth, Mathf.Max(contentHeight, scrollArea.height - 1f));
        _dialogScroll.y += TakeWheel(scrollArea, DialogFrame.Rect);
        // Clamps the scroll so it never passes the end of the content; short content always gives
        // 0.
        _dialogScroll.y = Mathf.Clamp(_dialogScroll.y, 0f, Mathf.Max(0f, content.height - scrollArea.height));
        _dialogScroll = GUI.BeginScrollView(scrollArea, _dialogScroll, content);
        // Drawing pass with the same width, so it lands exactly where the measuring pass
        // predicted.
        LayDialog(dialog, new Flow(contentWidth, true));
        GUI.EndScrollView();

        float closeWidth = GiltFrameTheme.S(140f);
        if (GUI.Button(new Rect(body.xMax - closeWidth, body.yMax - buttonHeight, closeWidth, buttonHeight), "Close", GiltFrameTheme.Button))
        {
            // Queued like every button, so closing happens after this pass has finished drawing.
            Pending.Enqueue(CloseAll);
        }
        GUI.Label(new Rect(body.x, body.yMax - buttonHeight, body.width - closeWidth - gap, buttonHeight), "Esc closes.", _small);
        // Dragging is limited to the title strip, so clicks in the body reach the buttons.
        GUI.DragWindow(new Rect(0f, 0f, win.width, 18f + GiltFrameTheme.TitleHeight));
    }

    /// <summary>
    /// Returns the content height. With no entries it shows the dialog's nothing text, or "..."
    /// when that text is empty; entries are separated by rules.
    /// </summary>
    private static float LayDialog(QuestDialog dialog, Flow flow)
    {
        if (dialog.Entries.Count == 0)
        {
            flow.Gap(GiltFrameTheme.S(6f));
            flow.Text(dialog.NothingText.Length > 0 ? dialog.NothingText : "...", _body);
            return flow.Y;
        }
        for (int i = 0; i < dialog.Entries.Count; i++)
        {
            if (i > 0)
            {
                flow.Rule();
            }
            LayEntry(dialog.Entries[i], flow);
        }
        return flow.Y + GiltFrameTheme.S(6f);
    }

    private static void LayEntry(DialogEntry entry, Flow flow)
    {
        flow.Gap(GiltFrameTheme.S(4f));
        // Offers and any other states get no tag text.
        string tag = entry.State == "progress" ? "In progress"
            : entry.State == "report" ? "Ready to hand in"
            : entry.State == "locked" ? "Locked"
            : "";
        flow.Pair(entry.Title, _entryTitle, tag, TagStyle(entry.State));

        // Locked entries show only their reason and cooldowns only the time left; both return
        // before the reward, buttons and refusal quote.
        if (entry.State == "locked")
        {
            flow.Text(entry.Reason, _bodyMuted);
            return;
        }
        if (entry.State == "cooldown")
        {
            flow.Text("Available again in " + QuestText.Duration(entry.TimeLeftS) + ".", _bodyMuted);
            return;
        }

        flow.Gap(GiltFrameTheme.S(2f));
        flow.Text(entry.Text, _body);
        if (entry.Objectives.Count > 0)
        {
            flow.Gap(GiltFrameTheme.S(6f));
            DrawObjectives(flow, entry.Objectives);
        }
        DrawRewardLine(flow, entry.Rewards, true);

        // Options are shown only when the entry offers a choice, has at least one option and is
        // not in progress.
        QuestReward? chooser = entry.Choice ? entry.Chooser : null;
        int chosen = 0;
        if (chooser != null && chooser.Options.Count > 0 && entry.State != "progress")
        {
            // The stored pick is clamped to the last option, and no pick means 0. For example, a
            // stored 5 with three options gives 2.
            chosen = Math.Min(Picked.TryGetValue(entry.QuestId, out int picked) ? picked : 0, chooser.Options.Count - 1);
            flow.Gap(GiltFrameTheme.S(6f));
            flow.Text("Choose your reward:", _bodyMuted);
            for (int i = 0; i < chooser.Options.Count; i++)
            {
                if (DrawOption(flow, QuestText.Reward(chooser.Options[i]), chosen == i))
                {
                    // Copied out of the loop variables so the queued action keeps this row's
                    // values.
                    int index = i;
                    string quest = entry.QuestId;
                    Pending.Enqueue(() => Picked[quest] = index);
                }
            }
        }

        if (entry.Credit.Length > 0)
        {
            flow.Gap(GiltFrameTheme.S(4f));
            flow.Text(QuestText.Credit(entry.Credit), _quote);
        }

        flow.Gap(GiltFrameTheme.S(8f));
        float buttonHeight = GiltFrameTheme.S(34f);
        float buttonWidth = Mathf.Min(GiltFrameTheme.S(150f), (flow.Width - GiltFrameTheme.S(10f)) * 0.5f);
        // Accept and Decline sit side by side; X is moved for the second button and then restored,
        // and Y advances once for the pair.
        if (entry.State == "offer")
        {
            if (flow.Button("Accept", GiltFrameTheme.Primary, buttonWidth, buttonHeight))
            {
                string quest = entry.QuestId;
                Pending.Enqueue(() => IxtalixQuestBridge.Accept(quest));
            }
            float left = flow.X;
            flow.X += buttonWidth + GiltFrameTheme.S(10f);
            if (flow.Button("Decline", GiltFrameTheme.Button, buttonWidth, buttonHeight))
            {
                string quest = entry.QuestId;
                string line = entry.Refuse;
                // The refusal line is stored before Decline is sent, so it shows under the entry
                // while the dialog stays open.
                Pending.Enqueue(() =>
                {
                    if (line.Length > 0)
                    {
                        Refused[quest] = line;
                    }
                    IxtalixQuestBridge.Decline(quest);
                });
            }
            flow.X = left;
            flow.Y += buttonHeight;
        }
        else if (entry.State == "report")
        {
            // Complete is enabled only when every objective is done. It sends the clamped pick, or
            // 0 when there is no chooser.
            if (flow.Button("Complete", GiltFrameTheme.Primary, buttonWidth, buttonHeight, entry.AllObjectivesDone))
            {
                string quest = entry.QuestId;
                int choice = chooser != null ? chosen : 0;
                Pending.Enqueue(() => IxtalixQuestBridge.TurnIn(quest, choice));
            }
            flow.Y += buttonHeight;
        }

        // Shows the giver's reply after a refusal, at the end of the entry.
        if (Refused.TryGetValue(entry.QuestId, out string refusal))
        {
            flow.Gap(GiltFrameTheme.S(6f));
            flow.Text("\"" + refusal + "\"", _quote);
        }
    }

    /// <summary>
    /// One radio-style reward row. The whole row is an invisible button, and a click is reported
    /// only in the drawing pass.
    /// </summary>
    private static bool DrawOption(Flow flow, string text, bool selected)
    {
        float dot = GiltFrameTheme.S(12f);
        float textLeft = dot + GiltFrameTheme.S(12f);
        // At least S(24) tall, and grows with wrapped text plus 6 pixels.
        float height = Mathf.Max(GiltFrameTheme.S(24f), Mathf.Ceil(_option.CalcHeight(new GUIContent(text), flow.Width - textLeft)) + 6f);
        bool clicked = false;
        if (flow.Drawing)
        {
            Rect row = new(flow.X, flow.Y, flow.Width, height);
            clicked = GUI.Button(row, GUIContent.none, GiltFrameTheme.Row);
            if (selected)
            {
                GiltFrameTheme.DrawSelection(row);
            }
            Rect ring = new(flow.X + GiltFrameTheme.S(6f), flow.Y + (height - dot) * 0.5f, dot, dot);
            GiltFrameTheme.DrawDot(ring, GiltFrameTheme.Muted);
            if (selected)
            {
                // The inner dot is inset by 28% of the ring's size on each side.
                float inset = dot * 0.28f;
                GiltFrameTheme.DrawDot(new Rect(ring.x + inset, ring.y + inset, dot - inset * 2f, dot - inset * 2f), GiltFrameTheme.GoldBright);
            }
            GUI.Label(
                new Rect(flow.X + textLeft + GiltFrameTheme.S(4f), flow.Y, flow.Width - textLeft - GiltFrameTheme.S(4f), height),
                text, _option);
        }
        flow.Y += height + 2f;
        return clicked;
    }

    // --- the journal ---------------------------------------------------------------------------

    private static void DrawJournal()
    {
        // At most S(780) by S(560), but never more than 95% of the screen width or 90% of its
        // height.
        Vector2 size = new(
            Mathf.Min(GiltFrameTheme.S(780f), Screen.width * 0.95f),
            Mathf.Min(GiltFrameTheme.S(560f), Screen.height * 0.9f));
        JournalFrame.Layout(size, ConfigManager.questJournalX, ConfigManager.questJournalY);
        JournalFrame.Rect = GUI.Window(JournalWindowId, JournalFrame.Rect, JournalWindow, GUIContent.none, GUIStyle.none);
    }

    /// <summary>
    /// Splits the body into a list column and a detail column with a thin divider, then draws the
    /// footer naming the keys that close the window.
    /// </summary>
    private static void JournalWindow(int id)
    {
        QuestJournal? journal = _journal;
        if (journal == null)
        {
            return;
        }
        Rect win = new(0f, 0f, JournalFrame.Rect.width, JournalFrame.Rect.height);
        DrawChrome(win, "Journal");
        Rect body = GiltFrameTheme.Body(win);
        float gap = GiltFrameTheme.S(12f);
        // The list column is a third of the body, but never narrower than S(210).
        float listWidth = Mathf.Max(GiltFrameTheme.S(210f), body.width * 0.33f);
        Rect list = new(body.x, body.y, listWidth, body.height);
        Rect detail = new(body.x + listWidth + gap, body.y, body.width - listWidth - gap, body.height);
        GiltFrameTheme.DrawFill(new Rect(list.xMax + gap * 0.5f, body.y, 1f, body.height), GiltFrameTheme.Metal(0.3f));
        DrawJournalList(journal, list);
        DrawJournalDetail(journal, detail);
        GiltFrameTheme.DrawShadowed(GiltFrameTheme.FooterLine(win), JournalKeysText() + " closes.", GiltFrameTheme.Footer);
        GUI.DragWindow(new Rect(0f, 0f, win.width, 18f + GiltFrameTheme.TitleHeight));
    }

    /// <summary>
    /// Draws the two tabs, the quest list in an inset scroll box, and, on the active tab, the pin
    /// hint below it.
    /// </summary>
    private static void DrawJournalList(QuestJournal journal, Rect area)
    {
        float tabHeight = GiltFrameTheme.S(28f);
        float tabWidth = (area.width - 4f) * 0.5f;
        string activeLabel = "Quests " + journal.Active.Count + (journal.MaxActive > 0 ? "/" + journal.MaxActive : "");
        // Clicking the tab that is already showing queues nothing, because of the check after the
        // button call.
        if (GUI.Button(new Rect(area.x, area.y, tabWidth, tabHeight), activeLabel,
                _showFinished ? GiltFrameTheme.Button : GiltFrameTheme.Primary) && _showFinished)
        {
            Pending.Enqueue(() =>
            {
                _showFinished = false;
                _journalListScroll = Vector2.zero;
            });
        }
        if (GUI.Button(new Rect(area.x + tabWidth + 4f, area.y, tabWidth, tabHeight), "Finished " + journal.Done.Count,
                _showFinished ? GiltFrameTheme.Primary : GiltFrameTheme.Button) && !_showFinished)
        {
            Pending.Enqueue(() =>
            {
                _showFinished = true;
                _journalListScroll = Vector2.zero;
            });
        }

        // The hint takes space only on the active tab; the finished tab gets the full box.
        float hintHeight = _showFinished ? 0f : Mathf.Ceil(_hint.CalcHeight(new GUIContent(PinHint), area.width)) + GiltFrameTheme.S(6f);
        Rect box = new(area.x, area.y + tabHeight + GiltFrameTheme.S(6f), area.width,
            area.height - tabHeight - GiltFrameTheme.S(6f) - hintHeight);
        GiltFrameTheme.DrawInset(box);

        float rowHeight = GiltFrameTheme.S(30f);
        int rows = _showFinished ? journal.Done.Count : journal.Active.Count;
        // Every row is a fixed height, so the content height is rows times row height, but never
        // less than the box.
        float contentHeight = Mathf.Max(rows * rowHeight, box.height - 4f);
        Rect content = new(0f, 0f, box.width - GiltFrameTheme.S(18f), contentHeight);
        _journalListScroll.y += TakeWheel(box, JournalFrame.Rect);
        _journalListScroll.y = Mathf.Clamp(_journalListScroll.y, 0f, Mathf.Max(0f, content.height - box.height));
        _journalListScroll = GUI.BeginScrollView(box, _journalListScroll, content);

        if (rows == 0)
        {
            GUI.Label(new Rect(6f, 6f, content.width - 12f, GiltFrameTheme.S(60f)),
                _showFinished ? "Nothing finished yet." : "No quests in progress.", _bodyMuted);
        }
        else if (_showFinished)
        {
            // Finished quests are plain labels that cannot be selected; a quest finished more than
            // once shows its count, such as "  x3".
            for (int i = 0; i < journal.Done.Count; i++)
            {
                DoneQuest done = journal.Done[i];
                Rect row = new(0f, i * rowHeight, content.width, rowHeight);
                GUI.Label(new Rect(row.x + 8f, row.y, row.width - 16f, row.height),
                    done.Times > 1 ? done.Title + "  x" + done.Times : done.Title, _rowText);
            }
        }
        else
        {
            // Resolved once for the loop, so the highlighted row matches the quest the detail pane
            // shows.
            string? selectedId = SelectedId(journal);
            float checkboxSize = GiltFrameTheme.S(14f);
            for (int i = 0; i < journal.Active.Count; i++)
            {
                JournalQuest quest = journal.Active[i];
                Rect row = new(0f, i * rowHeight, content.width, rowHeight);
                bool selected = quest.Id == selectedId;
                // Retired quests cannot be pinned and get no checkbox.
                bool pinnable = !quest.IsRetired;
                bool pinned = pinnable && QuestPins.IsPinned(quest.Id);

                // The invisible pin button comes before the row button. IMGUI gives a press to the
                // first button that takes it, so a click in the left S(32) toggles the pin instead
                // of selecting the row.
                if (pinnable && GUI.Button(new Rect(row.x, row.y, GiltFrameTheme.S(32f), row.height), GUIContent.none, GUIStyle.none))
                {
                    string pin = quest.Id;
                    Pending.Enqueue(() => TogglePin(pin));
                }
                if (GUI.Button(row, GUIContent.none, GiltFrameTheme.Row))
                {
                    string pick = quest.Id;
                    Pending.Enqueue(() =>
                    {
                        _selected = pick;
                        _armedAbandon = null;
                        _journalDetailScroll = Vector2.zero;
                    });
                }
                if (selected)
                {
                    GiltFrameTheme.DrawSelection(row);
                }
                if (pinnable)
                {
                    DrawCheckbox(new Rect(row.x + GiltFrameTheme.S(9f), row.y + (row.height - checkboxSize) * 0.5f, checkboxSize, checkboxSize), pinned);
                }

                // Ready shows "ready", retired shows "gone", and others have no tag; the tag's
                // colour comes from the quest's state.
                string tag = quest.IsReady ? "ready" : quest.IsRetired ? "gone" : "";
                // The tag is measured so the title label stops short of it.
                float tagWidth = tag.Length > 0 ? Mathf.Ceil(_tag.CalcSize(new GUIContent(tag)).x) + 8f : 0f;
                float textX = row.x + GiltFrameTheme.S(32f);
                GUI.Label(new Rect(textX, row.y, row.width - (textX - row.x) - tagWidth - 6f, row.height),
                    quest.Title, selected ? _rowBright : _rowText);
                if (tag.Length > 0)
                {
                    GUI.Label(new Rect(row.xMax - tagWidth - 4f, row.y + 5f, tagWidth, row.height - 5f), tag, TagStyle(quest.State));
                }
            }
        }
        GUI.EndScrollView();

        if (!_showFinished)
        {
            GUI.Label(new Rect(area.x, box.yMax + GiltFrameTheme.S(4f), area.width, hintHeight - GiltFrameTheme.S(4f)), PinHint, _hint);
        }
    }

    /// <summary>
    /// Dark box with an outline, brighter when on; a gold square inset by at least 3 pixels marks
    /// the ticked state.
    /// </summary>
    private static void DrawCheckbox(Rect r, bool on)
    {
        GiltFrameTheme.DrawFill(r, new Color(0f, 0f, 0f, 0.55f));
        GiltFrameTheme.DrawOutline(r, GiltFrameTheme.Metal(on ? 1f : 0.65f), 1f);
        if (!on)
        {
            return;
        }
        float inset = Mathf.Max(3f, r.width * 0.24f);
        GiltFrameTheme.DrawFill(new Rect(r.x + inset, r.y + inset, r.width - inset * 2f, r.height - inset * 2f), GiltFrameTheme.GoldBright);
    }

    /// <summary>
    /// Marks the tracker cache stale, so the next PinnedBlocks read rebuilds it with the new pin.
    /// </summary>
    private static void TogglePin(string questId)
    {
        QuestPins.Toggle(questId);
        _blocksDirty = true;
    }

    /// <summary>
    /// Builds the key list for the footer. For example, own key J and the bridge key L give "J, L
    /// or Esc", while J for both gives "J or Esc".
    /// </summary>
    private static string JournalKeysText()
    {
        string? ownKey = ConfigManager.questJournalKey != null ? ConfigManager.questJournalKey.Value.ToString() : null;
        string? ixtalixKey = IxtalixQuestBridge.JournalKeyText();
        List<string> keys = new(3);
        // Keys that are empty or read "Not set" are left out.
        if (!string.IsNullOrEmpty(ownKey) && ownKey != "Not set")
        {
            keys.Add(ownKey!);
        }
        // IxtaLix's key is left out when it is the same as the own key, so it is not named twice.
        if (!string.IsNullOrEmpty(ixtalixKey) && ixtalixKey != "Not set" && !keys.Contains(ixtalixKey!))
        {
            keys.Add(ixtalixKey!);
        }
        keys.Add("Esc");
        // When only Esc is left, it is returned alone, without "or".
        if (keys.Count == 1)
        {
            return keys[0];
        }
        return string.Join(", ", keys.GetRange(0, keys.Count - 1)) + " or " + keys[keys.Count - 1];
    }

    /// <summary>
    /// The remembered selection if the journal still finds it; otherwise the first active quest, or
    /// null when there are none.
    /// </summary>
    private static string? SelectedId(QuestJournal journal)
    {
        if (journal.Find(_selected) != null)
        {
            return _selected;
        }
        return journal.Active.Count > 0 ? journal.Active[0].Id : null;
    }

    private static void DrawJournalDetail(QuestJournal journal, Rect area)
    {
        // With nothing selectable, the pane shows a hint instead: one text when there are no
        // active quests and another asking for a pick.
        JournalQuest? quest = journal.Find(SelectedId(journal));
        if (quest == null)
        {
            GUI.Label(new Rect(area.x, area.y + GiltFrameTheme.S(8f), area.width, GiltFrameTheme.S(60f)),
                journal.Active.Count == 0 ? "Speak with the people of the land to find work." : "Pick a quest to read it.",
                _bodyMuted);
            return;
        }

        float buttonHeight = GiltFrameTheme.S(32f);
        float gap = GiltFrameTheme.S(8f);
        // The scroll area leaves room for the button row at the bottom of the pane.
        Rect scrollArea = new(area.x, area.y, area.width, area.height - buttonHeight - gap);
        float contentWidth = scrollArea.width - GiltFrameTheme.S(18f);
        float contentHeight = LayJournalQuest(quest, journal, new Flow(contentWidth, false));
        Rect content = new(0f, 0f, contentWidth, Mathf.Max(contentHeight, scrollArea.height - 1f));
        _journalDetailScroll.y += TakeWheel(scrollArea, JournalFrame.Rect);
        _journalDetailScroll.y = Mathf.Clamp(_journalDetailScroll.y, 0f, Mathf.Max(0f, content.height - scrollArea.height));
        _journalDetailScroll = GUI.BeginScrollView(scrollArea, _journalDetailScroll, content);
        LayJournalQuest(quest, journal, new Flow(contentWidth, true));
        GUI.EndScrollView();

        float buttonWidth = Mathf.Min(GiltFrameTheme.S(170f), (area.width - gap) * 0.5f);
        float buttonY = area.yMax - buttonHeight;
        string id = quest.Id;
        // Retired quests get no pin button; Abandon is still offered for them.
        if (!quest.IsRetired)
        {
            bool pinned = QuestPins.IsPinned(id);
            if (GUI.Button(new Rect(area.x, buttonY, buttonWidth, buttonHeight), pinned ? "Unpin" : "Pin to screen",
                    pinned ? GiltFrameTheme.Primary : GiltFrameTheme.Button))
            {
                Pending.Enqueue(() => TogglePin(id));
            }
        }

        // The first click only arms the button and changes its label; a second click on the same
        // quest sends Abandon and disarms it.
        bool armed = _armedAbandon == id;
        if (GUI.Button(new Rect(area.xMax - buttonWidth, buttonY, buttonWidth, buttonHeight), armed ? "Click again to abandon" : "Abandon",
                armed ? GiltFrameTheme.Primary : GiltFrameTheme.Button))
        {
            Pending.Enqueue(() =>
            {
                if (_armedAbandon == id)
                {
                    _armedAbandon = null;
                    IxtalixQuestBridge.Abandon(id);
                    return;
                }
                _armedAbandon = id;
            });
        }
    }

    /// <summary>
    /// Returns the content height. The tag goes to ready first, then retired, then pinned, and the
    /// "active" state is shown with the plain tag style.
    /// </summary>
    private static float LayJournalQuest(JournalQuest quest, QuestJournal journal, Flow flow)
    {
        flow.Gap(GiltFrameTheme.S(2f));
        string tag = quest.IsReady ? "Ready to hand in"
            : quest.IsRetired ? "No longer available"
            : QuestPins.IsPinned(quest.Id) ? "Pinned"
            : "";
        flow.Pair(quest.Title, _entryTitle, tag, TagStyle(quest.State == "active" ? "" : quest.State));

        if (quest.GiverName.Length > 0)
        {
            flow.Gap(GiltFrameTheme.S(2f));
            flow.Text("Given by " + quest.GiverName + (quest.GiverTown.Length > 0 ? " (" + quest.GiverTown + ")" : ""), _bodyMuted);
        }
        if (quest.TurnInName.Length > 0)
        {
            flow.Text("Hand in to " + quest.TurnInName + (quest.TurnInHint.Length > 0 ? " (" + quest.TurnInHint + ")" : ""), _bodyMuted);
        }
        if (quest.Text.Length > 0)
        {
            flow.Gap(GiltFrameTheme.S(6f));
            flow.Text(quest.Text, _body);
        }
        if (quest.Objectives.Count > 0)
        {
            flow.Gap(GiltFrameTheme.S(8f));
            DrawObjectives(flow, quest.Objectives);
        }
        DrawRewardLine(flow, quest.Rewards, false);
        // The time line appears only when TimeLeftS is zero or more.
        if (quest.TimeLeftS >= 0)
        {
            flow.Gap(GiltFrameTheme.S(4f));
            flow.Text("Time left: " + QuestText.Duration(quest.TimeLeftS), _bodyMuted);
        }
        if (quest.Credit.Length > 0)
        {
            flow.Gap(GiltFrameTheme.S(4f));
            flow.Text(QuestText.Credit(quest.Credit), _quote);
        }
        return flow.Y + GiltFrameTheme.S(6f);
    }

    /// <summary>
    /// Fills the panel, draws the frame trim, and draws the title as plain upper-case text with a
    /// rule under it, at fixed offsets from the window's corner.
    /// </summary>
    private static void DrawChrome(Rect win, string title)
    {
        GiltFrameTheme.DrawPanelFill(win);
        IxtalixTrim.DrawFrame(win);
        GiltFrameTheme.DrawShadowed(
            new Rect(32f, 26f, win.width - 36f - 28f, GiltFrameTheme.TitleHeight - 20f),
            QuestText.Plain(title).ToUpperInvariant(), GiltFrameTheme.Title);
        GiltFrameTheme.DrawRule(new Rect(40f, 18f + GiltFrameTheme.TitleHeight - 12f, win.width - 80f, 1f));
    }

    /// <summary>
    /// Moves a window-local rectangle by the window's origin to get screen coordinates.
    /// </summary>
    private static Rect WindowToScreen(Rect windowRect, Rect inside)
    {
        return new Rect(windowRect.x + inside.x, windowRect.y + inside.y, inside.width, inside.height);
    }

    private const string PinHint = "Tick a quest to pin it to your screen.";

    // While a quest window is open, or on the frame it closed, Esc must not open the game menu.
    [HarmonyPatch(typeof(Menu), "Show")]
    internal static class MenuShowPatch
    {
        /// <summary>
        /// Returning false makes Harmony skip Menu.Show. The menu is blocked while either this
        /// class or the Hall of Arms window swallows it; an error lets the menu open.
        /// </summary>
        private static bool Prefix()
        {
            try
            {
                return !SwallowsMenu && !HallOfArmsWindow.SwallowsMenu;
            }
            catch (Exception)
            {
                return true;
            }
        }
    }

    /// <summary>
    /// Lays content top to bottom. Run once to measure and once to draw, so the scroll view knows
    /// its height before anything is drawn into it.
    /// </summary>
    private sealed class Flow
    {
        /// <summary>
        /// X and Y are the cursor where the next piece goes; callers may shift X and restore it, as
        /// LayEntry does for its buttons.
        /// </summary>
        public float X;
        public float Y;
        public float Width;
        /// <summary>
        /// False for the measuring pass and true for the drawing pass; every method advances Y the
        /// same way in both.
        /// </summary>
        public bool Drawing;

        public Flow(float width, bool drawing)
        {
            Width = width;
            Drawing = drawing;
        }

        public void Gap(float h)
        {
            Y += h;
        }

        /// <summary>
        /// Empty or null text measures 0; otherwise the height is rounded up to whole pixels.
        /// </summary>
        public float TextHeight(string text, GUIStyle style, float width)
        {
            if (string.IsNullOrEmpty(text))
            {
                return 0f;
            }
            return Mathf.Ceil(style.CalcHeight(new GUIContent(text), width));
        }

        /// <summary>
        /// Empty text draws nothing and leaves Y unchanged; otherwise the text is drawn at the
        /// indent and Y moves down by its height, which is also returned.
        /// </summary>
        public float Text(string text, GUIStyle style, float indent = 0f)
        {
            if (string.IsNullOrEmpty(text))
            {
                return 0f;
            }
            float width = Width - indent;
            float height = TextHeight(text, style, width);
            if (Drawing)
            {
                GUI.Label(new Rect(X + indent, Y, width, height), text, style);
            }
            Y += height;
            return height;
        }

        /// <summary>
        /// Title on the left and tag on the right on one row. The tag column is its text width plus
        /// S(8), and the row is as tall as the taller of the two.
        /// </summary>
        public void Pair(string left, GUIStyle leftStyle, string right, GUIStyle rightStyle, float indent = 0f)
        {
            float rightWidth = string.IsNullOrEmpty(right)
                ? 0f
                : Mathf.Ceil(rightStyle.CalcSize(new GUIContent(right)).x) + GiltFrameTheme.S(8f);
            float leftWidth = Width - indent - rightWidth;
            float height = Mathf.Max(
                TextHeight(left, leftStyle, leftWidth),
                string.IsNullOrEmpty(right) ? 0f : Mathf.Ceil(rightStyle.CalcHeight(new GUIContent(right), rightWidth)));
            if (Drawing)
            {
                if (!string.IsNullOrEmpty(left))
                {
                    GUI.Label(new Rect(X + indent, Y, leftWidth, height), left, leftStyle);
                }
                if (!string.IsNullOrEmpty(right))
                {
                    GUI.Label(new Rect(X + Width - rightWidth, Y, rightWidth, height), right, rightStyle);
                }
            }
            Y += height;
        }

        /// <summary>
        /// Draws and reports a click only in the drawing pass, and never moves Y; callers add the
        /// height themselves. GUI.enabled is restored afterwards.
        /// </summary>
        public bool Button(string label, GUIStyle style, float width, float height, bool enabled = true)
        {
            bool clicked = false;
            if (Drawing)
            {
                bool wasEnabled = GUI.enabled;
                GUI.enabled = wasEnabled & enabled;
                clicked = GUI.Button(new Rect(X, Y, width, height), label, style);
                GUI.enabled = wasEnabled;
            }
            return clicked;
        }

        /// <summary>
        /// The line is drawn S(4) down, and Y moves S(9) in both passes.
        /// </summary>
        public void Rule()
        {
            if (Drawing)
            {
                GiltFrameTheme.DrawFill(new Rect(X, Y + GiltFrameTheme.S(4f), Width, 1f), GiltFrameTheme.Metal(0.3f));
            }
            Y += GiltFrameTheme.S(9f);
        }
    }
}
