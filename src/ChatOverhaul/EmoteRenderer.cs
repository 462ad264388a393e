/*
 * Turns emote tokens in chat text into TextMeshPro sprite markup. RequestBuild runs one build
 * coroutine at a time; a request made during a build runs one more build when it ends. Each build
 * decodes every gathered source into fixed-height cells, spreading the work over frames. Commit
 * then packs the cells into pages, uploads them, creates one sprite asset per page and hands
 * everything to Swap. Swap destroys the previous textures and assets, publishes the new set and
 * puts the first asset on the chat output. Expand and ApplyScale only read what Swap published,
 * and a Harmony postfix on Chat.Awake starts a build and attaches the atlas.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using BepInEx.Logging;
using VelriRen.Configuration;
using HarmonyLib;
using SharedMedia;
using TMPro;
using UnityEngine;
using UnityEngine.TextCore;

namespace VelriRen.ChatOverhaul
{
    /// <summary>
    /// Turns emote tokens in chat text into inline TextMeshPro sprites. Every
    /// discovered emote is decoded, packed into atlas pages and registered on a
    /// TMP_SpriteAsset under <c>&lt;sprite name="name"&gt;</c>; animated ones use
    /// the sprite anim tag over their frame range. A rebuild replaces and destroys
    /// the previous assets.
    /// </summary>
    internal static class EmoteRenderer
    {
        /// <summary>
        /// One entry per placed emote for the picker, pointing at its page texture and the cell of
        /// its first frame.
        /// </summary>
        public sealed class Preview
        {
            public string Name;
            public Texture2D Tex;
            /// <summary>
            /// Normalized texture coordinates of the first frame's cell, with rows counted from the
            /// texture bottom.
            /// </summary>
            public Rect Uv;
            /// <summary>
            /// Fitted width over cell height; for example, a 112 px wide emote in a 56 px cell
            /// gives 2.
            /// </summary>
            public float WidthOverHeight;
            public bool Animated;
        }
        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("VikingOS.Emotes");

        /// <summary>
        /// Expand looks up capture group 1 of each match as the emote name.
        /// </summary>
        private static readonly Regex TokenRegex = EmoteNames.Closed;

        /// <summary>
        /// Swap clears and refills this list and bumps PreviewVersion, so readers can tell the list
        /// changed.
        /// </summary>
        private static readonly List<Preview> _previews = new List<Preview>();

        /// <summary>
        /// Cell heights and page sizes of the atlas. An animated GIF keeps at most
        /// MaxGifFrames frames, each in its own cell on the one animation page;
        /// static emotes fill as many static pages as they need. Widths follow the
        /// source aspect, up to MaxAspect times the cell height.
        /// </summary>
        private const int AnimCellH = 56;
        private const int StaticCellH = 48;
        private const int MaxAspect = 4;
        private const int AnimPageW = 4096;
        private const int AnimPageMaxH = 2048;
        private const int StaticPageW = 2048;
        private const int StaticPageMaxH = 2048;
        /// <summary>
        /// The animation page holds 36 rows of 56 px (2016 of its 2048 px); a square 56 px GIF
        /// fills 14 cells, and one 4096 px row holds 73 such cells.
        /// </summary>
        private const int MaxGifFrames = 14;
        /// <summary>
        /// Decoding yields to the next frame once more than this many milliseconds have passed
        /// since the last yield.
        /// </summary>
        private const double BuildBudgetMs = 6.0;

        /// <summary>Ready emotes. Mutated only between frames (one swap at the end
        /// of a build), so the chat patches may read it without locking.</summary>
        private static readonly Dictionary<string, Emote> _emotes =
            new Dictionary<string, Emote>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Index 0 is the asset put on chat text; the other assets are reached only as its
        /// fallbacks.
        /// </summary>
        private static readonly List<TMP_SpriteAsset> _assets = new List<TMP_SpriteAsset>();
        /// <summary>
        /// Page textures of the current build, destroyed by the next Swap together with the assets.
        /// </summary>
        private static readonly List<Texture2D> _textures = new List<Texture2D>();
        /// <summary>
        /// Refilled at the start of each build; when two sources share a name in any letter case,
        /// the later one in the gathered list wins.
        /// </summary>
        private static readonly Dictionary<string, EmoteSource> _sourcesByName =
            new Dictionary<string, EmoteSource>(StringComparer.OrdinalIgnoreCase);

        public static IReadOnlyList<Preview> Previews { get { return _previews; } }

        /// <summary>
        /// Goes up on every Swap, including one that publishes an empty atlas.
        /// </summary>
        public static int PreviewVersion { get; private set; }

        /// <summary>The current build's source for a token name, so the picker
        /// follows the renderer's own winner rather than guessing.</summary>
        public static bool TryGetSource(string name, out EmoteSource source)
        { return _sourcesByName.TryGetValue(name, out source); }

        // Resolved by reflection once, the 3-argument overload first (false = keep readable).
        private static readonly MethodInfo LoadImageMethod =
            typeof(ImageConversion).GetMethod("LoadImage",
                new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) })
            ?? typeof(ImageConversion).GetMethod("LoadImage",
                new[] { typeof(Texture2D), typeof(byte[]) });

        // Cell height of each asset, by the asset's index, read back when rescaling.
        private static readonly List<int> _assetCellH = new List<int>();

        /// <summary>
        /// Holds only the markup that Expand puts in place of a token.
        /// </summary>
        private sealed class Emote
        {
            public string Markup; // what gets spliced into chat text
        }

        /// <summary>
        /// A decoded emote, already resized to its final cell: W x cellH pixels per frame, with the
        /// top row first.
        /// </summary>
        private sealed class Prepared
        {
            public string Name;
            public List<Color32[]> Frames; // all the same W x cellH
            public int W;
            /// <summary>
            /// Frames per second for the anim tag; Commit rounds it to a whole number.
            /// </summary>
            public float Fps;
            /// <summary>
            /// Only emotes with more than one frame count as animated, so a single-frame GIF is
            /// packed like a static image.
            /// </summary>
            public bool Animated { get { return Frames.Count > 1; } }
        }

        /// <summary>
        /// A shelf-packed atlas page. Cells run left to right in rows of CellH, and a new row
        /// starts when the current row is full.
        /// </summary>
        private sealed class Page
        {
            public int W, MaxH, CellH;
            public int X, Y;                // next free cell, top-left, LOGICAL rows (row 0 = glyph top)
            public Color32[] Pixels;        // W x MaxH, logical rows - flipped once at upload
            public int UsedH;
            public int TexH;                // upload height, rounded up to a multiple of four
            public TMP_SpriteAsset Asset;

            /// <summary>
            /// For example, with W=2048, X=2000 and a 96 px emote, the cursor wraps to X=0 and
            /// Y+48. Placement fails only when that row would run past MaxH. A failed call can
            /// still have moved the cursor to the next row.
            /// </summary>
            public bool TryPlace(int w, out int x, out int y)
            {
                if (X + w > W) { X = 0; Y += CellH; }
                if (Y + CellH > MaxH) { x = 0; y = 0; return false; }
                x = X; y = Y;
                X += w;
                // UsedH marks the bottom of the lowest row in use; only that many rows are
                // uploaded later.
                UsedH = Y + CellH;
                return true;
            }
        }

        // ---------- build ----------

        public static void OnLibraryChanged()
        { RequestBuild(); }

        /// <summary>
        /// Non-null while a build coroutine is running.
        /// </summary>
        private static Coroutine _build;
        /// <summary>
        /// Any number of requests during a build collapse into one follow-up build.
        /// </summary>
        private static bool _rebuildQueued;

        public static void RequestBuild()
        {
            // Without UI or a plugin instance the request is dropped, not queued.
            if (!RunMode.HasUI
                || Plugin.Instance == null)
                return;
            if (_build != null) { _rebuildQueued = true; return; }
            _build = Plugin.Instance.StartCoroutine(BuildRoutine());
        }

        private static IEnumerator BuildRoutine()
        {
            // Yields before any work, so RequestBuild has stored _build before the end of the
            // routine clears it; a build that never yielded would leave _build set for good.
            yield return null;
            // Decoding is spread over frames, about BuildBudgetMs of work per frame;
            // the atlas is then committed in one go.
            Stopwatch watch = new Stopwatch();
            watch.Start();
            List<EmoteSource> sources = EmoteSources.Gather();
            _sourcesByName.Clear();
            // Indexer assignment, so the last source of a name replaces earlier ones.
            foreach (EmoteSource s in sources) _sourcesByName[s.Name] = s;

            List<Prepared> prepared = new List<Prepared>(sources.Count);
            // Start of the current frame's time slice.
            double slice = watch.Elapsed.TotalMilliseconds;
            foreach (EmoteSource source in sources)
            {
                Prepared p = null;
                try { p = Decode(source); }
                catch (Exception exception)
                {
                    Log.LogWarning("emote '" + source.Name + "' failed to decode - skipped. Reason: " + exception.Message);
                }
                if (p != null) prepared.Add(p);
                // The check runs after each decode, so one slow decode can overrun the 6 ms budget
                // before the routine yields.
                if (watch.Elapsed.TotalMilliseconds - slice > BuildBudgetMs)
                {
                    yield return null;
                    slice = watch.Elapsed.TotalMilliseconds;
                }
            }

            // animated emotes first, then by name
            prepared.Sort((a, b) => a.Animated != b.Animated ? (a.Animated ? -1 : 1)
                : string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            // Commit gets the list with animated emotes first and names in order, so each page
            // fills and numbers its glyphs in name order.
            try { Commit(prepared); }
            catch (Exception exception)
            {
                // An exception thrown before Swap leaves the previous atlas and emote table in
                // place.
                Log.LogError("building the emote atlas failed (non-fatal, emotes show as text). Reason: " + exception);
            }

            Log.LogInfo("emote atlas: " + _emotes.Count + " emote(s) across " + _assets.Count
                + " page(s) in " + watch.Elapsed.TotalSeconds.ToString("0.0") + "s of background work.");
            // Cleared before the queued check, so the RequestBuild call below starts a new
            // coroutine instead of queuing again.
            _build = null;
            if (_rebuildQueued) { _rebuildQueued = false; RequestBuild(); }
        }

        private static Prepared Decode(EmoteSource source)
        {
            // A source without a loader, or whose loader returns null, is skipped without a
            // warning.
            byte[] bytes = source.Load != null ? source.Load() : null;
            if (bytes == null) return null;

            // GIF cells are 56 px high and static cells 48 px, so the maximum widths are 224 and
            // 192 px.
            int cellH = source.Gif ? AnimCellH : StaticCellH;
            int maxW = cellH * MaxAspect;

            if (source.Gif)
            {
                int gifW, gifH;
                List<GifDecoder.Frame> frames;
                // A GIF that TryDecode rejects is skipped quietly; exceptions thrown here become
                // warnings in BuildRoutine.
                if (!GifDecoder.TryDecode(bytes, out gifW, out gifH, out frames))
                    return null;

                int count = Mathf.Min(frames.Count, MaxGifFrames);
                // A single-frame GIF is placed on a static page, so it takes the static cell height.
                if (count <= 1) { cellH = StaticCellH; maxW = cellH * MaxAspect; }
                // The delays of all frames are summed, not only the kept ones, each at least 0.02
                // s. Fps is then kept frames over full length: 30 frames of 0.05 s give 1.5 s, and
                // 14 kept frames give about 9.3 fps, written as 9.
                float total = 0f;
                foreach (GifDecoder.Frame f in frames)
                    total += Mathf.Max(0.02f, f.DelaySeconds);
                int fitW = FitWidth(gifW, gifH, cellH, maxW);

                // each kept frame is resized straight from its decoded source frame
                List<Color32[]> resized = new List<Color32[]>(count);
                for (int i = 0; i < count; i++)
                {
                    // Kept frames are spread evenly over the source; with 30 frames and 14 kept,
                    // i=1 takes frame 2 and i=13 takes frame 27. The long cast keeps i*Count from
                    // overflowing.
                    GifDecoder.Frame f = frames[(int)((long)i * frames.Count / count)];
                    resized.Add(GifEncoder.Resize(f.Pixels, gifW, gifH, fitW, cellH));
                }
                return new Prepared
                {
                    Name = source.Name, Frames = resized, W = fitW,
                    Fps = count > 1 ? Mathf.Clamp(count / total, 1f, 30f) : 1f,
                };
            }

            Texture2D tex = null;
            try
            {
                // A 2x2 placeholder; LoadImage replaces its size and contents with the decoded
                // image.
                tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!LoadImage(tex, bytes)) return null;
                int fitW = FitWidth(tex.width, tex.height, cellH, maxW);
                Color32[] pixels = tex.GetPixels32();
                FlipRows(pixels, tex.width, tex.height); // GetPixels32 is row 0 = bottom
                return new Prepared
                {
                    Name = source.Name, Frames = new List<Color32[]>
                    {
                        // resized straight from the PNG decode
                        GifEncoder.Resize(pixels, tex.width, tex.height, fitW, cellH),
                    },
                    W = fitW, Fps = 1f,
                };
            }
            finally
            {
                // The temporary texture is destroyed on every path once its pixels are copied,
                // early returns included.
                if (tex != null) UnityEngine.Object.Destroy(tex);
            }
        }

        /// <summary>
        /// Keeps the aspect at the cell height, clamped to 8..maxW. For example, 100x50 in a 48 px
        /// cell gives 96, and 1000x50 gives 960, clamped to 192. Non-positive sizes give a square
        /// cell.
        /// </summary>
        private static int FitWidth(int srcW, int srcH, int cellH, int maxW)
        {
            if (srcW <= 0 || srcH <= 0) return cellH;
            return Mathf.Clamp(Mathf.RoundToInt(cellH * ((float)srcW / srcH)), 8, maxW);
        }

        /// <summary>GetPixels32's row 0 is the BOTTOM of the image; the glyph boxes
        /// are logical (row 0 = glyph top), so decoded PNGs are flipped once.</summary>
        internal static void FlipRows(Color32[] pixels, int w, int h)
        {
            // Swaps row y with row h-1-y through one temporary row; the middle row of an odd
            // height stays put.
            Color32[] row = new Color32[w];
            for (int y = 0; y < h / 2; y++)
            {
                int a = y * w, b = (h - 1 - y) * w;
                Array.Copy(pixels, a, row, 0, w);
                Array.Copy(pixels, b, pixels, a, w);
                Array.Copy(row, 0, pixels, b, w);
            }
        }

        /// <summary>
        /// Runs in four steps: pack, blit, upload pages and build glyphs, then Swap. Nothing
        /// reaches the published state until the final Swap.
        /// </summary>
        private static void Commit(List<Prepared> prepared)
        {
            List<Page> pages = new List<Page>();
            // The single animation page is always allocated (4096x2048 Color32, 32 MiB), but it is
            // uploaded only if some animated emote fits.
            Page animPage = new Page { W = AnimPageW, MaxH = AnimPageMaxH, CellH = AnimCellH,
                                       Pixels = new Color32[AnimPageW * AnimPageMaxH] };
            // The current static page; once it fills, a new one is started and earlier pages are
            // not revisited.
            Page shelf = null;
            // Each entry holds the emote, its page and the top-left corner of the cell for each of
            // its frames.
            List<Tuple<Prepared, Page, int, List<Tuple<int, int>>>> placed =
                new List<Tuple<Prepared, Page, int, List<Tuple<int, int>>>>();
            bool hasAnimPage = false;
            int animOverflow = 0;

            foreach (Prepared p in prepared)
            {
                if (p.Animated)
                {
                    List<Tuple<int, int>> coords = new List<Tuple<int, int>>(p.Frames.Count);
                    bool fit = true;
                    foreach (Color32[] frame in p.Frames)
                    {
                        int x, y;
                        // Frames are placed one at a time. If one fails, the emote is dropped, but
                        // the cursor keeps the cells its earlier frames took.
                        if (!animPage.TryPlace(p.W, out x, out y)) { fit = false; break; }
                        coords.Add(new Tuple<int, int>(x, y));
                    }
                    if (!fit) { animOverflow++; continue; }
                    // Set only when at least one animated emote fits completely.
                    hasAnimPage = true;
                    placed.Add(new Tuple<Prepared, Page, int, List<Tuple<int, int>>>(p, animPage, 0, coords));
                    continue;
                }
                int sx, sy;
                if (shelf == null || !shelf.TryPlace(p.W, out sx, out sy))
                {
                    shelf = new Page { W = StaticPageW, MaxH = StaticPageMaxH, CellH = StaticCellH,
                                       Pixels = new Color32[StaticPageW * StaticPageMaxH] };
                    pages.Add(shelf);
                    if (!shelf.TryPlace(p.W, out sx, out sy)) continue; // wider than a whole page - skipped
                }
                placed.Add(new Tuple<Prepared, Page, int, List<Tuple<int, int>>>(
                    p, shelf, 0, new List<Tuple<int, int>> { new Tuple<int, int>(sx, sy) }));
            }
            if (animOverflow > 0)
                Log.LogWarning("the animation page is full - " + animOverflow + " animated emote(s) were not rendered. "
                    + "Fewer or shorter animated GIFs will bring them back.");

            // The animation page comes first, so it becomes asset 0. The anim tag's glyph indices
            // depend on this order.
            List<Page> ordered = new List<Page>();
            if (hasAnimPage) ordered.Add(animPage);
            ordered.AddRange(pages);
            // With no pages, empty collections are swapped in, which destroys and clears the
            // previous atlas.
            if (ordered.Count == 0) { Swap(new Dictionary<string, Emote>(StringComparer.OrdinalIgnoreCase),
                new List<TMP_SpriteAsset>(), new List<int>(), new List<Texture2D>(), new List<Preview>()); return; }

            // blit: every frame is already its final cellH rows
            foreach (Tuple<Prepared, Page, int, List<Tuple<int, int>>> hit in placed)
            {
                Prepared p = hit.Item1;
                Page page = hit.Item2;
                List<Tuple<int, int>> coords = hit.Item4;
                for (int i = 0; i < p.Frames.Count; i++)
                {
                    Tuple<int, int> at = coords[i];
                    int sx = at.Item1, sy = at.Item2;
                    Color32[] frame = p.Frames[i];
                    for (int r = 0; r < page.CellH; r++)
                        Array.Copy(frame, r * p.W, page.Pixels, (sy + r) * page.W + sx, p.W);
                }
            }

            List<TMP_SpriteAsset> assets = new List<TMP_SpriteAsset>();
            List<int> assetCellH = new List<int>();
            List<Texture2D> textures = new List<Texture2D>();
            Dictionary<string, Emote> emotes = new Dictionary<string, Emote>(StringComparer.OrdinalIgnoreCase);
            List<Preview> previews = new List<Preview>();

            // one bilinear-filtered texture and one sprite asset per page
            Dictionary<Page, int> index = new Dictionary<Page, int>();
            foreach (Page page in ordered)
            {
                // Rounded up to a multiple of four, with 4 as the least. Both cell heights are
                // multiples of four, so this equals UsedH whenever a row is in use. A page whose
                // first placement failed has UsedH 0 and gets 4.
                int texH = Mathf.Max(4, ((page.UsedH + 3) / 4) * 4);
                Texture2D tex = new Texture2D(page.W, texH, TextureFormat.RGBA32, false)
                {
                    name = "VikingOS_Emotes",
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp,
                    hideFlags = HideFlags.HideAndDontSave,
                };
                Color32[] up = new Color32[page.W * texH];
                for (int r = 0; r < page.UsedH; r++)
                    Array.Copy(page.Pixels, r * page.W, up, (texH - 1 - r) * page.W, page.W);
                tex.SetPixels32(up);
                // No mipmaps, and the texture stays readable.
                tex.Apply(false, false);

                TMP_SpriteAsset asset = ScriptableObject.CreateInstance<TMP_SpriteAsset>();
                asset.name = "VikingOS_Emotes_" + assets.Count;
                asset.hideFlags = HideFlags.HideAndDontSave;
                asset.spriteSheet = tex;
                // Falls back to the built-in sprite shader when the TextMeshPro one is not found.
                Shader sh = Shader.Find("TextMeshPro/Sprite");
                asset.material = new Material(sh != null ? sh : Shader.Find("Sprites/Default"))
                {
                    mainTexture = tex, hideFlags = HideFlags.HideAndDontSave,
                };
                // Point size comes from the current Scale; ApplyScale rewrites it later using
                // _assetCellH.
                TrySetFaceInfo(asset, page.CellH);
                TrySetVersion(asset);
                assets.Add(asset);
                assetCellH.Add(page.CellH);
                textures.Add(tex);
                // Counts the glyphs added to each page, starting from 0.
                index[page] = 0;
                page.TexH = texH;
                page.Asset = asset;
            }

            foreach (Tuple<Prepared, Page, int, List<Tuple<int, int>>> hit in placed)
            {
                Prepared p = hit.Item1;
                Page page = hit.Item2;
                List<Tuple<int, int>> coords = hit.Item4;
                TMP_SpriteAsset asset = page.Asset;
                // An animated emote's frames take consecutive glyph indices on asset 0. For
                // example, the first one on the page with 14 frames at 9 fps gets anim="0,13,9".
                int firstGlyphIndex = index[page];
                for (int i = 0; i < coords.Count; i++)
                {
                    Tuple<int, int> at = coords[i];
                    int sx = at.Item1, sy = at.Item2;
                    int glyphIndex = index[page]++;
                    TMP_SpriteGlyph glyph = new TMP_SpriteGlyph();
                    glyph.index = (uint)glyphIndex;
                    // Turns the logical top row into a bottom-up rect y. With TexH 112, sy 56 and
                    // cell 56, this gives 0: the second row sits at the texture bottom.
                    glyph.glyphRect = new GlyphRect(sx, page.TexH - sy - page.CellH, p.W, page.CellH);
                    // The bearing of 0.82 cell heights matches the face ascent line, and the
                    // advance adds 2 px of space after each emote.
                    glyph.metrics = new GlyphMetrics(p.W, page.CellH, 0f, page.CellH * 0.82f, p.W + 2f);
                    glyph.scale = 1f;
                    asset.spriteGlyphTable.Add(glyph);

                    // The code point 0xFFFE is not used for lookup. The first frame is found by
                    // the lowercased name, and later frames get the suffix "~i".
                    TMP_SpriteCharacter ch = new TMP_SpriteCharacter(0xFFFE, glyph)
                    {
                        name = i == 0 ? p.Name.ToLowerInvariant() : p.Name.ToLowerInvariant() + "~" + i,
                        scale = 1f,
                    };
                    asset.spriteCharacterTable.Add(ch);
                }
                // animated emotes use TMP's sprite anim tag over their frame range
                emotes[p.Name] = new Emote
                {
                    Markup = p.Animated
                        ? "<sprite anim=\"" + firstGlyphIndex + "," + (index[page] - 1)
                          + "," + Mathf.RoundToInt(p.Fps) + "\">"
                        : "<sprite name=\"" + p.Name.ToLowerInvariant() + "\">",
                };
                // Previews show the emote's first frame only.
                Tuple<int, int> first = coords[0];
                int fsx = first.Item1, fsy = first.Item2;
                previews.Add(new Preview
                {
                    Name = p.Name.ToLowerInvariant(),
                    Tex = (Texture2D)page.Asset.spriteSheet,
                    // UV in texture space, where rows run bottom-up
                    Uv = new Rect((float)fsx / page.W, (float)(page.TexH - fsy - page.CellH) / page.TexH,
                                  (float)p.W / page.W, (float)page.CellH / page.TexH),
                    WidthOverHeight = (float)p.W / page.CellH,
                    Animated = p.Animated,
                });
            }

            // later pages are fallbacks of the first
            foreach (TMP_SpriteAsset a in assets) a.UpdateLookupTables();
            // Every later page becomes a fallback of asset 0, so name lookups for static emotes on
            // other pages go through the asset on the chat text.
            for (int i = 1; i < assets.Count; i++)
            {
                if (assets[0].fallbackSpriteAssets == null)
                    assets[0].fallbackSpriteAssets = new List<TMP_SpriteAsset>();
                assets[0].fallbackSpriteAssets.Add(assets[i]);
            }
            // Previews are listed by name, whatever page the emote sits on.
            previews.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            Swap(emotes, assets, assetCellH, textures, previews);
        }

        // ---------- swap ----------

        private static void Swap(Dictionary<string, Emote> emotes, List<TMP_SpriteAsset> assets,
            List<int> assetCellH, List<Texture2D> textures, List<Preview> previews)
        {
            // The previous build's assets and textures are destroyed before the new ones are
            // published.
            foreach (TMP_SpriteAsset old in _assets)
                if (old != null) UnityEngine.Object.Destroy(old);
            foreach (Texture2D tex in _textures)
                if (tex != null) UnityEngine.Object.Destroy(tex);
            _assets.Clear();
            _assetCellH.Clear();
            _textures.Clear();
            _emotes.Clear();
            _previews.Clear();
            _assets.AddRange(assets);
            _assetCellH.AddRange(assetCellH);
            _textures.AddRange(textures);
            _previews.AddRange(previews);
            // Entries are copied into the same dictionary instance, so code holding _emotes keeps
            // seeing current data.
            foreach (KeyValuePair<string, Emote> hit in emotes) _emotes[hit.Key] = hit.Value;
            PreviewVersion++;

            AssignToChat();
        }

        /// <summary>Puts the first atlas page on the given text unless it already
        /// carries it.</summary>
        public static void AssignTo(TMP_Text text)
        {
            // Only the first asset is assigned; the other pages are reached through its fallbacks.
            if (text == null || _assets.Count == 0) return;
            if (!ReferenceEquals(text.spriteAsset, _assets[0]))
                text.spriteAsset = _assets[0];
        }

        public static void AssignToChat()
        {
            // When there is no atlas, the chat output is left as it is.
            if (_assets.Count == 0) return;
            try
            {
                Chat chat = Chat.instance;
                if (chat == null || chat.m_output == null) return;
                // assign only when the asset actually changed
                if (!ReferenceEquals(chat.m_output.spriteAsset, _assets[0]))
                {
                    chat.m_output.spriteAsset = _assets[0];
                    // Marks the output dirty so text already shown is rebuilt with the new
                    // sprites.
                    chat.m_output.SetAllDirty();
                }
                ItemIconSprites.EnsureAttached();
            }
            catch (Exception exception)
            {
                Log.LogError("assigning the emote atlas to chat failed (non-fatal). Reason: " + exception);
            }
        }

        internal static bool LoadImage(Texture2D tex, byte[] bytes)
        {
            if (LoadImageMethod == null) return false;
            // Builds arguments for whichever overload was found; the third argument false keeps
            // the texture readable, so GetPixels32 works afterwards.
            object[] args = LoadImageMethod.GetParameters().Length == 3
                ? new object[] { tex, bytes, false }
                : new object[] { tex, bytes };
            return (bool)LoadImageMethod.Invoke(null, args);
        }

        // ---------- size slider ----------

        /// <summary>0.5..4.0, 1.0 = native. Re-stamps each asset's face info from
        /// the current Scale and marks the chat output dirty.</summary>
        public static void ApplyScale()
        {
            try
            {
                // Each asset is rescaled with its own cell height, read from the parallel
                // _assetCellH list.
                for (int i = 0; i < _assets.Count; i++)
                    if (_assets[i] != null && i < _assetCellH.Count)
                        TrySetFaceInfo(_assets[i], _assetCellH[i]);
                Chat chat = Chat.instance;
                if (chat != null && chat.m_output != null) chat.m_output.SetAllDirty();
            }
            catch (Exception exception)
            {
                Log.LogWarning("could not re-scale the emote atlas (non-fatal, emotes keep their current size). Reason: " + exception.Message);
            }
        }

        /// <summary>Each glyph's metrics W already carries the aspect ratio, so one
        /// stamped width covers wide and tall emotes alike.</summary>
        private static void TrySetFaceInfo(TMP_SpriteAsset asset, int cellH)
        {
            try
            {
                FieldInfo fi = FindField(asset.GetType(), "m_FaceInfo");
                if (fi == null) return;
                // A smaller point size makes the fixed-size glyphs larger. For example, at Scale 2
                // a 48 px cell gets point size 24, and the range is 96 down to 12 for Scale 0.5 to
                // 4.
                float ps = cellH / Mathf.Max(0.05f, Scale);
                FaceInfo face = new FaceInfo
                {
                    pointSize = ps, scale = 1f, lineHeight = ps * 1.1f,
                    ascentLine = ps * 0.82f, descentLine = -ps * 0.18f,
                };
                fi.SetValue(asset, face);
            }
            catch (Exception exception)
            {
                Log.LogWarning("could not set the emote atlas face info - emotes may render oversized. Reason: " + exception.Message);
            }
        }

        private static void TrySetVersion(TMP_SpriteAsset asset)
        {
            try
            { FindField(asset.GetType(), "m_Version")?.SetValue(asset, "1.1.0"); }
            catch { }
        }

        private static FieldInfo FindField(Type type, string name)
        {
            // Walks base types, because GetField on a derived type does not return private fields
            // declared in a base class.
            while (type != null)
            {
                FieldInfo fi = type.GetField(name, BindingFlags.Instance | BindingFlags.Public
                    | BindingFlags.NonPublic);
                if (fi != null) return fi;
                type = type.BaseType;
            }
            return null;
        }

        // ---------- expander ----------

        public static float Scale
        {
            get
            {
                ConfigEntry<float> c = ConfigManager.chatEmoteSize;
                // With no config entry the scale is 1; otherwise the value is clamped to 0.5..4.
                return c == null ? 1f : Mathf.Clamp(c.Value, 0.5f, 4f);
            }
        }

        public static bool IsReady(string name)
        {
            // Case-insensitive, like every lookup in _emotes.
            return _emotes.ContainsKey(name);
        }

        public static int Count { get { return _emotes.Count; } }

        /// <summary>Replaces each known emote token with its sprite tag. Text with
        /// no known token is returned unchanged.</summary>
        public static string Expand(string text)
        {
            if (!RunMode.HasUI) return text;
            if (string.IsNullOrEmpty(text)) return text;
            // Text without a colon is returned as it is, without running the regex.
            if (text.IndexOf(':') < 0) return text;
            if (_emotes.Count == 0) return text;
            return TokenRegex.Replace(text, delegate (Match match)
            {
                Emote emote;
                // Unknown names keep their original text; known ones match in any letter case.
                return _emotes.TryGetValue(match.Groups[1].Value, out emote) ? emote.Markup : match.Value;
            });
        }

        // ---------- hooks ----------
        /// <summary>Starts a build and attaches the atlas whenever the chat wakes.</summary>
        [HarmonyPatch]
        internal static class ChatHookPatch
        {
            [HarmonyPatch(typeof(Chat), "Awake")]
            [HarmonyPostfix]
            private static void Chat_Awake_Postfix()
            {
                // A build already running only queues one more build; the current atlas, if any,
                // is attached right away.
                RequestBuild();
                AssignToChat();
            }
        }
    }
}
