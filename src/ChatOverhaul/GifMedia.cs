using System;
using System.Collections.Generic;
using System.Threading;
using BepInEx.Logging;
using SharedMedia;
using UnityEngine;

namespace VelriRen.ChatOverhaul
{
    /// <summary>
    /// One picture somebody will show: a search thumb, a panel preview, or a
    /// sticker's animation.  It is owned by <see cref="GifMedia"/>, not by
    /// whoever asked for it, so two cards that want the same GIF share one
    /// download and one decode.
    /// </summary>
    internal sealed class GifAsset
    {
        /// <summary>
        /// The key in GifMedia's cache; GifMedia sets it to the URL after TryMedia.
        /// </summary>
        public string Url;
        public GifAssetState State;
        public string Error;
        public Texture2D[] Frames;   // 1 entry for a still, many for an animation
        public float[] Delays;       // seconds, one per frame
        public int Width;
        public int Height;
        public long Bytes;
        public string Credit;
        /// <summary>
        /// Set on every Request, and on failure, so eviction ages assets from their last use.
        /// </summary>
        public float LastUsed;       // Time.unscaledTime, for eviction
        private int _index;
        private float _clock;

        /// <summary>
        /// A still has a single frame, so Advance does nothing for it.
        /// </summary>
        public bool Animated { get { return Frames != null && Frames.Length > 1; } }

        /// <summary>The frame to draw right now.  Always valid once Ready.</summary>
        public Texture2D Current
        {
            get
            {
                if (Frames == null || Frames.Length == 0)
                {
                    return null;
                }
                // Clamped so that a stale _index can never read outside the array.
                return Frames[Mathf.Clamp(_index, 0, Frames.Length - 1)];
            }
        }

        /// <summary>
        /// Advances the animation clock.  It is idempotent within a frame, so
        /// an asset that shows in two places at once does not run at double
        /// speed.
        /// </summary>
        public void Advance()
        {
            // _advancedOnFrame starts at -1, so the first call always advances.
            if (!Animated || Time.frameCount == _advancedOnFrame)
            {
                return;
            }
            _advancedOnFrame = Time.frameCount;
            _clock += Time.unscaledDeltaTime;
            // The guard allows at most one full loop of frames per call, so a long stall cannot
            // spin here.  Delays are at least 0.02s (BuildTextures), so each step takes time off
            // the clock.
            for (int guard = 0; guard < Frames.Length && _clock >= Delays[_index]; guard++)
            {
                _clock -= Delays[_index];
                _index = (_index + 1) % Frames.Length;
            }
            // After a long stall, the time left over is thrown away so playback does not race to
            // catch up.
            if (_clock > 1f)
            {
                _clock = 0f;
            }
        }

        public void Restart()
        {
            _index = 0;
            _clock = 0f;
        }

        /// <summary>
        /// Releases the decoded pixels.  It is called when the cache drops the
        /// asset.
        /// </summary>
        public void Destroy()
        {
            if (Frames != null)
            {
                foreach (Texture2D frame in Frames)
                {
                    if (frame != null)
                    {
                        UnityEngine.Object.Destroy(frame);
                    }
                }
            }
            Frames = null;
            Delays = null;
            // Marked Failed so anyone still holding the asset stops drawing it.  It is no longer
            // in the cache, so a new Request builds a new asset.
            State = GifAssetState.Failed;
        }

        /// <summary>
        /// The Time.frameCount of the last Advance.
        /// </summary>
        private int _advancedOnFrame = -1;
    }

