// Stand-in for UnityEngine.TextCore's glyph and face records (Unity is not available here).
using System;

namespace UnityEngine.TextCore
{
    [Serializable]
    public partial struct GlyphRect
    {
        public int x { get; set; }
        public int y { get; set; }
        public int width { get; set; }
        public int height { get; set; }
        public GlyphRect(int x, int y, int width, int height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public GlyphRect(Rect r) : this((int)r.x, (int)r.y, (int)r.width, (int)r.height) { }
    }

    [Serializable]
    public partial struct GlyphMetrics
    {
        public float width { get; set; }
        public float height { get; set; }
        public float horizontalBearingX { get; set; }
        public float horizontalBearingY { get; set; }
        public float horizontalAdvance { get; set; }
        public GlyphMetrics(float width, float height, float bearingX, float bearingY, float advance)
        {
            this.width = width; this.height = height; horizontalBearingX = bearingX; horizontalBearingY = bearingY; horizontalAdvance = advance;
        }
    }

    [Serializable]
    public partial struct FaceInfo
    {
        public string familyName { get; set; }
        public float pointSize { get; set; }
        public float scale { get; set; }
        public float lineHeight { get; set; }
        public float ascentLine { get; set; }
        public float descentLine { get; set; }
        public float baseline { get; set; }
    }

    public partial class Glyph
    {
        public uint index { get; set; }
        public GlyphRect glyphRect { get; set; }
        public GlyphMetrics metrics { get; set; }
        public float scale { get; set; } = 1f;
        /// <summary>
        /// Unity's Glyph also has an atlasIndex property, which this stub lacks.
        /// </summary>
        public Glyph() { }
    }
}
