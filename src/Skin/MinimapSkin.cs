using System;
using System.Collections.Generic;
using VelriRen.Layout;
using HarmonyLib;
using SharedUI;
using UnityEngine;
using UnityEngine.UI;

namespace VelriRen.Skin
{
    /// <summary>
    /// UO's radar drawn into Valheim's own minimap: one picture of the whole world, sized to Valheim and
    /// drawn where Valheim draws its map. A picture made for one world is never drawn on another.
    /// </summary>
    internal static class MinimapSkin
    {
        // A map picture, found only under the world seed it was made for; anywhere else it is nothing.
        private const string RadarId = "radar-facet1";
        private const string RadarWorld2Id = "radar-world2";

        // Either shape: a map picture declares one of two ways to place itself in the world.
        // A facet map declares its own footprint and resolution.
        // A world map declares where its edges are in world metres.
        private const int PictureSize = 2048;
        private static readonly string[] RadarIds = { RadarId, RadarWorld2Id };
        private static readonly double[] DefaultWorldOrigin = { 5250, 5250 }; // where the world's origin falls on the canvas by default

        // The colour drawn wherever the picture has no land.
        private static readonly Color32 Ocean = new Color32(36, 58, 92, 255);
        private const double DefaultMetresPerTile = 2d; // two metres to the tile unless the manifest says otherwise

        private const float MapDiscRadius = 0.76f;

        private static readonly int MainTex = Shader.PropertyToID("_MainTex");

        private static readonly Dictionary<Material, Texture> _vanilla = new Dictionary<Material, Texture>();

        private static Minimap _minimap;
        private static RawImage _small;
        private static RawImage _large;

        private static Texture2D _picture;
        private static int _pictureFor = -1;
        private static float _pictureSide = -1f;
        private static UoArtSkin.ManifestItem _pictureRadar;
        private static bool _shapeLogged;

        // The finished frame, drawn where the small map sits, makes it read as a pocket compass.
        // Only ever on the small map.
        private static Image _rootImage;
        private static RectTransform _rootRect;
        private static RectTransform _mapRect;
        private static bool _frameOn;
        private static Sprite _rootSprite;
        private static Image.Type _rootType;
        private static Color _rootColor;
        private static Vector2 _mapMin;
        private static Vector2 _mapMax;

        // The opening fraction of the frame image last measured, and the disc that cuts the map to it.
        // Only while the frame is drawn.
        private static Texture2D _measured;
        private static float _measuredFraction;
        private static MinimapDisc _disc;

        // The metal behind the map. Its sprite is the frame's own image with the black opening punched
        // out, so the ring and the metal can't disagree about where the opening is.
        private static RectTransform _bezelRect;
        private static Image _bezel;
        private static Sprite _bezelSprite;
        private static Texture2D _bezelFrom;

        private static bool _faultLogged;

        // ----- drag the small map -----
        private static bool _dragging;
        private static Vector2 _dragStartMouse;
        private static LayoutTarget _smallTarget;

        [HarmonyPatch(typeof(Minimap), "UpdateMap")]
        [HarmonyPostfix]
        private static void UpdateMapPostfix(Minimap __instance)
        {
            // Any fault here is logged once and swallowed, so a bad manifest or texture leaves
            // Valheim's minimap in place instead of breaking every map update.
            try { Apply(__instance); }
            catch (Exception e)
            {
                // Only the first fault is reported; later ones, whatever their cause, stay silent
                // for the rest of the session.
                if (_faultLogged) return;
                _faultLogged = true;
                Plugin.Log.LogWarning("minimap skin: could not apply it (non-fatal, Valheim's own minimap stays). Reason: " + e.Message);
            }
        }

        private static void Apply(Minimap minimap)
        {
            if (minimap == null) return;
            // A new Minimap instance invalidates every cached image, rect and remembered vanilla
            // texture, so they are rebuilt before anything is drawn.
            if (minimap != _minimap) SwitchTo(minimap);

            // Setting the texture back again is a comparison, and a write only where there is something to write.
            Texture2D picture = PictureHere(minimap);
            Drawn(_small, picture, minimap);
            Drawn(_large, picture, minimap);
            FrameHere();
        }