    /// <summary>
    /// Downloads and decodes the pictures behind search results, previews and
    /// shared stickers.  Decoding runs on a worker thread and uses no
    /// coroutine.  The SharedMedia library owns the GIF format.
    /// </summary>
    internal static class GifMedia
    {
        /// <summary>The largest GIF download accepted for an animation.</summary>
        private const long MaxAnimationBytes = 2000000;
        /// <summary>
        /// The download cap for a still jpg.
        /// </summary>
        private const long MaxStillBytes = 250000;
        /// <summary>
        /// Decoded-frame budget.  Past it, the least recently used assets that
        /// have been idle for at least <see cref="MinIdleToEvict"/> are dropped.
        /// They decode again if they come back.
        /// </summary>
        private const long BudgetBytes = 64L * 1024 * 1024;
        /// <summary>
        /// In-flight downloads in total; animations also count toward MaxParallelAnimations.
        /// </summary>
        private const int MaxParallel = 6;
        /// <summary>
        /// Animations are held to fewer downloads because they are larger and are decoded on a
        /// worker.
        /// </summary>
        private const int MaxParallelAnimations = 2;
        /// <summary>
        /// Texture uploads on the main thread per Pump.  Each one is a small
        /// copy, so a 100-frame sticker is not paid for in one frame.
        /// </summary>
        private const int TexturesPerPump = 6;
        /// <summary>
        /// A ready asset unused for this long is dropped, even when under budget.
        /// </summary>
        private const float IdleSeconds = 90f;
        /// <summary>
        /// Under budget pressure, an asset used within the last few seconds is kept, so a picture
        /// on screen is not dropped.
        /// </summary>
        private const float MinIdleToEvict = 3f;
        /// <summary>
        /// A failed entry is forgotten after this long rather than cached for
        /// the session.
        /// </summary>
        private const float FailedRetrySeconds = 15f;

        private static readonly ManualLogSource Log = global::BepInEx.Logging.Logger.CreateLogSource("VikingOS.Gif");
        private static readonly Dictionary<string, GifAsset> _assets = new Dictionary<string, GifAsset>();
        private static readonly Queue<GifAsset> _queue = new Queue<GifAsset>();
        private static readonly object _lock = new object();
        private static readonly Queue<Decoded> _decoded = new Queue<Decoded>();
        private static readonly List<Building> _building = new List<Building>();
        /// <summary>
        /// A shared failure returned for rejected URLs.  It is never added to _assets, so it is
        /// never evicted or retried.
        /// </summary>
        private static readonly GifAsset Rejected = new GifAsset
        {
            State = GifAssetState.Failed, Error = "address not allowed",
        };
        private static int _downloading;
        private static int _downloadingAnimations;
        /// <summary>
        /// Whether each still-loading asset wants a GIF animation.  Entries are removed on ready,
        /// on failure and on removal.
        /// </summary>
        private static readonly Dictionary<GifAsset, bool> _animation = new Dictionary<GifAsset, bool>();
        private static float _nextEvict;

        public static int Count { get { return _assets.Count; } }

        /// <summary>
        /// Asks for a picture and starts the work if nobody has.  The asset is
        /// returned at once and stays Loading until it can be drawn.  Assets
        /// are cached by URL until <see cref="Evict"/> releases them.
        /// </summary>
        public static GifAsset Request(string url, bool animation)
        {
            GifAsset active;
            // The fast path looks up the raw URL.  It only hits when the raw URL equals the value
            // TryMedia gave for it, because the cache is keyed by that value.
            if (url != null && _assets.TryGetValue(url, out active))
            {
                active.LastUsed = Time.unscaledTime;
                return active;
            }
            string media;
            // The extension follows the kind requested, so a still request for a .gif URL is
            // rejected.
            if (!GifUrlGuard.TryMedia(url, animation ? ".gif" : ".jpg", out media))
            {
                return Rejected;
            }
            // Looked up a second time under the value TryMedia gave, so different raw forms of one
            // URL share a single asset.
            if (_assets.TryGetValue(media, out GifAsset asset))
            {
                asset.LastUsed = Time.unscaledTime;
                return asset;
            }
            asset = new GifAsset
            {
                Url = media,
                State = GifAssetState.Loading,
                Credit = GifKlipy.Credit,
                LastUsed = Time.unscaledTime,
            };
            _assets[media] = asset;
            _animation[asset] = animation;
            // Only queued here; the download starts on the next Pump.
            _queue.Enqueue(asset);
            return asset;
        }

        private static void Fail(GifAsset asset, string error)
        {
            asset.State = GifAssetState.Failed;
            asset.Error = error;
            asset.LastUsed = Time.unscaledTime;
            _animation.Remove(asset);
            // LastUsed is refreshed so that FailedRetrySeconds counts from the failure.
            Diagnostics.Trace(() => "gif: " + asset.Url + " failed (" + error + ").");
        }

