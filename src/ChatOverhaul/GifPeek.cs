using VelriRen.Configuration;
using UnityEngine;

namespace VelriRen.ChatOverhaul
{
    /// <summary>
    /// Briefly shows the stickers that arrive in chat, one after another, as
    /// an animation above the chat.
    ///
    /// <para>Auto-show is a client preference and affects nobody else.</para>
    /// </summary>
    internal static class GifPeek
    {
        /// <summary>How long one sticker is shown before the next.</summary>
        private const float ShowSeconds = 7f;
        /// <summary>Minimum time before a second sticker cuts the first off.</summary>
        private const float MinShowSeconds = 2.5f;
        /// <summary>After this, a sticker still loading is given up on.</summary>
        private const float GiveUpSeconds = 12f;
        /// <summary>
        /// Passed to MediaPopup.DrawAbove as the size cap.
        /// </summary>
        private const float MaxSide = 320f;

        private static GifShareEntry _current;
        private static GifShareEntry _next;
        private static float _arrivedAt;
        /// <summary>
        /// 0 also means the asset has not yet been shown, so the first Draw while Ready restarts
        /// the animation.
        /// </summary>
        private static float _shownAt;   // 0 until Draw has the asset in hand

        private static bool Wanted
        {
            get
            {
                // A null setting counts as enabled.
                return ChatFeatures.Enabled && GifSearch.AllowedByServer
                    && (ConfigManager.gifShowShared == null || ConfigManager.gifShowShared.Value)
                    && (ConfigManager.gifAutoShow == null || ConfigManager.gifAutoShow.Value);
            }
        }

        /// <summary>
        /// Called for an incoming sticker.  A sticker that arrives mid-show
        /// queues behind the current one and replaces any earlier one waiting.
        /// </summary>
        public static void Notify(GifShareEntry entry)
        {
            if (entry == null || !Wanted)
            {
                return;
            }
            // Requested at once, so the download starts before the sticker is drawn.
            GifMedia.Request(entry.Url, true);
            if (_current == null)
            {
                Begin(entry);
            }
            else
            {
                // Only one sticker waits; a newer one replaces the waiting one and is never queued
                // behind it.
                _next = entry;
            }
        }

        private static void Begin(GifShareEntry entry)
        {
            _current = entry;
            _next = null;
            _arrivedAt = Time.unscaledTime;
            _shownAt = 0f;
        }

        public static void Clear()
        {
            _current = null;
            _next = null;
            _shownAt = 0f;
        }

        /// <summary>Draws the pending sticker above <paramref name="anchor"/>.</summary>
        public static void Draw(Rect anchor)
        {
            if (_current == null)
            {
                return;
            }
            float now = Time.unscaledTime;
            // Checked on every draw, so turning the feature off mid-show clears both the current
            // and the waiting sticker.
            if (!Wanted)
            {
                Clear();
                return;
            }
            // Requested every frame, which keeps LastUsed fresh so the asset is not evicted while
            // it is shown.
            GifAsset asset = GifMedia.Request(_current.Url, true);
            // A failure, or loading past GiveUpSeconds since arrival, skips to the waiting
            // sticker.  The give-up clock starts when the sticker arrives, not when it is first
            // shown.
            if (asset.State == GifAssetState.Failed
                || (asset.State == GifAssetState.Loading && now - _arrivedAt > GiveUpSeconds))
            {
                Advance();
                return;
            }
            if (asset.State != GifAssetState.Ready)
            {
                return;
            }
            if (_shownAt <= 0f)
            {
                _shownAt = now;
                // Start on frame 0, not on whatever frame the asset was on.
                asset.Restart();
            }
            // A waiting sticker cuts the current one off once it has been
            // shown for MinShowSeconds.
            if (_next != null && now - _shownAt >= MinShowSeconds)
            {
                Advance();
                return;
            }
            if (now - _shownAt >= ShowSeconds)
            {
                Advance();
                return;
            }
            MediaPopup.DrawAbove(asset, anchor, MaxSide);
        }

        /// <summary>
        /// The waiting sticker becomes the current one, or the display empties when none is
        /// waiting.
        /// </summary>
        private static void Advance()
        {
            GifShareEntry next = _next;
            _current = null;
            _shownAt = 0f;
            if (next != null)
            {
                Begin(next);
            }
        }
    }
}