        private static void SwitchTo(Minimap minimap)
        {
            // The frame is taken down while the old references still point at the old map, so its
            // sprite, offsets, disc and bezel go back where they came from.
            if (_frameOn) HideFrame(); // on the map that is being let go, where its metal belongs
            // The remembered textures belong to the old map's materials; keeping them could put a
            // stale texture on the new map.
            _vanilla.Clear();
            _minimap = minimap;
            _small = minimap.m_mapImageSmall;
            _large = minimap.m_mapImageLarge;
            _rootImage = minimap.m_smallRoot != null ? minimap.m_smallRoot.GetComponent<Image>() : null;
            _rootRect = minimap.m_smallRoot != null ? minimap.m_smallRoot.GetComponent<RectTransform>() : null;
            _mapRect = _small != null ? _small.rectTransform : null;
        }

        // Valheim keeps one texture, `textureSize` pixels across, for a square described by pixelSize.
        // The world's picture is cut for that square.
        private static Texture2D PictureHere(Minimap minimap)
        {
            if (!UoArtSkin.Enabled) return null;
            UoArtSkin.ManifestItem radar = ActiveRadar();
            if (radar == null) return null;

            // The side in metres is texture pixels times metres per pixel, for example 2048 px at
            // 12 m gives 24576 m.
            float side = minimap.m_textureSize * minimap.m_pixelSize;
            // Sizes outside 1000..200000 m are treated as no map at all, so the vanilla texture is
            // kept rather than stretching the picture over a nonsense square.
            if (side <= 1000f || side >= 200000f) return null; // nothing sensible to draw it across
            return Picture(radar, side);
        }

        /// <summary>Every time. Nothing turns a map on for a later world.</summary>
        private static UoArtSkin.ManifestItem ActiveRadar()
        {
            string seed = ZNet.World != null ? ZNet.World.m_seedName : null;
            // Without a loaded world seed no radar can match, so none is drawn.
            if (string.IsNullOrEmpty(seed)) return null;
            foreach (string id in RadarIds)
            {
                UoArtSkin.ManifestItem item = UoArtSkin.Item(id);
                // The first id whose declared seed equals the current seed wins; RadarIds order
                // decides ties.
                if (item != null && item.world_seed == seed) return item;
            }
            return null;
        }

        // Composed from the radar's texture.
        private static Texture2D Picture(UoArtSkin.ManifestItem radar, float side)
        {
            // Made again only when the art, the radar or the map's size changes, not each frame.
            if (_pictureFor == UoArtSkin.Generation && _pictureRadar == radar
                && Mathf.Abs(_pictureSide - side) < 0.5f) return _picture;
            // The previous picture is kept until the new one is built and destroyed only
            // afterwards, so a failed rebuild still frees it.
            Texture2D wasDrawn = _picture;
            _picture = null;
            // The cache key is stamped before composing, so a radar with a bad shape is not
            // retried or re-logged every frame.
            _pictureFor = UoArtSkin.Generation;
            _pictureRadar = radar;
            _pictureSide = side;

            // Two ways into the same atlas. A facet map says which tile the corner of
            // canvas is; a world map says which metres the edges are. Either way the
            // picture is lined up against Valheim's own maps.
            bool facet = radar.facet == 1 && radar.tiles_per_px >= 1
                && radar.canvas_origin != null && radar.canvas_origin.Length == 2;
            bool world = radar.world_min_m != null && radar.world_min_m.Length == 2
                && radar.world_max_m != null && radar.world_max_m.Length == 2;
            // The facet shape is checked first; a manifest that declares both shapes is composed
            // as a facet map.
            if (!facet && !world)
            {
                if (!_shapeLogged)
                {
                    _shapeLogged = true;
                    Plugin.Log.LogWarning("minimap skin: \"" + radar.id + "\" must give either a facet shape "
                        + "(facet 1, tiles_per_px, canvas_origin) or a world shape (world_min_m, world_max_m) "
                        + "(non-fatal, Valheim's own minimap stays).");
                }
            }
            else
            {
                Texture2D source = UoArtSkin.TextureFor(radar);
                // A missing texture leaves _picture null, which makes Drawn restore Valheim's own
                // texture.
                if (source != null) _picture = facet
                    ? ComposeFacet(source, radar, side) : ComposeWorld(source, radar, side);
            }

            if (wasDrawn != null) UnityEngine.Object.Destroy(wasDrawn);
            if (_picture != null)
                Plugin.Log.LogInfo($"minimap skin: picture composed for a {side:0} m minimap, drawn on world \"{radar.world_seed}\" only.");
            return _picture;
        }