        /// <summary>
        /// Starts queued downloads, takes in decoded results, uploads textures
        /// and evicts what is no longer needed.
        /// </summary>
        public static void Pump()
        {
            // Nothing to do.  This skips the try block and the eviction scan.
            if (_assets.Count == 0 && _queue.Count == 0)
            {
                return;
            }
            try
            {
                // The order lets downloads start before decoded results are taken in, then upload,
                // then evict, all in one frame.
                StartDownloads();
                DrainDecoded();
                BuildTextures();
                Evict();
            }
            catch (Exception e)
            {
                // Nothing in here may take the frame loop down; a sticker that
                // did not load is a sticker that did not load.
                Log.LogError("gif media pump failed (non-fatal). Reason: " + e);
            }
        }

        private static void StartDownloads()
        {
            // Each asset is looked at once per call.  Animations put back at the end of the queue
            // cannot make this loop forever.
            int scan = _queue.Count;
            while (scan-- > 0 && _queue.Count > 0 && _downloading < MaxParallel)
            {
                GifAsset asset = _queue.Dequeue();
                // Entries that were evicted, failed or replaced since they were queued are dropped
                // without a download.
                if (asset.State != GifAssetState.Loading
                    || !_assets.TryGetValue(asset.Url, out GifAsset active)
                    || !ReferenceEquals(active, asset))
                {
                    continue;
                }
                bool animation = _animation.TryGetValue(asset, out bool wantsAnimation)
                    && wantsAnimation;
                if (animation && _downloadingAnimations >= MaxParallelAnimations)
                {
                    // An animation over its limit goes to the back, and later stills can still
                    // start.
                    _queue.Enqueue(asset);
                    continue;
                }
                _downloading++;
                if (animation)
                {
                    _downloadingAnimations++;
                }
                // A local captured by the closure, so the callback always sees this asset.
                GifAsset captured = asset;
                GifHttp.Get(asset.Url, animation ? MaxAnimationBytes : MaxStillBytes,
                    (bytes, error) =>
                    {
                        // The counters are updated without a lock, which assumes GifHttp calls
                        // back on the main thread.
                        _downloading--;
                        if (animation)
                        {
                            _downloadingAnimations--;
                        }
                        OnDownloaded(captured, animation, bytes, error);
                    }, false);
            }
        }

        private static void OnDownloaded(GifAsset asset, bool animation, byte[] bytes, string error)
        {
            // A stale download is ignored if its asset was evicted, replaced or already settled.
            if (!_assets.TryGetValue(asset.Url, out GifAsset active) || !ReferenceEquals(active, asset)
                || asset.State != GifAssetState.Loading)
            {
                return;
            }
            if (error != null || bytes == null)
            {
                Fail(asset, error ?? "no data");
                return;
            }
            if (!animation)
            {
                LoadStill(asset, bytes);
                return;
            }
            // Decoding runs on the thread pool.  The result comes back through _decoded under
            // _lock and is taken in by DrainDecoded on the main thread.
            ThreadPool.QueueUserWorkItem(_ => DecodeWorker(asset, bytes));
        }

        private static void LoadStill(GifAsset asset, byte[] bytes)
        {
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
            {
                hideFlags = HideFlags.DontSave,
            };
            if (!EmoteRenderer.LoadImage(texture, bytes))
            {
                UnityEngine.Object.Destroy(texture);
                Fail(asset, "not a picture we can read");
                return;
            }
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            asset.Frames = new[] { texture };
            asset.Delays = new[] { 1f };
            asset.Width = texture.width;
            asset.Height = texture.height;
            // Counted as 4 bytes per pixel (RGBA32); e.g. 200x150 counts as 120,000 bytes toward
            // the budget.
            asset.Bytes = (long)texture.width * texture.height * 4;
            asset.State = GifAssetState.Ready;
            _animation.Remove(asset);
        }

