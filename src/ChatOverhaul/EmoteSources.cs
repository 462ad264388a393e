/*
 * Builds the emoji library the chat can draw from by merging up to four sets into one
 * case-insensitive dictionary keyed by emote name. The sets are embedded PNG stills listed in an
 * embedded map file, embedded GIFs found by resource-name prefix, PNG and GIF files under the
 * config folder's emojipacks directory, and the entries of the server library. Gather adds them in
 * rising priority order, and Add keeps the entry with the higher priority number for each name. No
 * bytes are read while gathering: each entry carries a Load delegate that reads its bytes only
 * when called, and returns null when they cannot be had.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace VelriRen.ChatOverhaul
{
    /// <summary>
    /// Where the emoji library comes from, in priority order. Later sources override earlier ones by name:
    ///   0. Embedded Twemoji.
    ///   1. Embedded GIF emotes.
    ///   2. Local packs in the config folder's emojipacks directory.
    ///   3. Server library.
    /// </summary>
    internal static class EmoteSources
    {
        /// <summary>
        /// Joined with a map value and ".png" to form the resource name of a still, so a map line
        /// whose value is "x" points at "VelriRen.EmojiAssets.twemoji.x.png".
        /// </summary>
        private const string TwemojiPrefix = "VelriRen.EmojiAssets.twemoji.";
        private const string AnimPrefix = "VelriRen.EmojiAssets.anim.";
        /// <summary>
        /// Its presence in the assembly is what decides whether any embedded emoji are added at
        /// all; the GIF scan also depends on it.
        /// </summary>
        private const string MapResource = "VelriRen.EmojiAssets.emojimap.txt";
        private static readonly BepInEx.Logging.ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("VikingOS.Emotes");

        public static List<EmoteSource> Gather()
        {
            // Case-insensitive keys mean "Smile" and "smile" from different sources compete for
            // the same slot.
            Dictionary<string, EmoteSource> byName = new Dictionary<string, EmoteSource>(StringComparer.OrdinalIgnoreCase);
            // A missing config entry counts as enabled, so embedded emoji are included until the
            // setting exists and is false.
            if (Configuration.ConfigManager.embeddedEmoji == null || Configuration.ConfigManager.embeddedEmoji.Value)
            {
                AddEmbedded(byName);
            }
            AddLocalPacks(byName);
            // AddServer has no try/catch of its own, so an exception from the server library
            // leaves Gather without a result.
            AddServer(byName);
            return new List<EmoteSource>(byName.Values);
        }

        private static void Add(Dictionary<string, EmoteSource> byName, EmoteSource source)
        {
            EmoteSource existing;
            // Replacement needs a strictly higher priority, so between two entries of equal
            // priority the first one added stays.
            if (!byName.TryGetValue(source.Name, out existing) || existing.Priority < source.Priority)
            {
                byName[source.Name] = source;
            }
        }

        private static void AddEmbedded(Dictionary<string, EmoteSource> byName)
        {
            try
            {
                Assembly assembly = typeof(EmoteSources).Assembly;
                // Read before the existence check below; with no map stream it simply comes back
                // empty.
                Dictionary<string, string> map = ReadMap(assembly);
                // A set of resource names makes each lookup in both loops a hash check instead of
                // a scan of the manifest.
                HashSet<string> resources = new HashSet<string>(assembly.GetManifestResourceNames(), StringComparer.Ordinal);
                if (!resources.Contains(MapResource))
                {
                    Diagnostics.Health("Embedded emoji", false,
                        "no embedded resource is named '" + MapResource + "', so the built-in emoji library is empty. "
                        + "The resource names come from RootNamespace in the .csproj (still 'VelriRen' by design) - if that was changed, "
                        + "EmoteSources' prefix constants must change with it.");
                    return;
                }
                foreach (KeyValuePair<string, string> pair in map)
                {
                    string resource = TwemojiPrefix + pair.Value + ".png";
                    // Map entries whose PNG was not embedded are skipped silently rather than
                    // added with a Load that would return null.
                    if (!resources.Contains(resource))
                    {
                        continue;
                    }
                    // The foreach pair is a fresh variable each pass, so each lambda captures its
                    // own resource name.
                    Add(byName, new EmoteSource { Name = pair.Key, Gif = false, Priority = 0, Load = () => ReadResource(assembly, resource) });
                }
                foreach (string resource in resources)
                {
                    // Both prefix and suffix are compared ordinally, so a ".GIF" resource is not
                    // picked up.
                    if (!resource.StartsWith(AnimPrefix, StringComparison.Ordinal) || !resource.EndsWith(".gif", StringComparison.Ordinal))
                    {
                        continue;
                    }
                    // Strips the prefix and the four characters of ".gif", so
                    // "VelriRen.EmojiAssets.anim.wave.gif" becomes "wave".
                    string name = resource.Substring(AnimPrefix.Length, resource.Length - AnimPrefix.Length - 4);
                    // Copied into a loop-local so that each deferred Load reads its own resource
                    // name.
                    string captured = resource;
                    Add(byName, new EmoteSource { Name = name, Gif = true, Priority = 1, Load = () => ReadResource(assembly, captured) });
                }
            }
            catch (Exception error)
            {
                Log.LogError("reading the embedded emoji library failed (non-fatal, embedded emojis unavailable). Reason: " + error);
            }
        }

        private static Dictionary<string, string> ReadMap(Assembly assembly)
        {
            Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            using (Stream stream = assembly.GetManifestResourceStream(MapResource))
            {
                if (stream == null)
                {
                    return map;
                }
                using (StreamReader reader = new StreamReader(stream))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        // Each line is "name value", split at the first space; any further spaces
                        // stay in the value.
                        int space = line.IndexOf(' ');
                        // Skips lines with no space, a leading space (empty name) or a space as
                        // the last character (empty value); a later line for the same name
                        // overwrites an earlier one.
                        if (space <= 0 || space >= line.Length - 1)
                        {
                            continue;
                        }
                        map[line.Substring(0, space)] = line.Substring(space + 1);
                    }
                }
            }
            return map;
        }

        private static byte[] ReadResource(Assembly assembly, string name)
        {
            using (Stream stream = assembly.GetManifestResourceStream(name))
            {
                if (stream == null)
                {
                    return null;
                }
                // Sized from the stream length up front, which requires the resource stream to
                // report its length.
                byte[] data = new byte[stream.Length];
                int offset = 0;
                // Read may return fewer bytes than asked, so it loops until the buffer is full or
                // the stream stops giving data.
                while (offset < data.Length)
                {
                    int read = stream.Read(data, offset, data.Length - offset);
                    if (read <= 0)
                    {
                        break;
                    }
                    offset += read;
                }
                // A short read yields null rather than a truncated image, matching the
                // missing-resource case.
                return offset == data.Length ? data : null;
            }
        }

        private static void AddLocalPacks(Dictionary<string, EmoteSource> byName)
        {
            try
            {
                string path = ModPaths.InConfigDir("emojipacks");
                if (!Directory.Exists(path))
                {
                    return;
                }
                // Subfolders are searched too, so two files with the same name in different
                // folders compete, and the first one enumerated wins at equal priority.
                foreach (string file in Directory.GetFiles(path, "*.*", SearchOption.AllDirectories))
                {
                    // Lowercased so ".PNG" and ".Gif" files are accepted as well.
                    string extension = Path.GetExtension(file).ToLowerInvariant();
                    if (extension != ".png" && extension != ".gif")
                    {
                        continue;
                    }
                    string captured = file;
                    Add(byName, new EmoteSource
                    {
                        Name = Path.GetFileNameWithoutExtension(file).ToLowerInvariant(),
                        Gif = extension == ".gif",
                        Priority = 2,
                        Load = () =>
                        {
                            // The file is read only when Load runs; a file deleted or locked since
                            // the scan gives null instead of an exception.
                            try { return File.ReadAllBytes(captured); }
                            catch { return null; }
                        }
                    });
                }
            }
            catch (Exception error)
            {
                Log.LogError("scanning emojipacks failed (non-fatal, local packs unavailable). Reason: " + error);
            }
        }

        private static void AddServer(Dictionary<string, EmoteSource> byName)
        {
            foreach (SharedNet.BlobLibrary.Entry entry in EmoteLibrary.Library.Entries())
            {
                // Copied so each Load reads the bytes of its own entry from the library when
                // called.
                SharedNet.BlobLibrary.Entry captured = entry;
                Add(byName, new EmoteSource
                {
                    Name = entry.Name,
                    Gif = entry.Kind == SharedNet.BlobLibrary.BlobKind.Gif,
                    Priority = 3,
                    Load = () => EmoteLibrary.Library.TryReadBytes(captured)
                });
            }
        }
    }
}