        /// <summary>Two metres to the tile unless the manifest says otherwise.</summary>
        private static float MetresPerTile(UoArtSkin.ManifestItem radar)
        {
            // Zero or negative values fall back to the default of two metres to the tile.
            return radar.metres_per_tile > 0 ? (float)radar.metres_per_tile : (float)DefaultMetresPerTile;
        }

        /// <summary>
        /// Where the world's own origin falls on the canvas — the manifest's value, or the default.
        /// </summary>
        private static double[] WorldOrigin(UoArtSkin.ManifestItem radar)
        {
            // Only a two-element array is used; any other length falls back to the default origin.
            return radar.world_origin_canvas != null && radar.world_origin_canvas.Length == 2
                ? radar.world_origin_canvas
                : DefaultWorldOrigin;
        }

        /// <summary>
        /// Where the world's map sits on the canvas, in tiles, then in world metres from the world origin:
        /// the picture is stamped in the place Valheim will draw it, North up.
        /// </summary>
        private static Texture2D ComposeFacet(Texture2D source, UoArtSkin.ManifestItem radar, float side)
        {
            float mpt = MetresPerTile(radar);
            double[] originCanvas = WorldOrigin(radar);
            // One source pixel covers tiles_per_px tiles; at 4 tiles per px and 2 m per tile that
            // is 8 m per pixel on both axes.
            float pixel = radar.tiles_per_px * mpt;
            // The offsets are in canvas tiles from the world origin; a canvas_origin of 5000
            // against an origin of 5250 at 2 m per tile puts the west edge at -500 m.
            float west = mpt * ((float)radar.canvas_origin[0] - (float)originCanvas[0]);
            // Canvas y grows southward, so the sign is flipped: a canvas_origin y of 5000 against
            // 5250 gives a north edge at +500 m.
            float north = mpt * ((float)originCanvas[1] - (float)radar.canvas_origin[1]);
            return Sample(source, west, north, pixel, pixel, side);
        }

        /// <summary>
        /// The same, straight from where the world's edges lie in metres.
        /// </summary>
        private static Texture2D ComposeWorld(Texture2D source, UoArtSkin.ManifestItem radar, float side)
        {
            float west = (float)radar.world_min_m[0];
            float north = (float)radar.world_max_m[1];
            // Metres per source pixel come from the edges over the texture size, so a 4096 px
            // image across -10000..10000 m gives about 4.88 m per pixel.
            float pixelX = ((float)radar.world_max_m[0] - west) / source.width;
            float pixelZ = (north - (float)radar.world_min_m[1]) / source.height;
            return Sample(source, west, north, pixelX, pixelZ, side);
        }

