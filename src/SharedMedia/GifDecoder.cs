/*
 * Turns GIF87a/GIF89a bytes into a list of full-canvas RGBA snapshots plus a delay for each one.
 * TryDecode wraps Decode so that any exception becomes a plain false. Decode walks the block
 * stream in order. Graphic control extensions set the delay, transparency and disposal state,
 * which applies only to the next image. Each image is LZW-decoded by DecodeLzwImage, painted onto
 * one shared Canvas by DrawIndices, and cloned into a Frame. Its disposal is then applied to the
 * Canvas before the next image is read.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SharedMedia
{
    /// <summary>
    /// Minimal, hand-rolled GIF87a/89a decoder for the shared media channel. Malformed input,
    /// oversized canvases and frames that extend past the canvas are rejected rather than drawn.
    /// Decoding never throws.
    /// </summary>
    public static class GifDecoder
    {
        /// <summary>Canvas dimension cap.</summary>
        public const int MaxDimension = 512;

        /// <summary>Caps the number of decoded frames.</summary>
        public const int MaxFrames = 64;

        /// <summary>Full-canvas RGBA frames, delays in seconds.</summary>
        public sealed class Frame
        {
            /// <summary>
            /// Row-major, canvas-sized copy taken right after the frame was drawn, so later frames
            /// never alias it.
            /// </summary>
            public Color32[] Pixels;
            /// <summary>
            /// Taken from the preceding graphic control extension, or 0.1 when there is none or it
            /// gives 0 or 1 centiseconds.
            /// </summary>
            public float DelaySeconds;
        }

        /// <summary>Decode; <c>false</c> on any malformed or unsupported input. Never throws.</summary>
        public static bool TryDecode(byte[] bytes, out int width, out int height, out List<Frame> frames)
        {
            // Out parameters must be assigned before the try. Decode writes through the same
            // variables, so after a false return width and height may still hold parsed values;
            // only the return value and a non-null list mean success.
            width = 0;
            height = 0;
            frames = null;
            try
            {
                // The catch also covers any index-out-of-range that slips past the explicit bounds
                // checks.
                return Decode(bytes, MaxFrames, out width, out height, out frames);
            }
            catch
            {
                frames = null;
                return false;
            }
        }

        private static bool Decode(
            byte[] b,
            int maxFrames,
            out int width,
            out int height,
            out List<Frame> frames)
        {
            width = 0;
            height = 0;
            frames = null;
            // 13 bytes is the 6-byte signature plus the 7-byte logical screen descriptor, which is
            // all that is read before the length checks move into the block loop.
            if (b == null || b.Length < 13)
            {
                return false;
            }

            // Header: GIF87a / GIF89a.
            if (b[0] != 'G' || b[1] != 'I' || b[2] != 'F' || b[3] != '8')
            {
                return false;
            }
            if ((b[4] != '7' && b[4] != '9') || b[5] != 'a')
            {
                return false;
            }

            int pos = 6;
            // Little-endian 16-bit fields, e.g. bytes 0x40 0x01 give 0x0140 = 320.
            width = b[pos] | (b[pos + 1] << 8);
            height = b[pos + 2] | (b[pos + 3] << 8);
            byte packed = b[pos + 4];
            // Steps over width, height, packed flags, background index and aspect byte; the last
            // two are never used.
            pos += 7;
            if (width <= 0 || height <= 0 || width > MaxDimension || height > MaxDimension)
            {
                return false;
            }

            Color32[] global = null;
            if ((packed & 0x80) != 0)
            {
                // Table size is 2^(n+1) for the low three bits n, e.g. n = 7 gives 256 entries and
                // n = 0 gives 2.
                int size = 2 << (packed & 7);
                global = ReadColourTable(b, ref pos, size);
                if (global == null)
                {
                    return false;
                }
            }

            // New Color32 values are all zero, so the canvas starts fully transparent black.
            var canvas = new Canvas { Width = width, Height = height, Pixels = new Color32[width * height] };
            frames = new List<Frame>();

            // Graphic-control state; it is consumed by the next image descriptor and reset after
            // every frame.
            float delay = 0.1f;
            int transparentIndex = -1;
            int disposal = 0;
            Color32[] previous = null;

            while (pos < b.Length)
            {
                byte blockType = b[pos++];
                if (blockType == 0x3B)
                {
                    break; // trailer
                }
                if (blockType == 0x21)
                {
                    // Extension.
                    if (pos >= b.Length)
                    {
                        return false;
                    }
                    byte label = b[pos++];
                    if (label == 0xF9)
                    {
                        // Graphic control extension.
                        if (pos + 5 >= b.Length)
                        {
                            return false;
                        }
                        int blockSize = b[pos++];
                        if (blockSize >= 4)
                        {
                            byte control = b[pos];
                            disposal = (control >> 2) & 7;
                            int cs = b[pos + 1] | (b[pos + 2] << 8);
                            // Centiseconds to seconds, e.g. cs = 5 gives 0.05; 0 or 1 is replaced
                            // by 0.1.
                            delay = cs <= 1 ? 0.1f : cs / 100f;
                            // Bit 0 of the control byte enables the transparent index; -1 never
                            // equals a byte index, so nothing is skipped.
                            transparentIndex = (control & 1) != 0 ? b[pos + 3] : -1;
                        }
                        // Skips the fixed block by its declared size, whatever it is;
                        // SkipSubBlocks then consumes the zero terminator.
                        pos += blockSize;
                        if (!SkipSubBlocks(b, ref pos))
                        {
                            return false;
                        }
                    }
                    else if (!SkipSubBlocks(b, ref pos))
                    {
                        return false;
                    }
                    continue;
                }
                // Only 0x2C (image descriptor) can remain here; anything else aborts the whole
                // decode.
                if (blockType != 0x2C)
                {
                    return false;
                }

                // Frame header.
                if (pos + 9 > b.Length)
                {
                    return false;
                }
                int left = b[pos] | (b[pos + 1] << 8);
                int top = b[pos + 2] | (b[pos + 3] << 8);
                int fw = b[pos + 4] | (b[pos + 5] << 8);
                int fh = b[pos + 6] | (b[pos + 7] << 8);
                byte fpacked = b[pos + 8];
                pos += 9;
                if (fw <= 0 || fh <= 0 || left < 0 || top < 0)
                {
                    return false;
                }

                // A frame rect that extends past the canvas is rejected.
                if (left + fw > width || top + fh > height)
                {
                    return false;
                }

                bool interlaced = (fpacked & 0x40) != 0;
                Color32[] table = global;
                // A local table replaces the global one for this image only; with neither present
                // the image cannot be coloured and decoding fails.
                if ((fpacked & 0x80) != 0)
                {
                    int size = 2 << (fpacked & 7);
                    table = ReadColourTable(b, ref pos, size);
                }
                if (table == null)
                {
                    return false;
                }

                // RestoreToPrevious must remember the canvas *before* drawing the frame in.
                if (disposal == 3)
                {
                    previous = CopyRegion(canvas, left, top, fw, fh);
                }

                // Advances pos past the minimum-code-size byte and every data sub-block, including
                // the terminator.
                byte[] indices = DecodeLzwImage(b, ref pos, fw, fh);
                if (indices == null)
                {
                    return false;
                }

                DrawIndices(canvas, indices, table, transparentIndex, left, top, fw, fh, interlaced);

                // Cloned because disposal and later frames keep modifying the same canvas array.
                frames.Add(new Frame { Pixels = (Color32[])canvas.Pixels.Clone(), DelaySeconds = delay });
                // Stopping here skips this frame's disposal step, which would only affect frames
                // never produced.
                if (frames.Count >= maxFrames)
                {
                    break;
                }

                // Disposal runs after the snapshot, so its effect shows up only as the starting
                // canvas of the next frame.
                switch (disposal)
                {
                    case 2: // restore to background
                        ClearRegion(canvas, left, top, fw, fh);
                        break;
                    case 3: // restore to previous
                        if (previous != null)
                        {
                            PasteRegion(canvas, previous, left, top, fw, fh);
                        }
                        break;
                    default:
                        break;
                }

                delay = 0.1f;
                transparentIndex = -1;
                disposal = 0;
            }

            // A stream with a trailer but no images counts as failure.
            return frames.Count > 0;
        }

        /// <summary>
        /// Returns null without moving pos when fewer than size*3 bytes remain; otherwise reads
        /// opaque RGB triples.
        /// </summary>
        private static Color32[] ReadColourTable(byte[] b, ref int pos, int size)
        {
            if (pos + size * 3 > b.Length)
            {
                return null;
            }
            var table = new Color32[size];
            for (int i = 0; i < size; i++)
            {
                table[i] = new Color32(b[pos], b[pos + 1], b[pos + 2], 255);
                pos += 3;
            }
            return table;
        }

        /// <summary>
        /// Each sub-block is a length byte followed by that many bytes; a zero length ends the
        /// chain. Running past the buffer returns false.
        /// </summary>
        private static bool SkipSubBlocks(byte[] b, ref int pos)
        {
            while (pos < b.Length)
            {
                int size = b[pos++];
                if (size == 0)
                {
                    return true;
                }
                pos += size;
            }
            return false;
        }

        /// <summary>
        /// GIF LZW. Returns a buffer of fw*fh indices, or <c>null</c> on a malformed stream.
        /// </summary>
        private static byte[] DecodeLzwImage(byte[] b, ref int pos, int fw, int fh)
        {
            if (pos >= b.Length)
            {
                return null;
            }
            // Minimum code size; codes start one bit wider, e.g. 8 gives clear = 256, end = 257
            // and 9-bit codes.
            int minCode = b[pos++];
            if (minCode < 2 || minCode > 11)
            {
                return null;
            }

            // Gather the whole data stream first; everything is bounded by it.
            var data = new List<byte>(1024);
            // Concatenates sub-block payloads so the bit reader can cross sub-block boundaries
            // freely.
            while (pos < b.Length)
            {
                int sub = b[pos++];
                if (sub == 0)
                {
                    break;
                }
                if (pos + sub > b.Length)
                {
                    return null;
                }
                for (int i = 0; i < sub; i++)
                {
                    data.Add(b[pos + i]);
                }
                pos += sub;
            }

            int clearCode = 1 << minCode;
            int endCode = clearCode + 1;
            // 4096 entries cover every 12-bit code. Each entry is a prefix code plus its last
            // index byte, so strings are rebuilt by walking back through prefixes.
            var prefix = new int[4096];
            var suffix = new byte[4096];
            // One spare slot beyond 4096 leaves room for the extra byte pushed in the code ==
            // nextCode case.
            var stack = new byte[4097];
            int codeSize = minCode + 1;
            int nextCode = endCode + 1;
            int oldCode = -1;
            var indices = new byte[fw * fh];
            int count = 0;
            int bits = 0;
            int datum = 0;
            int d = 0;

            while (count < indices.Length)
            {
                // Codes are packed least-significant-bit first, so bytes are appended above the
                // bits already held.
                while (bits < codeSize)
                {
                    if (d >= data.Count)
                    {
                        // Out of data: return whatever was decoded rather than failing outright.
                        return count > 0 ? indices : null;
                    }
                    datum |= data[d++] << bits;
                    bits += 8;
                }
                int code = datum & ((1 << codeSize) - 1);
                datum >>= codeSize;
                bits -= codeSize;

                if (code == clearCode)
                {
                    codeSize = minCode + 1;
                    nextCode = endCode + 1;
                    oldCode = -1;
                    continue;
                }
                if (code == endCode)
                {
                    break;
                }

                int inCode = code;
                int top = 0;
                // A code equal to the one about to be defined means the string is the previous
                // string plus its own first byte, so that byte is pushed first.
                if (inCode == nextCode && oldCode >= 0)
                {
                    stack[top++] = FirstByteOf(prefix, suffix, oldCode, clearCode);
                    inCode = oldCode;
                }
                else if (inCode > nextCode)
                {
                    return null;
                }

                // Codes from clear+2 upwards are dictionary strings; the walk yields bytes
                // last-to-first until a literal index remains.
                while (inCode >= clearCode + 2)
                {
                    if (top >= stack.Length)
                    {
                        return null;
                    }
                    stack[top++] = suffix[inCode];
                    inCode = prefix[inCode];
                }

                if (top >= stack.Length)
                {
                    return null;
                }
                stack[top++] = (byte)inCode;
                // Pops in reverse to restore string order. Output beyond fw*fh is dropped.
                while (top > 0 && count < indices.Length)
                {
                    indices[count++] = stack[--top];
                }

                // Each code after the first defines oldCode's string plus the first byte of the
                // current string; the table stops growing at 4096.
                if (oldCode >= 0 && nextCode < 4096)
                {
                    prefix[nextCode] = oldCode;
                    suffix[nextCode] = FirstByteOf(prefix, suffix, code == nextCode ? oldCode : code, clearCode);
                    nextCode++;
                    // The width grows when the next free code no longer fits, e.g. 9-bit codes
                    // become 10-bit once nextCode reaches 512.
                    if (nextCode == (1 << codeSize) && codeSize < 12)
                    {
                        codeSize++;
                    }
                }

                oldCode = code;
            }

            return indices;
        }

        /// <summary>
        /// Follows prefix links to the literal that starts a string; the guard bounds the walk if
        /// the links form a cycle.
        /// </summary>
        private static byte FirstByteOf(int[] prefix, byte[] suffix, int code, int clearCode)
        {
            int guard = 0;
            while (code >= clearCode + 2)
            {
                code = prefix[code];
                if (++guard > 4096)
                {
                    return 0;
                }
            }
            return (byte)code;
        }

        /// <summary>
        /// Write the decoded indices onto the canvas, skipping transparent pixels and indices
        /// outside the colour table.
        /// </summary>
        private static void DrawIndices(
            Canvas canvas,
            byte[] indices,
            Color32[] table,
            int transparentIndex,
            int left,
            int top,
            int fw,
            int fh,
            bool interlaced)
        {
            // Decoded data is always consumed row by row in stream order; interlacing changes only
            // the canvas row each one lands on.
            int idx = 0;
            // Interlaced rows arrive as passes: rows 0, 8, 16…, then 4, 12…, then 2, 6…, then 1,
            // 3, 5…
            var passStarts = interlaced ? new[] { 0, 4, 2, 1 } : new[] { 0 };
            var passSteps = interlaced ? new[] { 8, 8, 4, 2 } : new[] { 1 };
            for (int pass = 0; pass < passStarts.Length; pass++)
            {
                int y = passStarts[pass];
                while (y < fh)
                {
                    int row = idx;
                    idx += fw;
                    int dstRow = (top + y) * canvas.Width + left;
                    for (int x = 0; x < fw; x++)
                    {
                        int ci = indices[row + x];
                        // Skipped pixels keep whatever the canvas held, which is how transparency
                        // shows earlier frames through.
                        if (ci == transparentIndex || ci >= table.Length)
                        {
                            continue;
                        }
                        canvas.Pixels[dstRow + x] = table[ci];
                    }
                    y += passSteps[pass];
                }
            }
        }

        /// <summary>
        /// Bounds already hold because Decode rejected any rectangle extending past the canvas.
        /// </summary>
        private static Color32[] CopyRegion(Canvas canvas, int left, int top, int fw, int fh)
        {
            var region = new Color32[fw * fh];
            for (int y = 0; y < fh; y++)
            {
                Array.Copy(canvas.Pixels, (top + y) * canvas.Width + left, region, y * fw, fw);
            }
            return region;
        }

        private static void PasteRegion(Canvas canvas, Color32[] region, int left, int top, int fw, int fh)
        {
            for (int y = 0; y < fh; y++)
            {
                Array.Copy(region, y * fw, canvas.Pixels, (top + y) * canvas.Width + left, fw);
            }
        }

        /// <summary>
        /// Restoring to background sets the rectangle to fully transparent black, not to the
        /// background colour index.
        /// </summary>
        private static void ClearRegion(Canvas canvas, int left, int top, int fw, int fh)
        {
            var clear = new Color32();
            for (int y = 0; y < fh; y++)
            {
                int row = (top + y) * canvas.Width + left;
                for (int x = 0; x < fw; x++)
                {
                    canvas.Pixels[row + x] = clear;
                }
            }
        }

        /// <summary>
        /// Working surface shared by every frame of a single decode.
        /// </summary>
        private sealed class Canvas
        {
            public int Width;
            public int Height;
            public Color32[] Pixels;
        }
    }
}
