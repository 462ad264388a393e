using UnityEngine;

namespace VelriRen.ChatOverhaul
{
    /// <summary>
    /// One GIF as the KLIPY API describes it, carried as far as sharing it.
    /// </summary>
    internal sealed class GifResult
    {
        public string Slug;
        public string Title;
        /// <summary>KLIPY's small grid preview.</summary>
        public string ThumbUrl;
        /// <summary>KLIPY's larger preview.</summary>
        public string PreviewUrl;
        /// <summary>The address that gets shared.</summary>
        public string ShareUrl;

        /// <summary>
        /// Pixel size of the shared GIF, carried into the share payload. The self-check sends 90 by
        /// 90.
        /// </summary>
        public int ShareWidth;
        public int ShareHeight;
        public long ShareBytes;
    }
}