        /// <summary>
        /// Stamps the source into a square of the map's side: each pixel is where it falls on the
        /// map. Anything outside the canvas keeps the ocean colour; inside it, a canvas pixel is ocean
        /// if its alpha is below half.
        /// </summary>
        private static Texture2D Sample(Texture2D source, float west, float north,
            float pixelX, float pixelZ, float side)
        {
            Color32[] src = source.GetPixels32();
            int cw = source.width;
            int ch = source.height;

            // With a side of 20480 m each of the 2048 output pixels covers 10 m.
            float metresPerPx = side / PictureSize;
            float half = side * 0.5f;
            var dest = new Color32[PictureSize * PictureSize];
            // Everything starts as ocean, so rows and columns that fall outside the source need no
            // write.
            for (int i = 0; i < dest.Length; i++) dest[i] = Ocean;

            for (int y = 0; y < PictureSize; y++)
            {
                // Picture rows run from the top, which is north.
                float fromNorth = north - (y + 0.5f) * metresPerPx + half;
                int row = Mathf.FloorToInt(fromNorth / pixelZ);
                if (row < 0 || row >= ch) continue;   // off the map, not drawn there: ocean colour
                // Source rows count from the bottom, so row 0, the northernmost, reads the last
                // row of the source array.
                int srcRow = (ch - 1 - row) * cw; // canvas images count from the bottom
                int destRow = y * PictureSize;

                for (int x = 0; x < PictureSize; x++)
                {
                    // The pixel's world x is measured from the west edge to give a column from the
                    // left.
                    float fromWest = (x + 0.5f) * metresPerPx - half - west;
                    int column = Mathf.FloorToInt(fromWest / pixelX);
                    if (column < 0 || column >= cw) continue;
                    Color32 land = src[srcRow + column];
                    // Transparent and half-transparent source pixels become ocean, so the RGB24
                    // output never carries alpha.
                    dest[destRow + x] = land.a >= 128 ? new Color32(land.r, land.g, land.b, 255) : Ocean;
                }
            }

            var picture = new Texture2D(PictureSize, PictureSize, TextureFormat.RGB24, false)
            {
                name = "VikingOS minimap picture",
                hideFlags = HideFlags.HideAndDontSave,
            };
            picture.wrapMode = TextureWrapMode.Clamp;
            picture.filterMode = FilterMode.Bilinear;
            picture.SetPixels32(dest);
            // The second argument makes the texture non-readable and frees its CPU copy;
            // GetPixels32 no longer works on it after this.
            picture.Apply(false, true);
            return picture;
        }

        /// <summary>
        /// Changes the picture only for the radar's own world, keeps it where the picture is already
        /// the right one, and puts Valheim's own texture back wherever there is none.
        /// </summary>
        private static void Drawn(RawImage image, Texture2D picture, Minimap minimap)
        {
            Material material = image != null ? image.material : null;
            // Materials that are the UI default are skipped, so the swap never touches the
            // material shared by other UI images.
            if (material == null || material == image.defaultMaterial || !material.HasProperty(MainTex)) return;

            if (picture != null)
            {
                // Valheim's texture is remembered only the first time, before anything overwrites
                // it, so restoring never brings back our own picture.
                if (!_vanilla.ContainsKey(material)) _vanilla[material] = material.GetTexture(MainTex);
                if (material.GetTexture(MainTex) != picture) material.SetTexture(MainTex, picture);
            }
            else if (_vanilla.ContainsKey(material))
            {
                // Valheim's current map texture is preferred to the remembered one, in case
                // Valheim has replaced its texture since.
                Texture original = minimap.m_mapTexture != null ? minimap.m_mapTexture : _vanilla[material];
                if (material.GetTexture(MainTex) != original) material.SetTexture(MainTex, original);
                // After restoring, the material is forgotten, so a later picture records its
                // texture afresh.
                _vanilla.Remove(material);
            }
        }

        // ----- the frame -----

        /// <summary>
        /// The finished frame drawn over the small map's opening, from the art manifest. Only on the
        /// small map, and only when both pieces exist to be drawn.
        /// </summary>
        private static void FrameHere()
        {
            Sprite frame = UoArtSkin.SpriteFor("minimap.frame.small");
            // All four parts are needed; losing any of them takes an existing frame down instead
            // of leaving it half drawn.
            if (frame != null && _rootImage != null && _rootRect != null && _mapRect != null)
                ShowFrame(frame);
            else if (_frameOn) HideFrame();
        }

