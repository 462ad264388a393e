using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using VelriRen.Configuration;
using Newtonsoft.Json;
using UnityEngine;

namespace VelriRen.Skin
{
    /// <summary>
    /// Decides what skinned panels show, based on the art IxtaLixOnline has
    /// written to its uo-art folder. manifest.json lists the pictures (file,
    /// size and the extra numbers some callers read); skin.json says which
    /// picture each role uses and how it is nine-sliced. Sprites are kept
    /// keyed by role. When the skin is off or the files are missing,
    /// Valheim's own art stays.
    /// </summary>
    internal static class UoArtSkin
    {
        /// <summary>
        /// Role keys as they appear in skin.json; a role must also be listed in DrawnRoles or Load
        /// skips it.
        /// </summary>
        public const string InventoryPanel = "inventory.panel";
        public const string MinimapFrameSmall = "minimap.frame.small";
        public const string MinimapFrameLarge = "minimap.frame.large";
        public const string ContainerPanel = "container.panel";

        /// <summary>The paper doll's frame.</summary>
        public const string PaperdollFrame = "paperdoll.frame";

        /// <summary>
        /// IsOurs tests sprite names against this prefix, so every sprite built here except the
        /// paper doll frame carries it. Changing it makes earlier-named sprites look foreign.
        /// </summary>
        public const string SpriteNamePrefix = "VikingOS uo-art ";

        /// <summary>Name prefix for the paper doll frame's sprite.</summary>
        public const string PictureNamePrefix = "VikingOS uo-picture ";

        /// <summary>
        /// Both manifest.json and skin.json must carry this format number; any other value leaves
        /// Valheim's art in place.
        /// </summary>
        private const int SupportedFormat = 1;

        /// <summary>Every role VikingOS knows how to draw out of this folder.</summary>
        private static readonly string[] DrawnRoles = {
            InventoryPanel,
            MinimapFrameSmall,
            MinimapFrameLarge,
            ContainerPanel,
            PaperdollFrame
        };

        /// <summary>
        /// Set before Load runs, so a folder that throws or is missing is not read again until
        /// Reset.
        /// </summary>
        private static bool _loaded;
        /// <summary>
        /// Only ever increases; Reset bumps it so cached sprites can be compared against it.
        /// </summary>
        private static int _generation;

        /// <summary>
        /// Keyed by role; holds only roles whose sprite was built.
        /// </summary>
        private static readonly Dictionary<string, Sprite> _sprites = new Dictionary<string, Sprite>();
        /// <summary>
        /// Keyed by manifest item id; a later entry with the same id replaces an earlier one.
        /// </summary>
        private static readonly Dictionary<string, ManifestItem> _items = new Dictionary<string, ManifestItem>();
        /// <summary>
        /// Keyed by item id, including nulls for pictures that failed to load.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> _textures = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Keyed by role; filled only once the role's texture has loaded.
        /// </summary>
        private static readonly Dictionary<string, ManifestItem> _roleItems = new Dictionary<string, ManifestItem>();

