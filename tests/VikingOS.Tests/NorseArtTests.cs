/*
 * Checks the runic UI art: each sliced sprite has four positive borders that leave room between
 * them, and every factory hands back the very same cached sprite for the same arguments but a
 * different one when the size changes. A single rune is inked into a square texture that holds
 * both opaque and fully clear pixels, while a character with no strokes leaves its whole square
 * transparent.
 */
using System;
using UnityEngine;
using VelriRen.HallOfArms;
using Xunit;

namespace VikingOS.Tests
{
    public class NorseArtTests
    {
        [Fact]
        public void SlicedSpritesHaveBordersAndAreCached()
        {
            foreach (Func<Sprite> make in new Func<Sprite>[] { NorseArt.Panel, NorseArt.Socket, NorseArt.Glow })
            {
                Sprite s = make();
                Assert.True(s.border.x > 0f && s.border.y > 0f && s.border.z > 0f && s.border.w > 0f);
                // Unity keeps the left border in x and the right border in z, so their sum must
                // stay below the width to leave a middle strip that can stretch.
                Assert.True(s.border.x + s.border.z < s.texture.width);
                Assert.Same(s, make());
            }
            Assert.Same(NorseArt.Runestone(256, 96), NorseArt.Runestone(256, 96));
            Assert.NotSame(NorseArt.Runestone(256, 96), NorseArt.Runestone(128, 48));
            Assert.Same(NorseArt.RuneLine("ᚺᛏ", 20, NorseArt.RuneRed), NorseArt.RuneLine("ᚺᛏ", 20, NorseArt.RuneRed));
        }

        [Fact]
        public void RuneIsInkedFromItsStrokes()
        {
            Sprite rune = NorseArt.Rune('ᛏ', 32);
            Assert.Same(rune, NorseArt.Rune('ᛏ', 32));
            Color32[] px = rune.texture.GetPixels32();
            // The square is as wide and as tall as the size asked for, so a size of 32 gives 32 ×
            // 32 = 1024 pixels.
            Assert.Equal(32 * 32, px.Length);
            Assert.Contains(px, p => p.a > 200);
            Assert.Contains(px, p => p.a == 0);

            // A character with no strokes leaves the square clear.
            Assert.DoesNotContain(NorseArt.Rune('x', 32).texture.GetPixels32(), p => p.a > 0);
        }
    }
}