        private static void ShowFrame(Sprite frame)
        {
            // Valheim's own sprite and scaling are remembered here and only ever put back
            // when the frame goes.
            if (!_frameOn)
            {
                _rootSprite = _rootImage.sprite;
                _rootType = _rootImage.type;
                _rootColor = _rootImage.color;
                _mapMin = _mapRect.offsetMin;
                _mapMax = _mapRect.offsetMax;
                _frameOn = true;
                Plugin.Log.LogInfo("minimap skin: small frame drawn; the map is cut to a disc under the ring.");
            }

            if (_rootImage.sprite != frame) _rootImage.sprite = frame;
            if (_rootImage.type != Image.Type.Simple) _rootImage.type = Image.Type.Simple;
            if (_rootImage.color != Color.white) _rootImage.color = Color.white;

            // The opening fraction is measured from the frame's own pixels.
            float fraction = InscribedFraction(frame.texture);
            // The map is inset so it fills only the opening; a 200 px root with a fraction of 0.8
            // gives an inset of 20 px on each side.
            float inset = _rootRect.rect.width * (1f - fraction) * 0.5f;
            var lift = new Vector2(inset, inset);
            var dip = new Vector2(-inset, -inset);
            if (_mapRect.offsetMin != lift) _mapRect.offsetMin = lift;
            if (_mapRect.offsetMax != dip) _mapRect.offsetMax = dip;

            ShowDisc(fraction);
            ShowBezel(frame);
        }

        private static void HideFrame()
        {
            if (_rootImage != null)
            {
                _rootImage.sprite = _rootSprite;
                _rootImage.type = _rootType;
                _rootImage.color = _rootColor;
            }
            if (_mapRect != null)
            {
                _mapRect.offsetMin = _mapMin;
                _mapRect.offsetMax = _mapMax;
            }
            if (_disc != null) UnityEngine.Object.Destroy(_disc);
            _disc = null;
            if (_bezelRect != null) UnityEngine.Object.Destroy(_bezelRect.gameObject);
            _bezelRect = null;
            _bezel = null;
            _frameOn = false;
        }

        private static void ShowDisc(float fraction)
        {
            if (_disc == null)
            {
                _disc = _small.GetComponent<MinimapDisc>();
                // An existing disc component is reused, so a second disc is never added to the
                // same image.
                if (_disc == null) _disc = _small.gameObject.AddComponent<MinimapDisc>();
            }
            // The disc's reach is scaled against the opening, so a fraction of 0.95 gives 0.76 /
            // 0.95 = 0.8.
            _disc.Reach = MapDiscRadius / fraction;
        }

        // ----- the metal behind the window -----
        // A rect stretched over the small map's parent, drawn as its last child.

        private const int DarkLimit = 24;

        private static void ShowBezel(Sprite frame)
        {
            Transform parent = _mapRect.parent;
            if (_bezelRect == null)
            {
                var plate = new GameObject("VikingOS minimap bezel", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
                _bezelRect = plate.GetComponent<RectTransform>();
                _bezel = plate.GetComponent<Image>();
                _bezel.raycastTarget = false;
            }
            // Parenting and stretching happen again only when the parent changes, for example
            // after a map switch.
            if (_bezelRect.parent != parent)
            {
                _bezelRect.SetParent(parent, false);
                _bezelRect.anchorMin = Vector2.zero;
                _bezelRect.anchorMax = Vector2.one;
                _bezelRect.offsetMin = Vector2.zero;
                _bezelRect.offsetMax = Vector2.zero;
                _bezelRect.localScale = Vector3.one;
            }
            Sprite wanted = BezelFor(frame);
            if (_bezel.sprite != wanted) _bezel.sprite = wanted;
            // The bezel must be drawn last, after the map, so it covers everything outside the
            // opening.
            if (_bezelRect.GetSiblingIndex() != parent.childCount - 1) _bezelRect.SetAsLastSibling();
        }

        private static Sprite BezelFor(Sprite frame)
        {
            // The cached sprite is reused while the frame's texture stays the same; a new frame
            // texture destroys the old texture and sprite first.
            if (_bezelSprite != null && frame.texture == _bezelFrom) return _bezelSprite;
            if (_bezelSprite != null)
            {
                UnityEngine.Object.Destroy(_bezelSprite.texture);
                UnityEngine.Object.Destroy(_bezelSprite);
            }
            Texture2D source = frame.texture;
            // GetPixels32 needs the frame texture to be readable; otherwise it throws and Apply's
            // catch logs the fault.
            Color32[] pixels = source.GetPixels32();
            // Only opaque near-black pixels are punched out, the same test the opening measurement
            // uses, so the ring and the metal agree.
            for (int i = 0; i < pixels.Length; i++) if (IsBlack(pixels[i])) pixels[i].a = 0;
            var picture = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false)
            {
                name = "VikingOS minimap bezel",
                hideFlags = HideFlags.HideAndDontSave,
            };
            picture.wrapMode = TextureWrapMode.Clamp;
            picture.filterMode = FilterMode.Bilinear;
            picture.SetPixels32(pixels);
            picture.Apply(false, true);
            _bezelFrom = source;
            _bezelSprite = Sprite.Create(picture, new Rect(0, 0, picture.width, picture.height),
                new Vector2(0.5f, 0.5f), frame.pixelsPerUnit);
            _bezelSprite.hideFlags = HideFlags.HideAndDontSave;
            return _bezelSprite;
        }

