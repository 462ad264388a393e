using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace SharedMedia
{
    /// <summary>
    /// Minimal GIF89a writer for the shared media channel.
    ///
    /// Works on raw RGBA pixels and writes the GIF bytes directly, without going through
    /// Texture2D encoding. GIF89a gives one transparent palette index and animation; the palette
    /// is limited to 256 colours, taken from a fixed 6x7x6 colour cube.
    /// </summary>
    public static class GifEncoder
    {
        /// <summary>
        /// A fixed 256-entry palette: a 6x7x6 colour cube (252 entries) plus 4 reserved entries,
        /// so no per-image quantisation is needed. Index 252 is the transparent slot - any pixel
        /// with alpha below the threshold maps there.
        /// </summary>
        private const int PaletteSize = 256;
        /// <summary>
        /// Follows directly after the 252 cube entries (0..251), so Quantise never maps an opaque
        /// pixel to this index.
        /// </summary>
        private const int TransparentIndex = 252;

        /// <summary>
        /// Each frame of an animated GIF. Full-canvas, no per-frame offsets; each frame is written
        /// with disposal method 2 (restore to background).
        /// </summary>
        public sealed class Frame
        {
            public Color32[] Pixels;
            /// <summary>Per-frame delay in seconds. Converted to centiseconds at write time.</summary>
            public float DelaySeconds;
        }

        /// <summary>Encode a sequence of frames (animated GIF89a). Returns null on failure.</summary>
        public static byte[] Encode(int width, int height, List<Frame> frames)
        {
            if (width <= 0 || height <= 0 || frames == null || frames.Count == 0)
            {
                return null;
            }
            using (var ms = new MemoryStream())
            {
                // Header.
                Write(ms, 'G', 'I', 'F', '8', '9', 'a');
                WriteU16(ms, width);
                WriteU16(ms, height);
                // Packed: global colour table present, 8 bits/channel, table size = 2^(7+1) = 256.
                ms.WriteByte(0xF7);
                // Background colour index.
                ms.WriteByte(0x00);
                // Pixel aspect ratio: 0 = not specified.
                ms.WriteByte(0x00);

                WritePalette(ms);

                // NETSCAPE 2.0 application extension = "loop forever".
                Write(ms, 0x21, 0xFF, 0x0B);
                foreach (var c in "NETSCAPE2.0")
                {
                    ms.WriteByte((byte)c);
                }
                // Sub-block size 3, sub-id 1 and a 16-bit loop count of 0, which means loop
                // forever.
                Write(ms, 0x03, 0x01, 0x00, 0x00, 0x00);

                // Reused for every frame; Quantise overwrites all width*height entries each time.
                var indices = new byte[width * height];
                foreach (var frame in frames)
                {
                    if (frame?.Pixels == null || frame.Pixels.Length < width * height)
                    {
                        return null;
                    }
                    // Delays are clamped to 2..65535 centiseconds: for example 0.004 s becomes 2,
                    // and 0.123 s rounds to 12.
                    int delay = Mathf.Clamp(Mathf.RoundToInt(frame.DelaySeconds * 100f), 2, 0xFFFF);

                    // Graphic control extension: disposal 2 (restore to background) + transparency.
                    Write(ms, 0x21, 0xF9, 0x04);
                    // Disposal 2 in bits 2-4 and the transparency flag in bit 0, giving 0x09.
                    ms.WriteByte((byte)((2 << 2) | 1));
                    WriteU16(ms, delay);
                    ms.WriteByte(TransparentIndex);
                    ms.WriteByte(0x00);

                    // Image descriptor, no local palette, not interlaced.
                    ms.WriteByte(0x2C);
                    WriteU16(ms, 0);
                    WriteU16(ms, 0);
                    WriteU16(ms, width);
                    WriteU16(ms, height);
                    ms.WriteByte(0x00);

                    // Every pixel is quantised independently against the fixed palette, so frames
                    // share one palette and need no local table.
                    Quantise(frame.Pixels, indices);
                    WriteLzw(ms, indices);
                }
                ms.WriteByte(0x3B); // trailer
                return ms.ToArray();
            }
        }

        private static void WritePalette(MemoryStream ms)
        {
            // 6x7x6 RGB cube (252 colours), then 4 padding entries.
            for (int r = 0; r < 6; r++)
            {
                for (int g = 0; g < 7; g++)
                {
                    for (int b = 0; b < 6; b++)
                    {
                        // Steps are integer-scaled to 0..255: red and blue levels
                        // 0,51,102,153,204,255, green 0,42,85,127,170,212,255.
                        ms.WriteByte((byte)(r * 255 / 5));
                        ms.WriteByte((byte)(g * 255 / 6));
                        ms.WriteByte((byte)(b * 255 / 5));
                    }
                }
            }
            // Fills indices 252..255 with black so the global table holds exactly the 256 entries
            // declared by 0xF7.
            for (int i = TransparentIndex; i < PaletteSize; i++)
            {
                ms.WriteByte(0);
                ms.WriteByte(0);
                ms.WriteByte(0);
            }
        }

        private static void Quantise(Color32[] pixels, byte[] indices)
        {
            for (int i = 0; i < indices.Length; i++)
            {
                Color32 c = pixels[i];
                // Anything with alpha below the threshold collapses to the transparent slot.
                if (c.a < 128)
                {
                    indices[i] = (byte)TransparentIndex;
                    continue;
                }
                // Maps 0..255 into equal bins: for example r=200 gives 200*6/256 = 4, and g=200
                // gives 200*7/256 = 5.
                int ri = c.r * 6 / 256;
                int gi = c.g * 7 / 256;
                int bi = c.b * 6 / 256;
                // Red-major order matching WritePalette's loop nesting: index = r*42 + g*6 + b, at
                // most 251.
                indices[i] = (byte)(ri * 7 * 6 + gi * 6 + bi);
            }
        }

        /// <summary>GIF LZW over 8-bit palette indices.</summary>
        private static void WriteLzw(MemoryStream ms, byte[] indices)
        {
            const int minCodeSize = 8;
            ms.WriteByte(minCodeSize);

            var sub = new SubBlockWriter(ms);

            // Code 256 = clear, 257 = end-of-information, dictionary grows from 258.
            var dict = new Dictionary<int, int>(4096);
            int codeSize = minCodeSize + 1;
            int next = (1 << minCodeSize) + 2;
            sub.WriteBits(1 << minCodeSize, codeSize); // initial clear code

            // indices is never empty because Encode rejects non-positive width and height.
            int prefix = indices[0];
            for (int i = 1; i < indices.Length; i++)
            {
                int b = indices[i];
                // Prefixes stay below 4096 (12 bits), so shifting by 8 gives a unique key for each
                // prefix and byte pair.
                int key = (prefix << 8) | b;
                if (dict.TryGetValue(key, out int found))
                {
                    prefix = found;
                    continue;
                }
                sub.WriteBits(prefix, codeSize);
                // The new code's width bump is checked before next++, mirroring the decoder, which
                // grows the width once the next free code needs another bit.
                dict[key] = next;
                // Bump the bit width at the power-of-two boundary, capped at 12 bits.
                if (next == (1 << codeSize) && codeSize < 12)
                {
                    codeSize++;
                }
                next++;
                // The clear is written at the current 12-bit width, before it resets, which is the
                // width the decoder expects it at.
                if (next >= 4096)
                {
                    // Clear and restart so the code width stays bounded.
                    sub.WriteBits(1 << minCodeSize, codeSize);
                    dict.Clear();
                    codeSize = minCodeSize + 1;
                    next = (1 << minCodeSize) + 2;
                }
                prefix = b;
            }
            sub.WriteBits(prefix, codeSize);
            sub.WriteBits((1 << minCodeSize) + 1, codeSize); // end of information
            sub.Flush();
        }

        /// <summary>GIF sub-block buffer: accumulates up to 255 bytes, then emits size-prefixed chunks.</summary>
        private sealed class SubBlockWriter
        {
            private readonly MemoryStream _out;
            private readonly byte[] _buffer = new byte[255];
            private int _bufferAt;
            private int _bitBuffer;
            private int _bitCount;

            public SubBlockWriter(MemoryStream output)
            {
                _out = output;
            }

            public void WriteBits(int value, int bits)
            {
                // Bits are packed least-significant first; at most 7 bits are left over, so a
                // 12-bit code never overflows the int.
                _bitBuffer |= value << _bitCount;
                _bitCount += bits;
                while (_bitCount >= 8)
                {
                    WriteByte((byte)(_bitBuffer & 0xFF));
                    _bitBuffer >>= 8;
                    _bitCount -= 8;
                }
            }

            private void WriteByte(byte b)
            {
                _buffer[_bufferAt++] = b;
                // GIF sub-blocks carry at most 255 bytes, so a full buffer is written out at once
                // with a 255 length prefix.
                if (_bufferAt < 255)
                {
                    return;
                }
                _out.WriteByte(255);
                _out.Write(_buffer, 0, 255);
                _bufferAt = 0;
            }

            public void Flush()
            {
                // Pads the final partial byte with zero high bits.
                if (_bitCount > 0)
                {
                    WriteByte((byte)(_bitBuffer & 0xFF));
                }
                if (_bufferAt > 0)
                {
                    _out.WriteByte((byte)_bufferAt);
                    _out.Write(_buffer, 0, _bufferAt);
                    _bufferAt = 0;
                }
                _out.WriteByte(0); // sub-block terminator
                _bitBuffer = 0;
                _bitCount = 0;
            }
        }

        private static void Write(MemoryStream ms, params int[] bytes)
        {
            foreach (var b in bytes)
            {
                ms.WriteByte((byte)b);
            }
        }

        private static void WriteU16(MemoryStream ms, int v)
        {
            ms.WriteByte((byte)(v & 0xFF));
            ms.WriteByte((byte)((v >> 8) & 0xFF));
        }

        /// <summary>
        /// Bilinear resize of RGBA pixels, alpha included. Output dims are arbitrary.
        /// </summary>
        public static Color32[] Resize(Color32[] src, int srcW, int srcH, int dstW, int dstH)
        {
            var dst = new Color32[dstW * dstH];
            if (srcW <= 0 || srcH <= 0 || dstW <= 0 || dstH <= 0)
            {
                return dst;
            }
            for (int y = 0; y < dstH; y++)
            {
                // Pixel centres are mapped so that edges line up; for example, halving a width of
                // 4 samples source x 0.5 and 2.5.
                float fy = ((y + 0.5f) / dstH) * srcH - 0.5f;
                int y0 = Mathf.Clamp(Mathf.FloorToInt(fy), 0, srcH - 1);
                int y1 = Mathf.Min(y0 + 1, srcH - 1);
                // At the edges, where clamping moves x0 or y0, the weight is clamped so no value
                // is read outside 0..1.
                float ty = Mathf.Clamp01(fy - y0);
                for (int x = 0; x < dstW; x++)
                {
                    float fx = ((x + 0.5f) / dstW) * srcW - 0.5f;
                    int x0 = Mathf.Clamp(Mathf.FloorToInt(fx), 0, srcW - 1);
                    int x1 = Mathf.Min(x0 + 1, srcW - 1);
                    float tx = Mathf.Clamp01(fx - x0);

                    Color32 a = Lerp(src[y0 * srcW + x0], src[y0 * srcW + x1], tx);
                    Color32 b = Lerp(src[y1 * srcW + x0], src[y1 * srcW + x1], tx);
                    dst[y * dstW + x] = Lerp(a, b, ty);
                }
            }
            return dst;
        }

        private static Color32 Lerp(Color32 a, Color32 b, float t)
        {
            // Results stay inside the range of the two inputs, so the byte cast truncates rather
            // than wraps.
            return new Color32(
                (byte)(a.r + (b.r - a.r) * t),
                (byte)(a.g + (b.g - a.g) * t),
                (byte)(a.b + (b.b - a.b) * t),
                (byte)(a.a + (b.a - a.a) * t));
        }
    }
}