        /// <summary>
        /// Runs off the main thread, so it may touch only its own data and the locked _decoded
        /// queue, never Unity objects.
        /// </summary>
        private static void DecodeWorker(GifAsset asset, byte[] bytes)
        {
            Decoded decoded = new Decoded { Asset = asset };
            try
            {
                if (GifDecoder.TryDecode(bytes, out int width, out int height,
                        out List<GifDecoder.Frame> frames)
                    && frames != null && frames.Count > 0)
                {
                    // Unity's bottom-left origin, as the emote path does.
                    foreach (GifDecoder.Frame frame in frames)
                    {
                        EmoteRenderer.FlipRows(frame.Pixels, width, height);
                    }
                    decoded.Width = width;
                    decoded.Height = height;
                    decoded.Frames = frames;
                }
            }
            catch (Exception)
            {
                // Malformed, oversized or hostile bytes are simply not a GIF.
                decoded.Frames = null;
            }
            // Always enqueued, even on failure, so the main thread settles the asset either way.
            lock (_lock)
            {
                _decoded.Enqueue(decoded);
            }
        }

        private static void DrainDecoded()
        {
            while (true)
            {
                Decoded decoded;
                // The lock is held only for the dequeue, never while the asset is handled.
                lock (_lock)
                {
                    if (_decoded.Count == 0)
                    {
                        break;
                    }
                    decoded = _decoded.Dequeue();
                }
                GifAsset asset = decoded.Asset;
                if (!_assets.TryGetValue(asset.Url, out GifAsset active)
                    || !ReferenceEquals(active, asset)
                    || asset.State != GifAssetState.Loading)
                {
                    // Abandoned while off-thread; its pixels are simply dropped, since no texture
                    // was made yet.
                    continue;   // abandoned while it was off-thread
                }
                if (decoded.Frames == null)
                {
                    Fail(asset, "not a GIF we can read");
                    continue;
                }
                _building.Add(new Building
                {
                    Asset = asset,
                    Source = decoded,
                    Textures = new Texture2D[decoded.Frames.Count],
                });
            }
        }

        private static void BuildTextures()
        {
            // One budget is shared by all jobs.  An unfinished job keeps its place and resumes
            // from Next on a later Pump.
            for (int budget = TexturesPerPump, i = 0; i < _building.Count && budget > 0; i++)
            {
                Building job = _building[i];
                if (!_assets.TryGetValue(job.Asset.Url, out GifAsset active)
                    || !ReferenceEquals(active, job.Asset))
                {
                    // The asset was evicted or replaced mid-build, so the textures made so far are
                    // freed.
                    DestroyAll(job.Textures);
                    _building.RemoveAt(i--);
                    continue;
                }
                Decoded src = job.Source;
                // The budget is decremented only when a frame is actually built.
                while (job.Next < src.Frames.Count && budget-- > 0)
                {
                    Texture2D texture = new Texture2D(src.Width, src.Height, TextureFormat.RGBA32, false)
                    {
                        hideFlags = HideFlags.DontSave,
                    };
                    texture.filterMode = FilterMode.Bilinear;
                    texture.wrapMode = TextureWrapMode.Clamp;
                    // Rows are already flipped on the worker; this is the only
                    // main-thread cost a frame pays, and there are at most a few
                    // of these per Pump.
                    texture.SetPixels32(src.Frames[job.Next].Pixels);
                    // Apply(false, true): the CPU copy goes and the GPU copy
                    // stays, so no frame is held in memory twice.
                    texture.Apply(false, true);
                    job.Textures[job.Next++] = texture;
                }
                // Not done yet; State stays Loading until every frame is uploaded.
                if (job.Next < src.Frames.Count)
                {
                    continue;
                }
                float[] delays = new float[src.Frames.Count];
                for (int d = 0; d < delays.Length; d++)
                {
                    // Delays are floored at 0.02s, so a frame delay of 0 cannot make Advance spin.
                    delays[d] = Mathf.Max(0.02f, src.Frames[d].DelaySeconds);
                }
                job.Asset.Frames = job.Textures;
                job.Asset.Delays = delays;
                job.Asset.Width = src.Width;
                job.Asset.Height = src.Height;
                // e.g. 100 frames at 200x150 count as 12,000,000 bytes toward the 64 MiB budget.
                job.Asset.Bytes = (long)src.Width * src.Height * 4 * src.Frames.Count;
                job.Asset.State = GifAssetState.Ready;
                _animation.Remove(job.Asset);
                Diagnostics.Trace(() => "gif: " + job.Asset.Url + " ready, " + src.Width + "x"
                    + src.Height + ", " + src.Frames.Count + " frame(s), "
                    + job.Asset.Bytes / 1024 + " KB.");
                // i-- offsets the removal, so the next job is not skipped.
                _building.RemoveAt(i--);
            }
        }