        private static bool IsBlack(Color32 p)
        {
            // Partly transparent pixels never count as opening, however dark they are.
            return p.a == 255 && p.r < DarkLimit && p.g < DarkLimit && p.b < DarkLimit;
        }

        /// <summary>
        /// The distance from the centre to the nearest pixel that is not opening-black, relative to the
        /// half-diagonal, clamped to 0.05..1. Measured from the pixels, once per frame image.
        /// </summary>
        private static float InscribedFraction(Texture2D frame)
        {
            // The frame is measured only once per texture, because this walks every pixel.
            if (frame == _measured) return _measuredFraction;
            Color32[] pixels = frame.GetPixels32();
            int w = frame.width;
            int h = frame.height;
            float centerX = (w - 1) * 0.5f;
            float centerY = (h - 1) * 0.5f;
            // Starting at 1 means a frame whose only non-black pixels are beyond the edge
            // midpoints, such as the corners, still yields 1 / sqrt 2.
            float reach = 1f;
            for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                Color32 p = pixels[y * w + x];
                if (IsBlack(p)) continue;
                // Distances are normalised per axis, so a non-square frame measures as if it were
                // square.
                float dx = (x - centerX) / (w * 0.5f);
                float dy = (y - centerY) / (h * 0.5f);
                float r = Mathf.Sqrt(dx * dx + dy * dy);
                if (r < reach) reach = r;
            }
            _measured = frame;
            // The clamp keeps later division by the fraction finite; an all-black frame gives
            // 0.707.
            _measuredFraction = Mathf.Clamp(reach / Mathf.Sqrt(2f), 0.05f, 1f);
            return _measuredFraction;
        }

        // ----- zoom -----

        public static void ZoomIn()
        {
            if (_minimap == null) return;
            // Lower the zoom floor so the buttons can reach it.
            if (_minimap.m_minZoom > 0.002f) _minimap.m_minZoom = 0.002f;
            // Each step is 0.7 in and 1.4 out, so an in then an out lands at 0.98 of the start,
            // not exactly back.
            float z = _minimap.SmallZoom * 0.7f;
            _minimap.SmallZoom = Mathf.Max(0.002f, z);
        }

        public static void ZoomOut()
        {
            if (_minimap == null) return;
            float z = _minimap.SmallZoom * 1.4f;
            // Zooming out is capped at Valheim's own maximum, which is left unchanged.
            _minimap.SmallZoom = Mathf.Min(_minimap.m_maxZoom, z);
        }

        private static LayoutTarget GetSmallTarget()
        {
            if (_smallTarget != null) return _smallTarget;
            foreach (LayoutTarget t in LayoutEngine.Targets)
            {
                // The small map's own layout target is preferred, with the whole minimap as the
                // fallback; the result is cached until ResetSession.
                if (t.Id == "hudroot/MiniMap/small") { _smallTarget = t; return t; }
            }
            foreach (LayoutTarget t in LayoutEngine.Targets)
            {
                if (t.Id == "hudroot/MiniMap") { _smallTarget = t; return t; }
            }
            return null;
        }

