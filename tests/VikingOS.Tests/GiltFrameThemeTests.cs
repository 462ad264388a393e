/*
 * Checks that GiltFrameTheme.EnsureBuilt keeps its cached GUIStyle objects while the options are
 * unchanged, and builds new ones when TitleDelta or Metal changes, with the title font growing by
 * the delta.
 */
using SharedUI;
using UnityEngine;
using Xunit;

namespace VikingOS.Tests
{
    public class GiltFrameThemeTests
    {
        [Fact]
        public void SameOptionsKeepStylesAndChangedOptionsRebuildThem()
        {
            ThemeOptions o = ThemeOptions.Default;
            GiltFrameTheme.EnsureBuilt(o);
            GUIStyle title = GiltFrameTheme.Title;
            GUIStyle button = GiltFrameTheme.Button;

            GiltFrameTheme.EnsureBuilt(ThemeOptions.Default);
            Assert.Same(title, GiltFrameTheme.Title);
            Assert.Same(button, GiltFrameTheme.Button);

            o.TitleDelta = 4;
            GiltFrameTheme.EnsureBuilt(o);
            Assert.NotSame(title, GiltFrameTheme.Title);
            Assert.NotSame(button, GiltFrameTheme.Button);
            Assert.Equal(title.fontSize + 4, GiltFrameTheme.Title.fontSize);

            o.Metal = new Color(0.2f, 0.4f, 0.9f, 1f);
            GUIStyle before = GiltFrameTheme.Title;
            GiltFrameTheme.EnsureBuilt(o);
            Assert.NotSame(before, GiltFrameTheme.Title);
            // Gold follows the Metal colour: its green of 0.4 matches to three places.
            Assert.Equal(0.4f, GiltFrameTheme.Gold.g, 3);

            // Puts the default styles back, since the theme is static and other tests see it.
            GiltFrameTheme.EnsureBuilt(ThemeOptions.Default);
        }
    }
}
