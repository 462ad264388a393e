using System;

namespace VelriRen.ChatOverhaul
{
    internal sealed class EmoteSource
    {
        public string Name;
        public bool Gif;
        public int Priority;
        /// <summary>
        /// Returning null, or a null delegate, makes the emote silently skipped.
        /// </summary>
        public Func<byte[]> Load; // raw PNG or GIF bytes
    }
}