        public static void ResetSession()
        {
            _dragging = false;
            _smallTarget = null;
        }

        // ----- zoom buttons -----

        public static void OnGUI()
        {
            if (_minimap == null || _minimap.m_mode != Minimap.MapMode.Small || _rootRect == null
                || !_rootRect.gameObject.activeInHierarchy) { _dragging = false; return; }

            // Rect in screen pixels from the world corners of the root rect (bottom-left and top-right).
            _rootRect.GetWorldCorners(_corners);
            float left = _corners[0].x;                 // bottom-left in bottom-up Unity pixels
            float right = _corners[2].x;                // top-right
            float bottom = _corners[0].y;
            float top = _corners[1].y;
            float width = right - left;
            float height = top - bottom;

            // A collapsed or near-zero rect draws no buttons and takes no input.
            if (width <= 10f || height <= 10f) return;

            // Convert from bottom-up Unity pixels to top-left IMGUI pixels
            float imLeft = left;
            // IMGUI counts y from the top of the screen, so the top edge is flipped.
            float imTop = Screen.height - top;
            var rect = new Rect(imLeft, imTop, width, height);

            const float bw = 22f, bh = 22f;
            float bx = imLeft + width - bw - 4f;
            // The plus button sits just above the vertical centre and the minus button just below
            // it, on the right edge.
            float byPlus = imTop + height * 0.5f - bh - 2f;
            float byMinus = imTop + height * 0.5f + 4f;
            var plus = new Rect(bx, byPlus, bw, bh);
            var minus = new Rect(bx, byMinus, bw, bh);

            Event e = Event.current;

            // Wheel zoom over the small map.
            if (e.type == EventType.ScrollWheel && rect.Contains(e.mousePosition))
            {
                if (e.delta.y < 0f) ZoomIn();
                else if (e.delta.y > 0f) ZoomOut();
                // The wheel is consumed so it does not also reach Valheim's own scroll handling.
                e.Use();
            }

            // ----- drag the whole small map (normal mode only) -----
            if (Cursor.visible && !LayoutEditor.Active)
            {
                if (e.type == EventType.MouseDown && e.button == 0
                    && rect.Contains(e.mousePosition) && !plus.Contains(e.mousePosition) && !minus.Contains(e.mousePosition))
                {
                    _dragging = true;
                    _dragStartMouse = e.mousePosition;
                    e.Use();
                }
                else if (_dragging && (e.type == EventType.MouseDrag || e.isMouse && e.type == EventType.MouseMove))
                {
                    Vector2 delta = e.mousePosition - _dragStartMouse;
                    if (delta.sqrMagnitude > 0f)
                    {
                        var smallTarget = GetSmallTarget();
                        if (smallTarget != null && LayoutEngine.TryGetScreenRect(smallTarget, out _, out Vector2 smallPpd))
                        {
                            // Mouse pixels are converted to layout units; y is negated because
                            // IMGUI y runs down.
                            LayoutEngine.Nudge(smallTarget, new Vector2(delta.x * smallPpd.x, -delta.y * smallPpd.y));
                        }
                        // The start point moves on every step, so each nudge applies only the
                        // movement since the last event.
                        _dragStartMouse = e.mousePosition;
                        e.Use();
                    }
                }
                else if (_dragging && e.type == EventType.MouseUp && e.button == 0)
                {
                    _dragging = false;
                    // The layout is committed once, on release, not on every drag step.
                    LayoutEngine.Commit();
                    e.Use();
                }
            }
            else if (_dragging && !Cursor.visible)
            {
                // Hiding the cursor mid-drag abandons the drag without committing it.
                _dragging = false;
            }

            GUIStyle style = GiltFrameTheme.Button;
            if (GUI.Button(plus, "+", style)) ZoomIn();
            if (GUI.Button(minus, "-", style)) ZoomOut();
        }

        private static readonly Vector3[] _corners = new Vector3[4];
    }
}
