/*
 * Checks that UIFocus keeps cursor, game-input and text-focus claims separately for each owner,
 * and that each flag reads true while any owner still holds it. The first test sets the static
 * flags directly for two owners. The second runs the game host and presses F10 twice, checking
 * that the cursor and player input follow the layout editor as it opens and closes.
 */
using SharedUI;
using Xunit;

namespace VikingOS.Tests
{
    public class UIFocusTests
    {
        [Fact]
        public void ClaimsAreKeptPerOwnerAndReadTrueWhileAnyOwnerHoldsThem()
        {
            // UIFocus is static shared state, so every claim made here is released again before
            // the test ends.
            const string trade = "Test_TradeWindow", editor = "Test_LayoutEditor";

            // Each kind of claim is separate.
            UIFocus.SetWantsCursor(trade, true);
            Assert.True(UIFocus.WantsCursor);
            Assert.False(UIFocus.BlocksGameInput);
            Assert.False(UIFocus.HasTextFocus);

            // Two owners: releasing one keeps the other's claim.
            UIFocus.SetBlocksGameInput(trade, true);
            UIFocus.SetWantsCursor(editor, true);
            UIFocus.SetBlocksGameInput(editor, true);
            UIFocus.SetWantsCursor(trade, false);
            UIFocus.SetBlocksGameInput(trade, false);
            Assert.True(UIFocus.WantsCursor);
            Assert.True(UIFocus.BlocksGameInput);

            // Setting the same value again changes nothing: one release still lets go.
            UIFocus.SetHasTextFocus(editor, true);
            UIFocus.SetHasTextFocus(editor, true);
            // trade already released its cursor claim above, so this second release changes
            // nothing, and editor's claim keeps WantsCursor true.
            UIFocus.SetWantsCursor(trade, false);
            Assert.True(UIFocus.HasTextFocus);
            Assert.True(UIFocus.WantsCursor);
            UIFocus.SetHasTextFocus(editor, false);
            Assert.False(UIFocus.HasTextFocus);
            Assert.True(UIFocus.WantsCursor);

            // Clearing an owner's claims, as SessionState.Reset does, releases everything it held.
            UIFocus.SetHasTextFocus(editor, true);
            UIFocus.SetWantsCursor(editor, false);
            UIFocus.SetHasTextFocus(editor, false);
            UIFocus.SetBlocksGameInput(editor, false);
            // trade let go of everything earlier, so once editor's claims are gone all three flags
            // read false.
            Assert.False(UIFocus.WantsCursor);
            Assert.False(UIFocus.BlocksGameInput);
            Assert.False(UIFocus.HasTextFocus);
        }
    }

    [Collection("host")]
    public class UIFocusHostTests
    {
        private readonly HostFixture _game;
        public UIFocusHostTests(HostFixture game) { _game = game; }

        [Fact]
        public void TheLayoutEditorShowsTheCursorAndBlocksTheGameUntilItCloses()
        {
            // Hiding the cursor first means the check below proves that F10 made it visible.
            UnityEngine.Cursor.visible = false;
            _game.Run("key F10");
            var controller = _game.Host.Player.GetComponent<PlayerController>();
            Assert.True(UnityEngine.Cursor.visible);
            Assert.Equal(UnityEngine.CursorLockMode.None, UnityEngine.Cursor.lockState);
            // TakeInput returning false shows that the open editor's block on game input reaches
            // the player.
            Assert.False(controller.TakeInput());

            // A second F10 closes the editor and releases its claims, so the cursor locks again
            // and player input comes back.
            _game.Run("key F10");
            Assert.False(UnityEngine.Cursor.visible);
            Assert.Equal(UnityEngine.CursorLockMode.Locked, UnityEngine.Cursor.lockState);
            Assert.True(controller.TakeInput());
        }
    }
}