        /// <summary>
        /// ImageConversion.LoadImage, found by shape: the three-argument form
        /// (with markNonReadable) when there is one, otherwise the two-argument
        /// form.
        /// </summary>
        private static readonly MethodInfo LoadImageMethod =
            typeof(ImageConversion).GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) })
            ?? typeof(ImageConversion).GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]) });

        /// <summary>The uo-art folder under the game's persistent data path.</summary>
        public static string Folder
        {
            // Recomputed on every read; nothing here caches the path.
            get { return Path.Combine(Application.persistentDataPath, "IxtaLixOnline", "uo-art"); }
        }

        /// <summary>
        /// Whether the skin is doing anything, right now: Auto follows
        /// IxtalixMode, On always draws, Off or a missing setting never.
        /// </summary>
        public static bool Enabled
        {
            get
            {
                // A missing config entry counts as off rather than throwing.
                if (ConfigManager.uoArtSkin == null)
                {
                    return false;
                }

                var mode = ConfigManager.uoArtSkin.Value;

                // Any value other than Auto or On falls to off.
                switch (mode)
                {
                    case UoArtSkinMode.Auto:
                        return IxtalixMode.Active;
                    case UoArtSkinMode.On:
                        return true;
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// Bumps on every reset, so a window caching a sprite knows to check
        /// again.
        /// </summary>
        public static int Generation
        {
            get { return _generation; }
        }

        /// <summary>
        /// The sprite for a role the skin draws, or null when the skin is off,
        /// the role is not supplied, or the folder could not be read.
        /// </summary>
        public static Sprite SpriteFor(string role)
        {
            if (!Enabled)
            {
                return null;
            }

            // Loading happens lazily on the first lookup while enabled, not at startup.
            EnsureLoaded();

            return _sprites.TryGetValue(role, out var sprite) ? sprite : null;
        }

        /// <summary>The metadata for an item id, or null.</summary>
        public static ManifestItem Item(string id)
        {
            // A null id is refused here because Dictionary.TryGetValue throws on a null key.
            if (!Enabled || id == null)
            {
                return null;
            }

            EnsureLoaded();

            return _items.TryGetValue(id, out var item) ? item : null;
        }

        /// <summary>The manifest entry a role's sprite was cut out of, or null.</summary>
        public static ManifestItem ItemForRole(string role)
        {
            // Same null guard as Item: the dictionary lookup would throw on null.
            if (!Enabled || role == null)
            {
                return null;
            }

            EnsureLoaded();

            return _roleItems.TryGetValue(role, out var item) ? item : null;
        }

        /// <summary>
        /// The picture an item names, read off its file and cached. Null when
        /// there is no such file or it does not load.
        /// </summary>
        public static Texture2D TextureFor(ManifestItem item)
        {
            if (item == null || item.id == null)
            {
                return null;
            }
            // The cache is not cleared by the Enabled check, only by Reset.
            if (_textures.TryGetValue(item.id, out var cached))
            {
                return cached;
            }

            var texture = LoadTexture(item);

            // Cached even when null: a picture that would not load once will
            // not load the next time either.
            _textures[item.id] = texture;

            return texture;
        }

        /// <summary>
        /// Forget everything: the next SpriteFor call looks again, and a
        /// window rebuilds if it cached a sprite.
        /// </summary>
        public static void Reset()
        {
            // All four caches are cleared together so no role keeps an item from a previous read.
            _sprites.Clear();
            _items.Clear();
            _textures.Clear();
            _roleItems.Clear();
            _loaded = false;
            // Bumped after clearing so a window seeing the new number finds empty caches.
            _generation++;
        }

        /// <summary>
        /// Whether a sprite is one of ours rather than Valheim's own art.
        /// </summary>
        public static bool IsOurs(Sprite sprite)
        {
            return sprite != null
                && sprite.name != null
                && sprite.name.StartsWith(SpriteNamePrefix, StringComparison.Ordinal);
        }

        /// <summary>
        /// Runs Load at most once per Reset; failures are logged, never thrown to the caller.
        /// </summary>
        private static void EnsureLoaded()
        {
            if (_loaded)
            {
                return;
            }

            // Marked loaded before Load so an exception does not cause a retry on every call.
            _loaded = true;

            try
            {
                Load();
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning(
                    "uo-art skin: could not read " + Folder + " (non-fatal, Valheim's own art stays). Reason: " + exception.Message);
            }

            // Logged on success and failure alike; zero roles means nothing is skinned.
            Plugin.Log.LogInfo("uo-art skin: " + _sprites.Count
                + " role(s) drawn from the IxtaLixOnline folder");
        }

        /// <summary>
        /// Reads manifest.json (the pictures) and skin.json (which picture each
        /// role uses). Nothing happens when either file is missing; a file of
        /// the wrong format is logged and skipped, and a role that fails is
        /// logged and left to Valheim's own art.
        /// </summary>
        private static void Load()
        {
            var manifest = Path.Combine(Folder, "manifest.json");
            var skin = Path.Combine(Folder, "skin.json");

            // Both files are needed; one alone is treated as no skin, silently.
            if (!File.Exists(manifest) || !File.Exists(skin))
            {
                return;
            }

            var listing = JsonConvert.DeserializeObject<ManifestFile>(File.ReadAllText(manifest));
            var choices = JsonConvert.DeserializeObject<SkinFile>(File.ReadAllText(skin));

            // Format is checked on both files, and null lists are rejected here so the loops below
            // need not check.
            if (listing == null || listing.format != SupportedFormat
                || choices == null || choices.format != SupportedFormat
                || listing.items == null || choices.roles == null)
            {
                Plugin.Log.LogWarning(
                    "uo-art skin: " + manifest + " and " + skin + " are not format "
                    + SupportedFormat + " files with items and roles (non-fatal, Valheim's own art stays).");
                return;
            }

            // Items are indexed before roles are read, because MakeSprite looks items up in
            // _items.
            foreach (var item in listing.items)
            {
                // Entries without an id cannot be keyed and are dropped.
                if (item != null && item.id != null)
                {
                    _items[item.id] = item;
                }
            }

            foreach (var pair in choices.roles)
            {
                // Roles not in DrawnRoles are ignored without logging.
                if (Array.IndexOf(DrawnRoles, pair.Key) < 0)
                {
                    continue;
                }

                // Each role is tried on its own so one bad role leaves the others drawn.
                try
                {
                    var sprite = MakeSprite(pair.Key, pair.Value);
                    if (sprite != null)
                    {
                        _sprites[pair.Key] = sprite;
                    }
                }
                catch (Exception exception)
                {
                    Plugin.Log.LogWarning(
                        "uo-art skin: role \"" + pair.Key + "\" could not be read (non-fatal, Valheim's own art stays for it). Reason: " + exception.Message);
                }
            }
        }

        private static Texture2D LoadTexture(ManifestItem item)
        {
            // A null file name is treated the same as a missing file.
            var path = item.file == null ? null : Path.Combine(Folder, item.file);
            if (path == null || !File.Exists(path))
            {
                Plugin.Log.LogWarning(
                    "uo-art skin: item \"" + item.id + "\" has no picture on disk (non-fatal, Valheim's own art stays for what it fills).");
                return null;
            }

            // The 2x2 size is a placeholder; LoadImage resizes the texture to the PNG's size.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
            {
                name = SpriteNamePrefix + item.id,
                hideFlags = HideFlags.HideAndDontSave
            };

            // Clamp, not repeat: nothing asks a picture to tile.
            texture.wrapMode = TextureWrapMode.Clamp;
            // Linear filtering: the pictures are scaled by amounts that are
            // rarely whole numbers, and nearest-neighbour would stair-step
            // their edges.
            texture.filterMode = FilterMode.Bilinear;

            // The loaded size must match the manifest exactly; a mismatch discards the texture,
            // because slices are checked against it.
            if (!LoadPng(texture, File.ReadAllBytes(path)) || texture.width != item.width || texture.height != item.height)
            {
                UnityEngine.Object.Destroy(texture);
                Plugin.Log.LogWarning(
                    "uo-art skin: picture \"" + item.file + "\" did not load at the size its manifest entry gives (non-fatal, Valheim's own art stays for what it fills).");
                return null;
            }

            return texture;
        }

        /// <summary>
        /// Returns null, after logging, when the role names an unknown item or its picture fails;
        /// the caller skips the role then.
        /// </summary>
        private static Sprite MakeSprite(string role, RoleEntry entry)
        {
            ManifestItem item;
            if (entry == null || entry.item == null || !_items.TryGetValue(entry.item, out item))
            {
                // skin.json names no item the manifest has: say which, and
                // draw Valheim's own art.
                Plugin.Log.LogWarning(
                    "uo-art skin: role \"" + role + "\" names no item in the manifest, so Valheim's own art stays for it.");
                return null;
            }

            var texture = TextureFor(item);
            if (texture == null)
            {
                return null;
            }

            // Recorded only after the texture loads, so ItemForRole returns null for a role whose
            // picture failed.
            _roleItems[role] = item;

            // The nine-slice border from skin.json. An all-zero border means
            // the whole picture stretches.
            var border = Vector4.zero;
            // A missing slice keeps the zero border and the picture stretches whole.
            if (entry.slice != null)
            {
                // skin.json gives left, top, right, bottom; IsInset reads the array in its own
                // index order, 0 through 3.
                if (IsInset(entry.slice, texture.width, texture.height))
                {
                    // Order: left, bottom, right, top - Sprite.border's own.
                    border = new Vector4(
                        entry.slice[0],
                        entry.slice[3],
                        entry.slice[2],
                        entry.slice[1]);
                }
                else
                {
                    // A slice that does not fit: say so, and draw the picture
                    // whole.
                    Plugin.Log.LogWarning(
                        "uo-art skin: the slice for \"" + role + "\" does not fit its picture, so the picture stretches whole.");
                }
            }

            // Full rect, centred pivot and 100 pixels per unit; FullRect is used because Tight
            // meshes do not suit nine-slicing.
            var sprite = Sprite.Create(
                texture,
                new Rect(0, 0, texture.width, texture.height),
                new Vector2(0.5f, 0.5f),
                100f,
                0,
                SpriteMeshType.FullRect,
                border);

            // The paper doll frame gets the picture prefix, so IsOurs returns false for it.
            sprite.name = (role == PaperdollFrame ? PictureNamePrefix : SpriteNamePrefix) + role;
            sprite.hideFlags = HideFlags.HideAndDontSave;

            return sprite;
        }

        /// <summary>
        /// False when neither LoadImage overload exists, which LoadTexture treats as a failed load.
        /// </summary>
        private static bool LoadPng(Texture2D texture, byte[] bytes)
        {
            if (LoadImageMethod == null)
            {
                return false;
            }

            // markNonReadable is passed false so the pixels stay readable; IxtalixTrim's
            // ClearMargin reads them with GetPixel.
            var arguments = LoadImageMethod.GetParameters().Length == 3
                ? new object[] { texture, bytes, false }
                : new object[] { texture, bytes };

            return (bool)LoadImageMethod.Invoke(null, arguments);
        }

        /// <summary>
        /// Slices are zero or more, and opposite sides must leave at least one pixel between them:
        /// on a 64-wide picture, left 30 + right 33 = 63 passes, 32 + 32 = 64 fails.
        /// </summary>
        private static bool IsInset(int[] slice, int width, int height)
        {
            // Any length other than four is rejected, so slice.Length bounds the indexing below.
            if (slice.Length != 4)
            {
                return false;
            }

            var left = slice[0];
            var bottom = slice[1];
            var right = slice[2];
            var top = slice[3];

            return left >= 0
                && bottom >= 0
                && right >= 0
                && top >= 0
                && left + right < width
                && bottom + top < height;
        }

        /// <summary>manifest.json: its format and the pictures it lists.</summary>
        public sealed class ManifestFile
        {
            /// <summary>
            /// Must equal SupportedFormat for the file to be used.
            /// </summary>
            public int format;
            public List<ManifestItem> items;
        }

        /// <summary>One entry of the manifest IxtaLixOnline writes.</summary>
        public sealed class ManifestItem
        {
            public string id;
            public string file;
            public int width;
            public int height;

            /// <summary>
            /// The map numbers for the picture, when the manifest carries them.
            /// </summary>
            public int facet;
            public int tiles_per_px;
            public int[] origin_tile;
            public int[] canvas_origin;
            public double metres_per_tile;
            public double[] world_origin_canvas;

            /// <summary>
            /// Where the picture sits in the world, when the manifest carries
            /// it: the seed (as a string, since it does not fit a JSON number),
            /// the rectangle it covers in metres, and its window and plaque.
            /// </summary>
            public string world_seed;
            public double[] world_min_m;
            public double[] world_max_m;
            public int[] window;
            public int[] plaque;
        }

        /// <summary>skin.json: its format and the picture each role uses.</summary>
        public sealed class SkinFile
        {
            public int format;
            /// <summary>
            /// Keys are role names; values may be null, which MakeSprite logs and skips.
            /// </summary>
            public Dictionary<string, RoleEntry> roles;
        }

        /// <summary>One role's choice: the manifest item and its nine-slice (left, top, right, bottom).</summary>
        public sealed class RoleEntry
        {
            public string item;
            public int[] slice;
        }
    }
}
