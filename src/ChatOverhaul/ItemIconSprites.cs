/*
 * Copies shared items' icons into one runtime TextMeshPro sprite atlas so a share link can show
 * the icon inline. TryGetSpriteName is the entry point: it derives a sprite name from the prefab
 * name and variant, remembers each name's outcome in _bakedNames, and calls Bake only for names it
 * has not seen. Bake lazily creates the texture and sprite asset through EnsureAtlas, copies the
 * icon into the next free cell and registers a glyph and character for it. EnsureAttached then
 * hooks the asset onto the chat output. Clear destroys the atlas and resets every piece of that
 * state together.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.TextCore;

namespace VelriRen.ChatOverhaul
{
    // Bakes shared items' icons into one runtime sprite atlas so share lines can show the icon
    // inline. One page only: when it is full, further shares fall back to text for the session.
    internal static class ItemIconSprites
    {
        private static readonly ManualLogSource Log =
            BepInEx.Logging.Logger.CreateLogSource("VikingOS.ItemIcons");

        /// <summary>
        /// 48-pixel cells on a 1024 page give 21 cells per row (21 × 48 = 1008) and 21 rows, so at
        /// most 441 icons per session.
        /// </summary>
        private const int Cell = 48;
        private const int PageSize = 1024;
        private const string SpritePrefix = "buiitem_";

        private static Texture2D _atlas;
        private static TMP_SpriteAsset _asset;
        /// <summary>
        /// Top-left of the next free cell, counted from the top; the writes flip this to Unity's
        /// bottom-origin y with PageSize - cellY - Cell, so cellY 0 lands at y 976.
        /// </summary>
        private static int _cursorX;
        private static int _cursorY;
        /// <summary>
        /// Once set, stays set until Clear, so no later bake is attempted.
        /// </summary>
        private static bool _full;
        // Sprite name -> sprite name when baked, null when baking failed.
        private static readonly Dictionary<string, string> _bakedNames = new Dictionary<string, string>();

        public static bool TryGetSpriteName(ItemShareEntry entry, out string spriteName)
        {
            spriteName = null;
            try
            {
                if (!RunMode.HasUI || entry?.Icon == null)
                {
                    return false;
                }
                string name = SpriteNameFor(entry);
                // Known names return without baking; a null value records an earlier failure, so
                // that icon is not retried until Clear.
                if (_bakedNames.TryGetValue(name, out string known))
                {
                    spriteName = known;
                    // Runs on every hit so the asset is attached to whichever chat output
                    // currently exists.
                    EnsureAttached();
                    return known != null;
                }
                bool baked = Bake(name, entry.Icon);
                // Failures are stored too, so a full page or a textureless icon costs one attempt
                // per name.
                _bakedNames[name] = baked ? name : null;
                if (baked)
                {
                    spriteName = name;
                    EnsureAttached();
                }
                return baked;
            }
            catch (Exception ex)
            {
                Log.LogError("TryGetSpriteName failed (non-fatal, share line falls back to text). Reason: " + ex);
                return false;
            }
        }

        private static string SpriteNameFor(ItemShareEntry entry)
        {
            // Non-alphanumerics become underscores and letters are lowercased, e.g. prefab "Sword
            // Iron" with variant 2 gives "buiitem_sword_iron_2".
            StringBuilder sb = new StringBuilder(SpritePrefix,
                SpritePrefix.Length + entry.PrefabName.Length + 4);
            foreach (char c in entry.PrefabName)
            {
                sb.Append(char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : '_');
            }
            sb.Append('_').Append(entry.Variant);
            return sb.ToString();
        }

        private static bool Bake(string name, Sprite icon)
        {
            if (_full)
            {
                return false;
            }
            Texture2D source = icon.texture;
            if (source == null)
            {
                return false;
            }
            EnsureAtlas();
            // The cursor wraps after each bake, so a row start of 1008 or more means no row fits.
            if (_cursorY + Cell > PageSize)
            {
                _full = true;
                Log.LogWarning("item icon page is full after " + _bakedNames.Count
                    + " icons - further shares show as text only this session.");
                return false;
            }
            int cellX = _cursorX;
            int cellY = _cursorY;
            Rect rect = icon.textureRect;
            // A 48×48 target, so the blit also scales the icon to the cell size.
            RenderTexture scratch = RenderTexture.GetTemporary(Cell, Cell, 0, RenderTextureFormat.ARGB32);
            RenderTexture previous = RenderTexture.active;
            try
            {
                GL.Clear(false, true, Color.clear);
                // Scale and offset are the sprite's rect as fractions of its texture, e.g. rect
                // (64,128,64,64) on 256×256 gives scale 0.25 and offset (0.25,0.5), sampling only
                // this sprite out of a shared sheet.
                Graphics.Blit(source, scratch,
                    new Vector2(rect.width / source.width, rect.height / source.height),
                    new Vector2(rect.x / source.width, rect.y / source.height));
                // ReadPixels reads from the active render texture; the finally block restores the
                // previous target and releases the scratch even if the copy throws.
                RenderTexture.active = scratch;
                _atlas.ReadPixels(new Rect(0f, 0f, Cell, Cell), cellX, PageSize - cellY - Cell, false);
                _atlas.Apply(false);
            }
            finally
            {
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(scratch);
            }
            // Advance one cell and wrap to the next row when another cell would run past 1024.
            _cursorX += Cell;
            if (_cursorX + Cell > PageSize)
            {
                _cursorX = 0;
                _cursorY += Cell;
            }

            // Index equals the current table count so glyph indices stay sequential; the glyph
            // rect uses the same flipped y as ReadPixels so it covers the pixels just copied.
            TMP_SpriteGlyph glyph = new TMP_SpriteGlyph
            {
                index = (uint)_asset.spriteGlyphTable.Count,
                glyphRect = new GlyphRect(cellX, PageSize - cellY - Cell, Cell, Cell),
                metrics = new GlyphMetrics(Cell, Cell, 0f, 39.36f, 50f),
                scale = 1f
            };
            _asset.spriteGlyphTable.Add(glyph);
            // The character is found by its name from a sprite name="..." tag, and
            // UpdateLookupTables is what makes the new name resolvable.
            TMP_SpriteCharacter character = new TMP_SpriteCharacter(0xFFFE, glyph) { name = name };
            character.scale = 1f;
            _asset.spriteCharacterTable.Add(character);
            _asset.UpdateLookupTables();
            Diagnostics.Trace(() =>
                "baked item icon \"" + name + "\" into atlas cell (" + cellX + "," + cellY + ").");
            return true;
        }

        private static void EnsureAtlas()
        {
            if (_atlas != null && _asset != null)
            {
                return;
            }
            _atlas = new Texture2D(PageSize, PageSize, TextureFormat.RGBA32, false)
            {
                name = "VikingOS_ItemIcons",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave
            };
            // A fresh Color32 array is all zero, so the page starts fully transparent.
            _atlas.SetPixels32(new Color32[PageSize * PageSize]);
            _atlas.Apply(false);

            _asset = ScriptableObject.CreateInstance<TMP_SpriteAsset>();
            _asset.name = "VikingOS_ItemIcons";
            _asset.spriteSheet = _atlas;
            _asset.hideFlags = HideFlags.HideAndDontSave;
            // Falls back to the Sprites/Default shader when the TextMeshPro sprite shader cannot
            // be found.
            Shader shader = Shader.Find("TextMeshPro/Sprite");
            _asset.material = new Material(shader != null ? shader : Shader.Find("Sprites/Default"))
            {
                mainTexture = _atlas
            };
            TrySetFaceInfo(_asset);
        }

        // Makes the chat output able to resolve our sprites: as its sprite asset when it has
        // none, otherwise as a fallback of the one it has.
        public static void EnsureAttached()
        {
            // Nothing to attach until the first successful bake has created the asset.
            if (_asset == null)
            {
                return;
            }
            Chat chat = Chat.instance;
            if (chat == null || chat.m_output == null)
            {
                return;
            }
            TMP_SpriteAsset current = chat.m_output.spriteAsset;
            if (current == null)
            {
                chat.m_output.spriteAsset = _asset;
                chat.m_output.SetAllDirty();
                return;
            }
            if (ReferenceEquals(current, _asset))
            {
                return;
            }
            // The Contains check keeps repeated calls from adding the asset more than once.
            current.fallbackSpriteAssets = current.fallbackSpriteAssets ?? new List<TMP_SpriteAsset>();
            if (!current.fallbackSpriteAssets.Contains(_asset))
            {
                current.fallbackSpriteAssets.Add(_asset);
                chat.m_output.SetAllDirty();
            }
        }

        /// <summary>
        /// Cursors, names and the full flag all describe the destroyed atlas, so they are reset
        /// with it; earlier failures become retryable.
        /// </summary>
        public static void Clear()
        {
            if (_asset != null)
            {
                UnityEngine.Object.Destroy(_asset);
            }
            if (_atlas != null)
            {
                UnityEngine.Object.Destroy(_atlas);
            }
            _asset = null;
            _atlas = null;
            _bakedNames.Clear();
            _cursorX = 0;
            _cursorY = 0;
            _full = false;
        }

        // A runtime-created sprite asset has no face info, which makes icons render oversized;
        // set one sized to the cell through reflection.
        private static void TrySetFaceInfo(TMP_SpriteAsset asset)
        {
            try
            {
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                FieldInfo faceInfo = null;
                // GetField does not return private fields declared on base types, so each type in
                // the hierarchy is asked in turn.
                for (Type t = asset.GetType(); t != null && faceInfo == null; t = t.BaseType)
                {
                    faceInfo = t.GetField("m_FaceInfo", flags);
                }
                if (faceInfo == null)
                {
                    return;
                }
                faceInfo.SetValue(asset, new FaceInfo
                {
                    pointSize = 48f,
                    scale = 1f,
                    lineHeight = 52.800003f,
                    ascentLine = 39.36f,
                    descentLine = -8.64f
                });
                // Same hierarchy walk for m_Version, stopping at the first type that declares it.
                for (Type t = asset.GetType(); t != null; t = t.BaseType)
                {
                    FieldInfo version = t.GetField("m_Version", flags);
                    if (version != null)
                    {
                        version.SetValue(asset, "1.1.0");
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any reflection failure only costs icon sizing; the asset is still used.
                Log.LogWarning("could not set the item icon face info - icons may render oversized. Reason: " + ex.Message);
            }
        }
    }
}
