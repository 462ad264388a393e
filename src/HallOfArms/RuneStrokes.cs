using System.Collections.Generic;
using UnityEngine;

namespace VelriRen.HallOfArms;

/// <summary>
/// Rune glyphs as polylines.
/// </summary>
internal static class RuneStrokes
{
    public const string Title = "";

    /// <summary>
    /// Strokes within the glyph's box in 0..1, y down from the top. Each stroke is
    /// a polyline given as x,y pairs.
    /// </summary>
    static readonly Dictionary<char, float[][]> _runes = new()
    {
        ['ᚺ'] = new[] { new float[] { .25f,0, .25f,1 }, new float[] { .75f,0, .75f,1 }, new float[] { .25f,.32f, .75f,.62f } },                        // ᚺ Hagall
        ['ᚾ'] = new[] { new float[] { .50f,0, .50f,1 }, new float[] { .28f,.34f, .72f,.62f } },                                                     // ᚾ Naudhiz
        ['ᛒ'] = new[] { new float[] { .30f,0, .30f,1 }, new float[] { .30f,0, .72f,.25f, .30f,.5f, .72f,.75f, .30f,1 } },                          // ᛒ Bjarkan
        ['ᛚ'] = new[] { new float[] { .35f,0, .35f,1 }, new float[] { .35f,0, .72f,.32f } },                                                        // ᛚ Laguz
        ['ᚲ'] = new[] { new float[] { .72f,.12f, .30f,.50f, .72f,.88f } },                                                                           // ᚲ Kaunan
        ['ᛗ'] = new[] { new float[] { .22f,0, .22f,1 }, new float[] { .78f,0, .78f,1 }, new float[] { .22f,0, .78f,.42f }, new float[] { .78f,0, .22f,.42f } }, // ᛗ Mannaz
        ['ᚱ'] = new[] { new float[] { .30f,0, .30f,1 }, new float[] { .30f,0, .72f,.24f, .30f,.48f, .74f,1 } },                                     // ᚱ Raidho
        ['ᛃ'] = new[] { new float[] { .46f,.14f, .20f,.42f, .46f,.70f }, new float[] { .54f,.30f, .80f,.58f, .54f,.86f } },                          // ᛃ Jera
        ['ᛈ'] = new[] { new float[] { .30f,0, .30f,1 }, new float[] { .30f,0, .72f,.26f, .72f,.02f }, new float[] { .30f,1, .72f,.74f, .72f,.98f } }, // ᛈ Perthro
        ['ᛇ'] = new[] { new float[] { .50f,0, .50f,1 }, new float[] { .50f,0, .78f,.22f }, new float[] { .50f,1, .22f,.78f } },                       // ᛇ Eihwaz
        ['ᛏ'] = new[] { new float[] { .50f,0, .50f,1 }, new float[] { .18f,.32f, .50f,0, .82f,.32f } },                                              // ᛏ Tiwaz
        ['ᛉ'] = new[] { new float[] { .50f,0, .50f,1 }, new float[] { .50f,.46f, .18f,.06f }, new float[] { .50f,.46f, .82f,.06f } },                 // ᛉ Algiz
        ['ᚠ'] = new[] { new float[] { .30f,0, .30f,1 }, new float[] { .30f,.36f, .78f,.04f }, new float[] { .30f,.62f, .78f,.30f } },                  // ᚠ Fehu
        ['ᛋ'] = new[] { new float[] { .66f,0, .30f,.42f, .70f,.58f, .34f,1 } },                                                                     // ᛋ Sowelu
        ['ᛊ'] = new[] { new float[] { .66f,0, .30f,.42f, .70f,.58f, .34f,1 } },
        ['ᚨ'] = new[] { new float[] { .30f,0, .30f,1 }, new float[] { .30f,.04f, .74f,.34f }, new float[] { .30f,.30f, .74f,.60f } },                 // ᚨ Ansuz
        ['ᚹ'] = new[] { new float[] { .30f,0, .30f,1 }, new float[] { .30f,0, .72f,.26f, .30f,.52f } },                                              // ᚹ Wunjo
        ['ᚼ'] = new[] { new float[] { .50f,0, .50f,1 }, new float[] { .20f,.25f, .80f,.75f }, new float[] { .80f,.25f, .20f,.75f } },                 // ᚼ Hagall (Younger)
        ['ᛅ'] = new[] { new float[] { .50f,0, .50f,1 }, new float[] { .22f,.62f, .78f,.34f } },                                                     // ᛅ Ar (Younger)
        ['ᚢ'] = new[] { new float[] { .30f,1, .30f,0, .72f,.34f, .72f,1 } },                                                                        // ᚢ Uruz
        ['ᛘ'] = new[] { new float[] { .5f,0, .5f,1 }, new float[] { .20f,0, .5f,.36f, .8f,0 } },                                                    // ᛘ Madr
    };

    /// <summary>False for a glyph with no strokes here.</summary>
    public static bool TryGet(char rune, out float[][] strokes) => _runes.TryGetValue(rune, out strokes);
}
