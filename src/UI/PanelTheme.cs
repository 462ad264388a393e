using System.Collections.Generic;
using System.Text;
using VelriRen.Configuration;
using VelriRen.Skin;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace VelriRen.UI
{
    // Re-skins the wooden panel backgrounds of the inventory window (player, crafting, info, container and the
    // overlay dialogs) in the black-and-gold theme, and puts the vanilla art back when the theme is turned off.
    // Large panels get the generated panel sprite (or the skin's panel art when one is loaded), small ones the
    // generated badge sprite.
    [HarmonyPatch]
    internal static class PanelTheme
    {
        /// <summary>
        /// Log source for this class, so its failures show under their own name rather than the
        /// plugin's.
        /// </summary>
        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("VikingOS.PanelTheme");

        /// <summary>
        /// Both switches must be on. A config entry that was never bound (null) counts as on, so
        /// the theme still works before the config is loaded.
        /// </summary>
        static bool Wanted
        {
            get { return (ConfigManager.goldTheme == null || ConfigManager.goldTheme.Value) && (ConfigManager.themePanels == null || ConfigManager.themePanels.Value); }
        }

        // Every Image we have swapped this session, and what each one looked like before we touched it. The game
        // keeps the same panel objects across reopening the inventory, so the record stays valid across frames.
        private sealed class Original
        {
            public Sprite Sprite;
            public Material Material;
            public Color Color;
            public Image.Type Type;
        }
        static readonly Dictionary<Image, Original> _swapped = new Dictionary<Image, Original>();

        // The first panel and the first badge-sized image found, as the game built them: used to put back a
        // stray copy of our sprite that was never recorded.
        static Original _vanillaPanel;
        static Original _vanillaBadge;
        static Sprite _panelSprite;
        static Texture2D _panelTexture;
        static Sprite _badgeSprite;
        static Texture2D _badgeTexture;

        // Whether any panel outside the container got the skin's panel art during the last Apply().
        static bool _skinSwapped;
        static Color _builtFor;
        static Color _badgeBuiltFor;
        static Color _panelFillBuiltFor;
        static Color _badgeFillBuiltFor;

        /// <summary>
        /// True only while the theme is on and at least one non-container panel got the skin's
        /// panel art in the last Apply(). A container-only match does not count.
        /// </summary>
        public static bool UoPanelsDrawn
        {
            get { return Wanted && _skinSwapped; }
        }

        [HarmonyPatch(typeof(InventoryGui), "Awake")]
        [HarmonyPostfix]
        static void InventoryGui_Awake_Postfix(InventoryGui __instance)
        {
            try
            {
                // A new InventoryGui means new Image objects, so every recorded key from an older
                // window is dropped before re-theming.
                _swapped.Clear();
                if (Wanted) Apply(__instance);
            }
            catch (System.Exception ex)
            {
                Diagnostics.Health("Panel theme", false, "could not theme the inventory panels. Reason: " + ex.Message);
                Log.LogError(ex.ToString());
            }
        }

        public static void OnToggled()
        {
            try
            {
                if (Wanted)
                {
                    InventoryGui gui = InventoryGui.instance;
                    // With no inventory window yet, nothing is themed now; the Awake postfix
                    // themes it when the window is built.
                    if (gui != null) Apply(gui);
                    return;
                }

                Restore();
            }
            catch (System.Exception ex)
            {
                // A panel refreshing is decoration, not function, so the failure is logged rather than thrown.
                Log.LogError("toggling the panel theme failed (non-fatal). Reason: " + ex);
            }
        }
        public static void OnColourChanged()
        {
            try
            {
                // While the theme is off, a colour change must not re-skin anything; the sprites
                // are rebuilt on the next Apply().
                if (!Wanted) return;

                InventoryGui gui = InventoryGui.instance;
                if (gui != null) Apply(gui);
                else
                {
                    // No inventory to re-theme, but the next panel drawn must use the new colour.
                    PanelSprite();
                    BadgeSprite();
                }
            }
            catch (System.Exception ex)
            {
                Log.LogError("re-colouring the panel theme failed (non-fatal). Reason: " + ex);
            }
        }

        static void Apply(InventoryGui gui)
        {
            // Cleared first so Swap() sets it again only from this pass's results.
            _skinSwapped = false;
            int themed = 0;
            int adopted = 0;
            // Built before the loop so the colour check and the rebuild happen once, not for each
            // image.
            PanelSprite();
            BadgeSprite();

            foreach (RectTransform root in Roots(gui))
            {
                if (root == null) continue;
                Image[] images = root.GetComponentsInChildren<Image>(true);

                // The original of the largest panel image under this root: what an unrecorded copy of our
                // sprite under the same root is recorded as.
                PanelTheme.Original best = null;
                float bestArea = 0f;
                foreach (Image image in images)
                {
                    if (image == null) continue;
                    bool already = _swapped.ContainsKey(image);
                    // A vanilla wooden panel is picked out by sprite name; the "_mask" variants
                    // are masks, not backgrounds, and are left alone.
                    bool woodPanel = image.sprite != null && image.sprite.name.StartsWith("woodpanel", System.StringComparison.Ordinal) && !image.sprite.name.EndsWith("_mask", System.StringComparison.Ordinal);
                    // An image is themed only if it is already recorded or still shows a vanilla
                    // panel sprite. Any other image under the root is left as it is.
                    if (!already && !woodPanel) continue;

                    // The original is recorded only the first time. A second Apply() must not
                    // record our own sprite as the "original", or Restore() could not bring back
                    // vanilla.
                    if (!already)
                    {
                        _swapped[image] = new Original
                        {
                            Sprite = image.sprite,
                            Material = image.material,
                            Color = image.color,
                            Type = image.type,
                        };
                    }

                    // Offered on every pass, but it only takes effect the first time; it keeps the
                    // vanilla look as a fallback for unrecorded copies.
                    RememberVanilla(image, _swapped[image]);
                    float area = Area(image);
                    if (area > bestArea) { bestArea = area; best = _swapped[image]; }

                    Swap(image);
                    themed++;
                }

                // Second pass: it runs after the first so that "best" is known for the whole root
                // before strays are recorded.
                foreach (Image image in images)
                {
                    // A copy of our sprite that is not recorded (placed by another mod): record it with the
                    // root's original, or the vanilla one, and re-skin it the same way.
                    if (!IsOurSprite(image) || _swapped.ContainsKey(image)) continue;
                    // Example: a stray under the crafting root takes the largest recorded panel's
                    // original in that root. A root with none falls back to the first vanilla
                    // original of matching size.
                    PanelTheme.Original original = best ?? VanillaFor(image);
                    // Nothing was ever recorded this session, so there is nothing to restore it
                    // to; it is left untouched rather than recorded wrongly.
                    if (original == null) continue;
                    _swapped[image] = new Original
                    {
                        Sprite = original.Sprite,
                        Material = original.Material,
                        Color = original.Color,
                        Type = original.Type,
                    };
                    Swap(image);
                    adopted++;
                }
            }

            Diagnostics.Health("Panel theme", true,
                adopted == 0 ? string.Format("{0} panel background(s) re-skinned black and gold", themed) : string.Format("{0} panel background(s) re-skinned black and gold, {1} adopted from another mod", themed, adopted));
        }

        static void Swap(Image image)
        {
            Rect sizing = image.rectTransform.rect;
            // 120 px on the shorter side is the line between panel and badge. For example, a
            // 400x110 strip gets the badge sprite. The same test is used in RememberVanilla and
            // VanillaFor.
            bool tiny = Mathf.Min(sizing.width, sizing.height) < 120f;
            bool container = IsUnderContainer(image);
            // Skin art is used only for large panels. The container key is tried before the
            // inventory key, for every panel.
            Sprite panelArt = !tiny
                ? (UoArtSkin.SpriteFor("container.panel") ?? UoArtSkin.SpriteFor("inventory.panel"))
                : null;
            if (panelArt != null && !container) _skinSwapped = true;

            // Material is cleared and colour set to white so that the generated colours show as
            // painted. Sliced type keeps the border rings from stretching.
            image.sprite = !tiny ? (panelArt ?? PanelSprite()) : BadgeSprite();
            image.material = null;
            image.color = Color.white;
            image.type = Image.Type.Sliced;
        }

        static bool IsUnderContainer(UnityEngine.UI.Image image)
        {
            InventoryGui gui = InventoryGui.instance;
            // Without a live window there is no container to compare against, so the image counts
            // as outside it.
            if (image == null || gui == null || gui.m_container == null) return false;
            Transform c = gui.m_container;
            for (Transform t = image.transform; t != null; t = t.parent)
            {
                if (t == c) return true;
            }
            return false;
        }

        // Remember the first panel and the first badge-sized image seen this session, as the game built them.
        // Once only: a later one never overwrites what we remember.
        static void RememberVanilla(UnityEngine.UI.Image image, Original original)
        {
            // An original with no sprite would put back an empty image, so it is never remembered
            // as vanilla.
            if (image == null || original?.Sprite == null) return;
            Rect sizing = image.rectTransform.rect;
            bool tiny = Mathf.Min(sizing.width, sizing.height) < 120f;
            if (tiny)
            {
                if (_vanillaBadge == null) _vanillaBadge = original;
            }
            else
            {
                if (_vanillaPanel == null) _vanillaPanel = original;
            }
        }

        static Original VanillaFor(UnityEngine.UI.Image image)
        {
            // With no image to measure, the large-panel original is the default.
            if (image == null) return _vanillaPanel;
            Rect sizing = image.rectTransform.rect;
            bool tiny = Mathf.Min(sizing.width, sizing.height) < 120f;
            Original matching = tiny ? _vanillaBadge : _vanillaPanel;
            // Prefers the original of matching size, then either one, so a badge can still be
            // restored from a panel original when no badge was seen.
            return matching ?? _vanillaPanel ?? _vanillaBadge;
        }

        static void PutBack(UnityEngine.UI.Image image, Original original)
        {
            image.sprite = original.Sprite;
            image.material = original.Material;
            image.color = original.Color;
            image.type = original.Type;
        }

        static void Restore()
        {
            // Nothing wears the skin art after a restore.
            _skinSwapped = false;

            foreach (KeyValuePair<Image, Original> pair in _swapped)
            {
                Image image = pair.Key;
                // A destroyed Image compares equal to null in Unity, so panels torn down since
                // recording are skipped.
                if (image == null) continue;
                PutBack(image, pair.Value);
            }

            // Cleared after putting back, so the next Apply() records fresh originals from the
            // vanilla sprites.
            _swapped.Clear();

            // Plus any copy of our sprite nobody here recorded.
            int swept = SweepStrays();
            Diagnostics.Health("Panel theme", true,
                swept == 0 ? "restored - no panel is still wearing a VikingOS sprite" : string.Format("restored, and {0} stray copy/copies of our sprite were swept back to vanilla", swept));
        }

        // Images still wearing our sprite after the recorded ones were put back are restored from the stored
        // vanilla original. When no original was recorded this session the image is named and left alone.
        static int SweepStrays()
        {
            InventoryGui gui = InventoryGui.instance;
            // With no window there are no images to sweep.
            if (gui == null) return 0;
            int swept = 0;
            foreach (RectTransform root in Roots(gui))
            {
                if (root == null) continue;
                foreach (Image image in root.GetComponentsInChildren<Image>(true))
                {
                    if (image == null || !IsOurSprite(image)) continue;
                    Original original = VanillaFor(image);
                    if (original == null)
                    {
                        Diagnostics.Health("Panel theme", false, "\"" + image.name + "\" is still wearing a VikingOS sprite and no vanilla original was ever recorded for it this session, so it cannot be put back. Reload the world to clear it.");
                        continue;
                    }
                    PutBack(image, original);
                    swept++;
                }
            }
            return swept;
        }

        static IEnumerable<RectTransform> Roots(InventoryGui gui)
        {
            yield return gui.m_player;
            yield return gui.m_crafting;
            yield return gui.m_info;
            yield return gui.m_container;
            foreach (RectTransform overlay in Overlays(gui)) yield return overlay;
        }

        static IEnumerable<RectTransform> Overlays(InventoryGui gui)
        {
            // Any dialog that is missing yields null; every caller skips null roots.
            yield return AsRect(gui.m_textsDialog);
            yield return AsRect(gui.m_skillsDialog);
            yield return AsRect(gui.m_variantDialog);
            yield return gui.m_trophiesPanel != null ? gui.m_trophiesPanel.transform as RectTransform : null;
        }

        static RectTransform AsRect(Component component)
        {
            return component != null ? component.transform as RectTransform : null;
        }

        /// <summary>
        /// The four main panels only, without the overlay dialogs, for the case where no overlay is
        /// open.
        /// </summary>
        static IEnumerable<RectTransform> PanelRoots(InventoryGui gui)
        {
            yield return gui.m_player;
            yield return gui.m_crafting;
            yield return gui.m_info;
            yield return gui.m_container;
        }

        // The first overlay dialog that is currently shown, or null.
        public static RectTransform ActiveOverlay(InventoryGui gui)
        {
            if (gui == null) return null;
            foreach (RectTransform overlay in Overlays(gui))
            {
                if (overlay != null && overlay.gameObject.activeInHierarchy) return overlay;
            }
            return null;
        }

        public static void CollectBackgrounds(InventoryGui gui, List<RectTransform> into)
        {
            into.Clear();
            if (gui == null) return;

            RectTransform overlay = ActiveOverlay(gui);
            // An open overlay covers the main panels, so only its backgrounds are collected.
            if (overlay != null)
            {
                Collect(overlay, into);
                return;
            }

            foreach (RectTransform root in PanelRoots(gui))
            {
                Collect(root, into);
            }
        }

        static void Collect(RectTransform root, List<RectTransform> into)
        {
            // Inactive roots add nothing, and only active children are searched (false), so hidden
            // panels are never reported.
            if (root == null || !root.gameObject.activeInHierarchy) return;
            foreach (Image image in root.GetComponentsInChildren<Image>(false))
            {
                if (IsPanelBackground(image)) into.Add(image.rectTransform);
            }
        }

        public static string DescribeBackgrounds(InventoryGui gui)
        {
            if (gui == null) return "no InventoryGui";
            StringBuilder builder = new StringBuilder();

            foreach (RectTransform root in Roots(gui))
            {
                if (root == null)
                {
                    builder.Append("\n  <null root>");
                    continue;
                }
                if (!root.gameObject.activeInHierarchy)
                {
                    builder.Append("\n  " + root.name + ": INACTIVE root - contributes nothing");
                    continue;
                }

                int accepted = 0;
                List<Image> all = new List<Image>();
                foreach (Image image in root.GetComponentsInChildren<Image>(false))
                {
                    if (image == null) continue;
                    if (IsPanelBackground(image)) accepted++;
                    all.Add(image);
                }
                builder.Append(string.Format("\n  {0}: {1} accepted, {2} active Image(s)", root.name, accepted, all.Count));

                // The four largest images of the root, biggest first.
                all.Sort((a, b) => Area(b).CompareTo(Area(a)));
                for (int i = 0; i < all.Count && i < 4; i++)
                {
                    Image image = all[i];
                    Rect size = image.rectTransform.rect;
                    builder.Append("\n      " + (IsPanelBackground(image) ? "USED" : "skip") + " " + image.name
                        + " sprite=" + (image.sprite == null ? "<none>" : image.sprite.name)
                        + " " + string.Format("{0:0}x{1:0} enabled={2} alpha={3:0.00}", size.width, size.height, image.enabled, image.color.a));
                }
            }

            return builder.ToString();
        }

        static float Area(Image image)
        {
            if (image == null) return 0f;
            UnityEngine.Rect rect = image.rectTransform.rect;
            return Mathf.Abs(rect.width * rect.height);
        }

        // An enabled Image with a sprite that is either recorded by us, wearing our sprite, or one of the
        // vanilla wooden panel sprites.
        public static bool IsPanelBackground(UnityEngine.UI.Image image)
        {
            if (image == null || !image.enabled || image.sprite == null) return false;
            // A recorded image counts even after its sprite is swapped away from the wooden name.
            if (_swapped.ContainsKey(image)) return true;   // ours, by our own record

            if (IsOurSprite(image)) return true;
            string name = image.sprite.name;
            return name.StartsWith("woodpanel", System.StringComparison.Ordinal) && !name.EndsWith("_mask", System.StringComparison.Ordinal);
        }

        static bool IsOurSprite(UnityEngine.UI.Image image)
        {
            if (image == null || image.sprite == null) return false;
            // Identity match first; the name check below still catches our sprites after the
            // identity test fails.
            if (image.sprite == _panelSprite || image.sprite == _badgeSprite) return true;
            if (UoArtSkin.IsOurs(image.sprite)) return true;
            // Name fallback for our sprites when identity no longer matches.
            string name = image.sprite.name;
            return name == "VikingOS_Panel" || name == "VikingOS_Badge";
        }

        static Sprite PanelSprite()
        {
            Color seam = ThemeGold();
            Color fill = ThemeFill();
            // Rebuilt only when the gold or the fill colour has changed since the last build.
            // Otherwise the cached sprite is returned unchanged.
            if (_panelSprite != null && _builtFor == seam && _panelFillBuiltFor == fill) return _panelSprite;

            // The texture and sprite are made once and repainted in place, so images already
            // holding the sprite pick up the new colour.
            if (_panelTexture == null)
            {
                _panelTexture = new Texture2D(96, 96, TextureFormat.RGBA32, false) { name = "VikingOS_Panel", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
            }

            // The gap ring is the gold at 45% brightness, e.g. 0.8 -> 0.36.
            Color gap = new Color(seam.r * 0.45f, seam.g * 0.45f, seam.b * 0.45f, 1f);
            Color seamPaint = EdgeSeam(fill);
            Color[] px = new Color[96 * 96];
            for (int y = 0; y < 96; y++)
            {
                for (int x = 0; x < 96; x++)
                {
                    // Distance to the nearest edge. Rings by distance: 0 dark lip, 1-3 gold, 4
                    // gap, 5-6 dark lip, 7-15 a lighter band fading into the fill, 16 and up flat
                    // fill.
                    int distance = Mathf.Min(Mathf.Min(x, 95 - x), Mathf.Min(y, 95 - y));
                    Color pixel;
                    if (distance < 1) pixel = seamPaint;  // the dark lip under the gold
                    else if (distance < 4) pixel = seam;  // outer gold rim
                    else if (distance < 5) pixel = gap;   // darkened gold between the rim and the inner lip
                    else if (distance < 7) pixel = seamPaint;  // the 2px inner dark lip
                    else if (distance < 16)
                    {
                        // A lighter band that fades into the fill.
                        pixel = Color.Lerp(new Color(fill.r * 1.6f, fill.g * 1.6f, fill.b * 1.5f, fill.a), fill, (distance - 7) / 9f);
                    }
                    else pixel = fill;
                    px[y * 96 + x] = pixel;
                }
            }
            _panelTexture.SetPixels(px);
            _panelTexture.Apply(false);

            if (_panelSprite == null)
            {
                // The 16 px slice border covers every ring (distances 0-15), so slicing stretches
                // only the flat fill centre.
                _panelSprite = Sprite.Create(_panelTexture, new UnityEngine.Rect(0, 0, 96, 96), new UnityEngine.Vector2(0.5f, 0.5f), 50f, 0, SpriteMeshType.FullRect, new Vector4(16, 16, 16, 16));
                _panelSprite.name = "VikingOS_Panel";
                _panelSprite.hideFlags = HideFlags.HideAndDontSave;
            }
            _builtFor = seam;
            _panelFillBuiltFor = fill;
            return _panelSprite;
        }

        static Sprite BadgeSprite()
        {
            Color seam = ThemeGold();
            Color fill = ThemeFill();
            if (_badgeSprite != null && _badgeBuiltFor == seam && _badgeFillBuiltFor == fill) return _badgeSprite;

            if (_badgeTexture == null)
            {
                _badgeTexture = new Texture2D(32, 32, TextureFormat.RGBA32, false) { name = "VikingOS_Badge", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
            }

            // A badge is too small for the panel's ring structure: one dark lip, a 2px gold seam, one more dark
            // ring, then the fill.
            Color seamPaint = EdgeSeam(fill);
            Color[] px = new Color[32 * 32];
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    // Rings: 0 dark lip, 1-2 gold, 3 dark lip, 4 and up fill. The 6 px slice
                    // border below keeps all four rings out of the stretched centre.
                    int distance = Mathf.Min(Mathf.Min(x, 31 - x), Mathf.Min(y, 31 - y));
                    Color pixel;
                    if (distance < 1) pixel = seamPaint;
                    else if (distance < 3) pixel = seam;
                    else if (distance < 4) pixel = seamPaint;
                    else pixel = fill;
                    px[y * 32 + x] = pixel;
                }
            }
            _badgeTexture.SetPixels(px);
            _badgeTexture.Apply(false);

            if (_badgeSprite == null)
            {
                _badgeSprite = Sprite.Create(_badgeTexture, new UnityEngine.Rect(0, 0, 32, 32), new UnityEngine.Vector2(0.5f, 0.5f), 50f, 0, SpriteMeshType.FullRect, new Vector4(6f, 6f, 6f, 6f));
                _badgeSprite.name = "VikingOS_Badge";
                _badgeSprite.hideFlags = HideFlags.HideAndDontSave;
            }
            _badgeBuiltFor = seam;
            _badgeFillBuiltFor = fill;
            return _badgeSprite;
        }

        static Color ThemeGold() => ConfigManager.uiGoldColour == null ? new Color(0.8f, 0.62f, 0.26f, 1f) : ConfigManager.uiGoldColour.Value;

        static Color ThemeFill()
        {
            Color fill = ConfigManager.uiPanelColour != null ? ConfigManager.uiPanelColour.Value : new Color(0.075f, 0.065f, 0.051f, 1f);
            float opacity = ConfigManager.uiPanelOpacity != null ? ConfigManager.uiPanelOpacity.Value : 0.955f;
            // Opacity is scaled slightly down and clamped to 0..1. For example, the default 0.955
            // * 0.984 gives about 0.94, and an entry of 2 is clamped to 1.
            return new Color(fill.r, fill.g, fill.b, Mathf.Clamp01(opacity * 0.984f));
        }

        // A darkening of the fill, for the opaque dark lip.
        static Color EdgeSeam(Color fill) => new Color(fill.r * 0.45f, fill.g * 0.45f, fill.b * 0.45f, 1f);
    }
}