        /// <summary>
        /// Drops a ready asset that has not been used within
        /// <see cref="IdleSeconds"/> and a failure older than
        /// <see cref="FailedRetrySeconds"/>.  While the pixel budget is still
        /// over, it also drops the least recently used ready assets.  A
        /// dropped picture restarts from frame 0 when it is requested again.
        /// </summary>
        private static void Evict()
        {
            float now = Time.unscaledTime;
            // Throttled to a full scan about once a second.
            if (now < _nextEvict)
            {
                return;
            }
            _nextEvict = now + 1f;
            long total = 0;
            List<GifAsset> drop = null;
            foreach (GifAsset asset in _assets.Values)
            {
                // Only Ready assets count toward the budget; Loading and Failed hold no frames.
                if (asset.State == GifAssetState.Ready)
                {
                    total += asset.Bytes;
                }
                bool idleReady = asset.State == GifAssetState.Ready
                    && now - asset.LastUsed > IdleSeconds;
                bool staleFailure = asset.State == GifAssetState.Failed
                    && now - asset.LastUsed > FailedRetrySeconds;
                if (idleReady || staleFailure)
                {
                    (drop ?? (drop = new List<GifAsset>())).Add(asset);
                }
            }
            if (total > BudgetBytes)
            {
                // least recently used first, until under budget
                List<GifAsset> order = new List<GifAsset>();
                foreach (GifAsset asset in _assets.Values)
                {
                    if (asset.State == GifAssetState.Ready
                        && now - asset.LastUsed > MinIdleToEvict)
                    {
                        order.Add(asset);
                    }
                }
                order.Sort((a, b) => a.LastUsed.CompareTo(b.LastUsed));
                foreach (GifAsset asset in order)
                {
                    if (total <= BudgetBytes)
                    {
                        break;
                    }
                    total -= asset.Bytes;
                    (drop ?? (drop = new List<GifAsset>())).Add(asset);
                }
            }
            if (drop == null)
            {
                return;
            }
            // Removal is put off until after the scan, because _assets cannot change during a
            // foreach.
            foreach (GifAsset asset in drop)
            {
                Remove(asset);
            }
        }

        private static void Remove(GifAsset asset)
        {
            if (asset.Url != null)
            {
                _assets.Remove(asset.Url);
            }
            _animation.Remove(asset);
            // The asset is dropped from the cache before it is marked Failed, so anyone who still
            // holds it stops drawing it, and a new Request builds a fresh asset.
            asset.Destroy();
        }

        private static void DestroyAll(Texture2D[] textures)
        {
            if (textures == null)
            {
                return;
            }
            foreach (Texture2D texture in textures)
            {
                if (texture != null)
                {
                    UnityEngine.Object.Destroy(texture);
                }
            }
        }

        /// <summary>Forgets everything.</summary>
        public static void Clear()
        {
            // Copied first, because Remove changes _assets during the loop.
            foreach (GifAsset asset in new List<GifAsset>(_assets.Values))
            {
                Remove(asset);
            }
            foreach (Building building in _building)
            {
                DestroyAll(building.Textures);
            }
            _building.Clear();
            _queue.Clear();
            _animation.Clear();
            lock (_lock)
            {
                // Workers still running may enqueue after this.  DrainDecoded then drops those
                // results, because their assets are no longer in _assets.
                _decoded.Clear();
            }
        }

        private sealed class Decoded
        {
            public GifAsset Asset;
            public int Width;
            public int Height;
            public List<GifDecoder.Frame> Frames;
        }

        private sealed class Building
        {
            public GifAsset Asset;
            public Decoded Source;
            public Texture2D[] Textures;
            public int Next;
        }
    }
}
