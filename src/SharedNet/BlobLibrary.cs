/*
 * Serves a capped set of small PNG (and optionally GIF) images from a server folder and lets
 * clients download them in chunks over routed RPCs, caching each file under a truncated SHA-1 of
 * its bytes. On the server, ScanServerPack validates the folder into _serverBlobs and
 * _packEntries, and Publish serializes those entries into a versioned base64 catalogue carried by
 * a synced string. Clients decode that catalogue lazily in EnsureDecoded, and a once-a-second
 * coroutine pump asks for missing blobs. RPC_Chunk reassembles the replies, and Complete checks
 * the hash and image header before writing to the cache. OnSessionStart registers the RPCs and
 * starts the pump, and OnSessionEnd wipes the per-session state; most failures are logged and
 * swallowed so the feature idles instead of throwing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace SharedNet
{
    /// <summary>
    /// A read-only library of small image blobs (PNG, and GIF when the limits
    /// allow it) that the SERVER hosts from a folder and CONNECTED PLAYERS fetch
    /// in chunks and cache under their content hash.
    ///
    /// Mod-agnostic by construction - the caller supplies the name, the RPC
    /// prefix, the synced catalogue value, the folders, the limits, the
    /// coroutine host and the logging.
    /// </summary>
    public sealed class BlobLibrary
    {
        /// <summary>
        /// Written into the catalogue as one byte, so these numeric values are part of the wire
        /// format that clients decode.
        /// </summary>
        public enum BlobKind : byte
        {
            Png = 0,
            Gif = 1,
        }

        /// <summary>
        /// One catalogue record: built on the server from a validated file, or decoded on the
        /// client; Length is the byte count of the bytes actually served, which may be a shrunk
        /// copy.
        /// </summary>
        public sealed class Entry
        {
            public string Name;
            public string Hash;
            public BlobKind Kind;
            public int Width;
            public int Height;
            public int Length;
        }

        /// <summary>
        /// Each side applies its own instance: the server when registering files, the client when
        /// deciding to request and when accepting chunks and finished blobs.
        /// </summary>
        public sealed class Limits
        {
            /// <summary>
            /// Gates both scanning *.gif files and recognising GIF headers in Identify and
            /// Complete.
            /// </summary>
            public bool AcceptGif;
            // Given the path and bytes of an oversized file, returns smaller
            // bytes that fit, or null.
            public Func<string, byte[], byte[]> OversizeRewriter;
            /// <summary>
            /// With 32 KB chunks this default lets a client accept at most 96*1024/32768 + 1 = 4
            /// chunks per blob.
            /// </summary>
            public int MaxBytes = 96 * 1024;
            public int MaxWidth = 256;
            public int MaxHeight = 256;
            /// <summary>
            /// Counts only files that registered successfully, taken in case-insensitive name
            /// order.
            /// </summary>
            public int MaxCount = 64;
        }

        private readonly string _name;
        private readonly string _fetchRpc;
        private readonly string _chunkRpc;
        private readonly string _reloadRpc;
        private readonly string _reloadReplyRpc;
        /// <summary>
        /// Server writes it in Publish and clients read it in EnsureDecoded; an empty string means
        /// nothing is offered.
        /// </summary>
        private readonly ServerSync.CustomSyncedValue<string> _catalogue;
        /// <summary>
        /// A function, so the folder path is re-evaluated on every scan.
        /// </summary>
        private readonly Func<string> _packFolder;
        /// <summary>
        /// Holds downloaded blobs as &lt;hash&gt;.bin and the server's shrunk copies as
        /// pack-&lt;hash&gt;.bin.
        /// </summary>
        private readonly string _cacheDir;
        private readonly Limits _limits;
        private readonly Func<bool> _sharingEnabled;
        private readonly Func<MonoBehaviour> _host;
        private readonly Action<string> _logInfo;
        private readonly Action<string> _logWarning;
        private readonly Action<string> _logError;

        /// <summary>
        /// Client view of the catalogue keyed by name ignoring case; a later record with the same
        /// name overwrites an earlier one.
        /// </summary>
        private readonly Dictionary<string, Entry> _decoded =
            new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Catalogue string last decoded; reset to null at session end so the next decode runs even
        /// for an empty catalogue.
        /// </summary>
        private string _decodedFrom;

        /// <summary>
        /// Not cleared by ScanServerPack, so entries for files since removed survive a scan unless
        /// the caller clears first, as Reload does.
        /// </summary>
        private readonly List<Entry> _packEntries = new List<Entry>();
        /// <summary>
        /// The stored path is either the pack file itself or its shrunk copy in the cache folder.
        /// </summary>
        private readonly Dictionary<string, string> _serverBlobs =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // hash -> abs path
        /// <summary>
        /// Lets Publish trigger a first scan if none has happened this session.
        /// </summary>
        private bool _serverScanned;

        /// <summary>
        /// Hashes the pump treats as finished: cached, hosted locally, or refused for size; none
        /// are retried before session end.
        /// </summary>
        private readonly HashSet<string> _have =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps hash to the realtime the fetch was sent; it times out requests that got no chunk
        /// and is the gate RPC_Chunk checks before accepting data.
        /// </summary>
        private readonly Dictionary<string, float> _requested =
            new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Reassembly state for one blob, created by its first accepted chunk.
        /// </summary>
        private sealed class Incoming
        {
            public byte[][] Chunks;       // indexed; null = not yet received
            /// <summary>
            /// Counts distinct slots filled, so the blob is complete when it equals Total.
            /// </summary>
            public int Received;
            public int Total;
            /// <summary>
            /// Once any chunk arrives, this replaces the request time as the reference for the
            /// stall timeout.
            /// </summary>
            public float LastChunkAt;
        }
        private readonly Dictionary<string, Incoming> _transfers =
            new Dictionary<string, Incoming>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Kept so a second OnSessionStart stops the earlier pump instead of running two.
        /// </summary>
        private Coroutine _pump;
        /// <summary>
        /// Callback from the latest RequestReload, used once by the server's reply and then
        /// cleared.
        /// </summary>
        private Action<string> _reloadReply;

        /// <summary>
        /// First byte of every catalogue; clients ignore a catalogue carrying any other value.
        /// </summary>
        private const byte CatalogueVersion = 1;
        /// <summary>
        /// Size of each RPC slice; a 70,000-byte blob goes out as ceil(70000/32768) = 3 chunks of
        /// 32768, 32768 and 4464 bytes.
        /// </summary>
        private const int ChunkBytes = 32 * 1024;
        /// <summary>
        /// Seconds without a chunk (or without any reply) before a download is dropped and asked
        /// for again.
        /// </summary>
        private const float TransferTimeoutSeconds = 15f;

        /// <summary>
        /// Derives four RPC names by appending fixed suffixes to rpcPrefix; null limits, sharing
        /// test and log delegates get defaults, but catalogue and packFolder are used later without
        /// null checks and must be supplied.
        /// </summary>
        public BlobLibrary(string name,
                           string rpcPrefix,
                           ServerSync.CustomSyncedValue<string> catalogue,
                           Func<string> packFolder,
                           string cacheDir,
                           Limits limits,
                           Func<bool> sharingEnabled,
                           Func<MonoBehaviour> coroutineHost,
                           Action<string> logInfo,
                           Action<string> logWarning,
                           Action<string> logError)
        {
            _name = name;
            _fetchRpc = rpcPrefix + "_Fetch";
            _chunkRpc = rpcPrefix + "_Chunk";
            _reloadRpc = rpcPrefix + "_Reload";
            _reloadReplyRpc = rpcPrefix + "_Reloaded";
            _catalogue = catalogue;
            _packFolder = packFolder;
            _cacheDir = cacheDir;
            _limits = limits ?? new Limits();
            _sharingEnabled = sharingEnabled ?? new Func<bool>(() => true);
            _host = coroutineHost;
            _logInfo = logInfo ?? new Action<string>(_ => { });
            _logWarning = logWarning ?? new Action<string>(_ => { });
            _logError = logError ?? new Action<string>(_ => { });
        }

        /// <summary>Bumped on every change of what is available, so a GUI
        /// showing the blobs notices and re-renders.</summary>
        public int Revision { get; private set; }
        /// <summary>
        /// Raised by Bump after Revision increments; exceptions from handlers are logged and not
        /// rethrown.
        /// </summary>
        public event Action Changed;

        /// <summary>
        /// Registers the four RPCs, scans and publishes when running as server, then starts the
        /// download pump on every side that has a coroutine host.
        /// </summary>
        public void OnSessionStart()
        {
            try
            {
                // Without routed RPC nothing is registered and no pump starts for this session.
                if (ZRoutedRpc.instance == null) return;
                ZRoutedRpc.instance.Register<ZPackage>(_fetchRpc, RPC_Fetch);
                ZRoutedRpc.instance.Register<ZPackage>(_chunkRpc, RPC_Chunk);
                ZRoutedRpc.instance.Register(_reloadRpc, RPC_Reload);
                ZRoutedRpc.instance.Register<int>(_reloadReplyRpc, RPC_Reloaded);

                if (ZNet.instance != null && ZNet.instance.IsServer())
                {
                    ScanServerPack();
                    Publish();
                }

                var host = (_host != null) ? _host() : null;
                if (host != null)
                {
                    // Stopping the previous pump first keeps repeated calls from running two
                    // pumps.
                    if (_pump != null) host.StopCoroutine(_pump);
                    _pump = host.StartCoroutine(ClientPump());
                }
            }
            catch (Exception ex)
            {
                _logError("could not start the " + _name + " library (non-fatal, the feature idles this session). Reason: " + ex);
            }
        }

        /// <summary>
        /// Stops the pump and clears all session state; cache files on disk stay, so the next
        /// session finds them through HasBlob without downloading.
        /// </summary>
        public void OnSessionEnd()
        {
            try
            {
                var host = (_host != null) ? _host() : null;
                if (_pump != null && host != null) host.StopCoroutine(_pump);
                _pump = null;
                _decoded.Clear();
                _decodedFrom = null;
                _packEntries.Clear();
                _serverBlobs.Clear();
                _serverScanned = false;
                _have.Clear();
                _requested.Clear();
                _transfers.Clear();
                // Bumped so any GUI drops the entries it was showing.
                Bump();
            }
            catch (Exception ex)
            {
                _logError("tearing down the " + _name + " library failed (non-fatal). Reason: " + ex);
            }
        }

        private void Bump()
        {
            Revision++;
            try { if (Changed != null) Changed(); }
            catch (Exception ex) { _logError("a " + _name + " change handler threw (non-fatal). Reason: " + ex); }
        }

        /// <summary>
        /// Case-insensitive lookup after re-decoding the catalogue if it changed; returns null for
        /// an empty name or an unknown one.
        /// </summary>
        public Entry Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            EnsureDecoded();
            Entry e;
            return _decoded.TryGetValue(name, out e) ? e : null;
        }

        /// <summary>
        /// Returns a copy, so callers cannot alter the decoded set.
        /// </summary>
        public List<Entry> Entries()
        {
            EnsureDecoded();
            return new List<Entry>(_decoded.Values);
        }

        /// <summary>
        /// Checks only the &lt;hash&gt;.bin cache file; pack files served by this process are not
        /// found here.
        /// </summary>
        public bool HasBlob(string hash)
        {
            return !string.IsNullOrEmpty(hash) && File.Exists(CachePath(hash));
        }

        /// <summary>
        /// Tries the cache first, then the server's own pack path, so a hosting player can read
        /// blobs it never downloaded; returns null when neither exists or reading throws.
        /// </summary>
        public byte[] TryReadBytes(Entry entry)
        {
            if (entry == null) return null;
            try
            {
                string path = CachePath(entry.Hash);
                if (File.Exists(path)) return File.ReadAllBytes(path);
                string server;
                if (_serverBlobs.TryGetValue(entry.Hash, out server) && File.Exists(server))
                    return File.ReadAllBytes(server);
            }
            catch (Exception ex)
            {
                _logError("reading a cached " + _name + " failed (non-fatal). Reason: " + ex);
            }
            return null;
        }

        private string CachePath(string hash)
        {
            // The hash is the name, so one extension serves every kind.
            return Path.Combine(_cacheDir, hash + ".bin");
        }

        // ------------------------------------------------------------------
        // Client side.
        // ------------------------------------------------------------------

        private void EnsureDecoded()
        {
            // A null catalogue is treated as empty, so both decode the same way.
            string data = _catalogue.Value ?? "";
            // An unchanged string returns at once, so Bump fires only when the catalogue actually
            // changes.
            if (data == _decodedFrom) return;
            // Recorded before parsing, so a malformed catalogue is not re-parsed on every call; it
            // stays empty until the value changes.
            _decodedFrom = data;
            _decoded.Clear();

            try
            {
                // An empty catalogue means nothing is offered; the Bump lets a GUI clear itself.
                if (string.IsNullOrEmpty(data)) { Bump(); return; }
                var pkg = new ZPackage(data);
                byte version = pkg.ReadByte();
                if (version != CatalogueVersion)
                {
                    _logWarning("the server's " + _name + " catalogue is format " + version + ", not " + CatalogueVersion + " - ignoring it.");
                    Bump();
                    return;
                }
                // A negative count reads no entries; a count larger than the data makes a read
                // throw, which lands in the catch below.
                int count = pkg.ReadInt();
                for (int i = 0; i < count; i++)
                {
                    // Fields are read in the order Publish writes them: name, hash, kind byte,
                    // width, height, length.
                    Entry e = new Entry {
                        Name = pkg.ReadString(), Hash = pkg.ReadString(), Kind = (BlobKind)pkg.ReadByte(),
                        Width = pkg.ReadInt(), Height = pkg.ReadInt(), Length = pkg.ReadInt()
                    };
                    // Records with an empty name or hash are dropped.
                    if (!string.IsNullOrEmpty(e.Name) && !string.IsNullOrEmpty(e.Hash))
                        _decoded[e.Name] = e;
                }
                Bump();
            }
            catch (Exception ex)
            {
                // A partial decode is discarded; this path does not Bump, so Revision stays the
                // same.
                _decoded.Clear();
                _logError("the server's " + _name + " catalogue could not be read (non-fatal). Reason: " + ex);
            }
        }

        // ------------------------------------------------------------------
        // Serving side.
        // ------------------------------------------------------------------

        /// <summary>Recatalogue the server's pack folder. Called on session
        /// start and by the admin reload.</summary>
        public int ScanServerPack()
        {
            // Only the hash map is cleared; per-name entries are replaced file by file in
            // RegisterPackFile.
            _serverBlobs.Clear();
            _serverScanned = true;

            try
            {
                string folder = _packFolder();
                var files = new List<string>();
                // A missing folder simply yields zero files offered.
                if (Directory.Exists(folder))
                {
                    files.AddRange(Directory.GetFiles(folder, "*.png", SearchOption.TopDirectoryOnly));
                    if (_limits.AcceptGif)
                        files.AddRange(Directory.GetFiles(folder, "*.gif", SearchOption.TopDirectoryOnly));
                }
                // Sorting makes the MaxCount cut deterministic: the first names alphabetically,
                // ignoring case, with PNG and GIF files interleaved.
                files.Sort(StringComparer.OrdinalIgnoreCase);

                int offered = 0;
                foreach (string path in files)
                {
                    // Only successful registrations use a slot, so unreadable or oversized files
                    // do not count toward the cap.
                    if (offered >= _limits.MaxCount)
                    {
                        _logWarning("the " + _name + " pack holds more than " + _limits.MaxCount + " files - the rest are not offered to clients.");
                        break;
                    }
                    if (RegisterPackFile(path)) offered++;
                }

                _logInfo("offering " + offered + " " + _name + "(s) to clients from " + folder + ".");
                return offered;
            }
            catch (Exception ex)
            {
                _logError("could not scan the " + _name + " pack (non-fatal). Reason: " + ex);
                return 0;
            }
        }

        /// <summary>
        /// The entry name is the file name without extension, so "a.gif" and "a.png" share the name
        /// "a"; in sorted order "a.png" comes later and replaces the GIF's entry, though both
        /// hashes stay in _serverBlobs.
        /// </summary>
        private bool RegisterPackFile(string path)
        {
            try
            {
                string name = Path.GetFileNameWithoutExtension(path);
                byte[] bytes = File.ReadAllBytes(path);

                BlobKind kind;
                int w, h;
                if (!Identify(bytes, out kind, out w, out h))
                {
                    Log_NotReadable(path);
                    return false;
                }
                // Breaking any one of the byte, width or height limits sends the file to the
                // optional rewriter.
                if (bytes.Length > _limits.MaxBytes || w > _limits.MaxWidth || h > _limits.MaxHeight)
                {
                    // The rewritten bytes must pass identification and all three limits again; the
                    // second Identify also overwrites kind, width and height.
                    byte[] smaller = (_limits.OversizeRewriter != null) ? _limits.OversizeRewriter(path, bytes) : null;
                    if (smaller == null || smaller.Length > _limits.MaxBytes
                        || !Identify(smaller, out kind, out w, out h)
                        || w > _limits.MaxWidth || h > _limits.MaxHeight)
                    {
                        _logWarning("not offering '" + Path.GetFileName(path) + "' - over the limits ("
                            + (_limits.MaxBytes / 1024) + " KB, " + _limits.MaxWidth + "x" + _limits.MaxHeight
                            + ") and it could not be shrunk to fit.");
                        return false;
                    }
                    // The shrunk copy is saved and its path is served in place of the original
                    // file.
                    Directory.CreateDirectory(_cacheDir);
                    string shrunk = Path.Combine(_cacheDir, "pack-" + HashOf(smaller) + ".bin");
                    File.WriteAllBytes(shrunk, smaller);
                    _logInfo("'" + Path.GetFileName(path) + "' was over the limits and has been shrunk to "
                        + (smaller.Length / 1024) + " KB (" + w + "x" + h + ") for transfer.");
                    bytes = smaller;
                    path = shrunk;
                }

                // Hashing the bytes actually served is what lets the client's check in Complete
                // match.
                string hash = HashOf(bytes);
                _serverBlobs[hash] = path;
                // Replaces any earlier entry with the same name, ignoring case.
                _packEntries.RemoveAll(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));
                _packEntries.Add(new Entry { Name = name, Hash = hash, Kind = kind, Width = w, Height = h, Length = bytes.Length });
                return true;
            }
            catch (Exception ex)
            {
                _logError("could not read '" + path + "' (non-fatal, it is skipped). Reason: " + ex);
                return false;
            }
        }

        private void Log_NotReadable(string path)
        {
            _logWarning("not offering '" + Path.GetFileName(path) + "' - it is not a readable PNG"
                + (_limits.AcceptGif ? " or GIF" : "") + ".");
        }

        /// <summary>
        /// PNG is tried first; on failure kind is left as Png and false is returned.
        /// </summary>
        private bool Identify(byte[] bytes, out BlobKind kind, out int w, out int h)
        {
            if (ReadPngHeader(bytes, out w, out h))
            {
                kind = BlobKind.Png;
                return true;
            }
            if (_limits.AcceptGif && ReadGifHeader(bytes, out w, out h))
            {
                kind = BlobKind.Gif;
                return true;
            }
            kind = BlobKind.Png;
            return false;
        }

        /// <summary>
        /// Server only; turning sharing off publishes an empty catalogue, which makes clients drop
        /// every entry.
        /// </summary>
        public void Publish()
        {
            try
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer()) return;

                if (!_sharingEnabled()) { _catalogue.Value = ""; return; }
                // Lazily scans if Publish runs before any scan this session.
                if (!_serverScanned) ScanServerPack();

                var pkg = new ZPackage();
                pkg.Write(CatalogueVersion);
                pkg.Write(_packEntries.Count);
                foreach (var e in _packEntries)
                {
                    pkg.Write(e.Name);
                    pkg.Write(e.Hash);
                    pkg.Write((byte)e.Kind);
                    pkg.Write(e.Width);
                    pkg.Write(e.Height);
                    pkg.Write(e.Length);
                }
                // Base64 because the synced value is a string.
                _catalogue.Value = pkg.GetBase64();
            }
            catch (Exception ex)
            {
                _logError("publishing the " + _name + " catalogue failed (non-fatal, clients keep the previous one). Reason: " + ex);
            }
        }

        /// <summary>
        /// Clearing the entries first makes files removed from the folder disappear; returns the
        /// number now offered.
        /// </summary>
        public int Reload()
        {
            _packEntries.Clear();
            int n = ScanServerPack();
            Publish();
            return n;
        }

        // ------------------------------------------------------------------
        // Admin reload.
        // ------------------------------------------------------------------

        /// <summary>Ask the server to rescan its pack folder and republish.
        /// The reply carries the count, or -1 if you are not an adminlisted
        /// player.</summary>
        public void RequestReload(Action<string> reply)
        {
            // On the server the reload runs at once; elsewhere the reply is called twice, once now
            // with an acknowledgement and later by RPC_Reloaded with the result.
            _reloadReply = reply;
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                int n = Reload();
                if (reply != null) reply("now offering " + n + " " + _name + "(s).");
                return;
            }
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(_reloadRpc);
            if (reply != null) reply("asked the server to rescan its " + _name + " folder...");
        }

        // ------------------------------------------------------------------
        // Download pump.
        // ------------------------------------------------------------------

        private IEnumerator ClientPump()
        {
            while (ZNet.instance == null) yield return null;

            // The hosting process marks its own pack hashes as had, so its pump never asks to
            // download them.
            if (ZNet.instance.IsServer())
            {
                foreach (string hash in _serverBlobs.Keys) _have.Add(hash);
            }
            else
            {
                // A client waits for a first peer and then two more seconds before pumping.
                while (ZNet.instance != null && ZNet.instance.GetPeers().Count == 0)
                    yield return null;
                yield return new WaitForSeconds(2f);
            }

            while (true)
            {
                // One pump pass per second.
                yield return new WaitForSeconds(1f);
                PumpOnce();
            }
        }

        /// <summary>
        /// Each pass expires stalled downloads, then issues at most one new request, and none while
        /// any reassembly is under way.
        /// </summary>
        private void PumpOnce()
        {
            try
            {
                EnsureDecoded();
                if (_decoded.Count == 0) return;

                if (_requested.Count > 0)
                {
                    List<string> stale = null;
                    foreach (var kv in _requested)
                    {
                        Incoming t;
                        // Timeout runs from the last chunk if one arrived, otherwise from the
                        // request; requested at 100 s with a chunk at 110 s, the transfer goes
                        // stale once the clock passes 125 s.
                        float last = _transfers.TryGetValue(kv.Key, out t) ? t.LastChunkAt : kv.Value;
                        if (Time.realtimeSinceStartup - last > TransferTimeoutSeconds)
                        {
                            if (stale == null) stale = new List<string>();
                            stale.Add(kv.Key);
                        }
                    }
                    if (stale != null)
                    {
                        // Dropping both records lets a later pass request the hash again.
                        foreach (string hash in stale)
                        {
                            _transfers.Remove(hash);
                            _requested.Remove(hash);
                        }
                        _logWarning("a " + _name + " download stalled or went unanswered - it will be asked for again.");
                    }
                }

                // A partly received blob blocks new requests until it completes or times out.
                if (_transfers.Count > 0) return;

                foreach (Entry e in _decoded.Values)
                {
                    if (_have.Contains(e.Hash) || _requested.ContainsKey(e.Hash)) continue;
                    // A file cached in an earlier session is marked as had without downloading.
                    if (HasBlob(e.Hash))
                    {
                        _have.Add(e.Hash);
                        Bump();
                    }
                    else
                    {
                        Request(e);
                        // Returning after one request keeps each pass to a single new fetch.
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                _logError("the " + _name + " download pump failed (non-fatal). Reason: " + ex);
            }
        }

        private void Request(Entry e)
        {
            try
            {
                // Over-size entries are marked as had, so they are never asked for again this
                // session.
                if (e.Length > _limits.MaxBytes)
                {
                    _logWarning("not fetching '" + e.Name + "' - the server says it is " + (e.Length / 1024)
                        + " KB, over the " + (_limits.MaxBytes / 1024) + " KB limit.");
                    _have.Add(e.Hash);
                    return;
                }
                // Timestamped before sending, so an unanswered or failed send still times out and
                // retries.
                _requested[e.Hash] = Time.realtimeSinceStartup;
                var pkg = new ZPackage();
                pkg.Write(e.Hash);
                if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(_fetchRpc, pkg);
            }
            catch (Exception ex)
            {
                // Undoing the mark lets the next pass try again.
                _requested.Remove(e.Hash);
                _logError("asking for the " + _name + " '" + e.Name + "' failed (non-fatal). Reason: " + ex);
            }
        }

        // ------------------------------------------------------------------
        // RPC.
        // ------------------------------------------------------------------

        private void RPC_Fetch(long sender, ZPackage pkg)
        {
            try
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
                if (pkg == null) return;
                if (!_sharingEnabled()) return;
                string hash = pkg.ReadString();
                if (string.IsNullOrEmpty(hash)) return;
                string path;
                if (!_serverBlobs.TryGetValue(hash, out path) || !File.Exists(path)) return;
                var host = (_host != null) ? _host() : null;
                // Each fetch gets its own send coroutine; without a host nothing is sent.
                if (host != null) host.StartCoroutine(SendBlob(sender, hash, path));
            }
            catch (Exception ex)
            {
                _logError(_name + " fetch handler failed (non-fatal). Reason: " + ex);
            }
        }

        /// <summary>
        /// Reads the file at send time, so it sends whatever is on disk then; an unreadable or
        /// empty file sends nothing.
        /// </summary>
        private IEnumerator SendBlob(long target, string hash, string path)
        {
            byte[] bytes = null;
            try { bytes = File.ReadAllBytes(path); }
            catch (Exception ex) { _logError("could not read '" + path + "' to send it (non-fatal). Reason: " + ex); }
            if (bytes == null || bytes.Length == 0) yield break;

            // Chunk count rounded up; 70,000 bytes gives 3.
            int total = Mathf.Max(1, Mathf.CeilToInt(bytes.Length / (float)ChunkBytes));
            for (int i = 0; i < total; i++)
            {
                int offset = i * ChunkBytes;
                // The last slice takes only the remaining bytes.
                int count = Mathf.Min(ChunkBytes, bytes.Length - offset);
                byte[] slice = new byte[count];
                Buffer.BlockCopy(bytes, offset, slice, 0, count);
                try
                {
                    var pkg = new ZPackage();
                    pkg.Write(hash);
                    pkg.Write(i);
                    pkg.Write(total);
                    pkg.Write(slice);
                    if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(target, _chunkRpc, pkg);
                }
                catch (Exception ex)
                {
                    _logError("sending a " + _name + " chunk failed (non-fatal, the client will retry). Reason: " + ex);
                    yield break;
                }
                yield return null;   // spread the sends over frames
            }
        }

        /// <summary>
        /// Ignored on the server; validates the header fields, then files the slice into its
        /// transfer.
        /// </summary>
        private void RPC_Chunk(long sender, ZPackage pkg)
        {
            try
            {
                if (pkg == null) return;
                if (ZNet.instance != null && ZNet.instance.IsServer()) return;
                string hash = pkg.ReadString();
                int index = pkg.ReadInt();
                int total = pkg.ReadInt();
                byte[] slice = pkg.ReadByteArray();
                if (string.IsNullOrEmpty(hash) || slice == null) return;
                if (total <= 0 || index < 0 || index >= total) return;
                // With default limits total may be at most 4 and a slice at most 32768 bytes;
                // anything larger is dropped.
                if (total > _limits.MaxBytes / ChunkBytes + 1 || slice.Length > ChunkBytes) return;
                // Chunks for hashes this client did not request are ignored.
                if (!_requested.ContainsKey(hash)) return;

                Incoming t;
                if (!_transfers.TryGetValue(hash, out t))
                {
                    // The first accepted chunk fixes Total for the whole transfer.
                    t = new Incoming { Chunks = new byte[total][], Total = total };
                    _transfers[hash] = t;
                }
                // A chunk giving a different total, or repeating a filled index, is dropped so
                // Received never counts a slot twice.
                if (t.Total != total || t.Chunks[index] != null) return;
                t.Chunks[index] = slice;
                t.Received++;
                t.LastChunkAt = Time.realtimeSinceStartup;
                if (t.Received < t.Total) return;

                // Removed before Complete, so a blob that fails its checks is neither requested
                // nor had and the next pass asks for it again.
                _transfers.Remove(hash);
                _requested.Remove(hash);
                Complete(hash, t);
            }
            catch (Exception ex)
            {
                _logError(_name + " chunk handler failed (non-fatal). Reason: " + ex);
            }
        }

        /// <summary>
        /// Every slot is filled at this point, because Received reached Total without duplicates.
        /// </summary>
        private void Complete(string hash, Incoming t)
        {
            try
            {
                int total = 0;
                foreach (byte[] c in t.Chunks) total += c.Length;
                // An over-limit total is discarded without logging.
                if (total > _limits.MaxBytes) return;
                byte[] bytes = new byte[total];
                int at = 0;
                foreach (byte[] c in t.Chunks) { Buffer.BlockCopy(c, 0, bytes, at, c.Length); at += c.Length; }

                // Compared ignoring case against the 16-hex-character name the blob was requested
                // by.
                if (!string.Equals(HashOf(bytes), hash, StringComparison.OrdinalIgnoreCase))
                {
                    _logWarning("a downloaded " + _name + " did not match its hash and was discarded.");
                    return;
                }
                int w, h;
                // The same header checks the server applied, using this client's own limits.
                bool readable = ReadPngHeader(bytes, out w, out h)
                    || (_limits.AcceptGif && ReadGifHeader(bytes, out w, out h));
                if (!readable || w > _limits.MaxWidth || h > _limits.MaxHeight)
                {
                    _logWarning("a downloaded " + _name + " was not an image of a sensible size and was discarded.");
                    return;
                }
                Directory.CreateDirectory(_cacheDir);
                // Stored under the hash, which is where HasBlob and TryReadBytes look.
                File.WriteAllBytes(CachePath(hash), bytes);
                _have.Add(hash);
                Bump();
            }
            catch (Exception ex)
            {
                _logError("storing a downloaded " + _name + " failed (non-fatal). Reason: " + ex);
            }
        }

        /// <summary>
        /// Resolves the sender's host name and checks it against the admin list; an unknown peer
        /// gives an empty name, which is checked like any other.
        /// </summary>
        private void RPC_Reload(long sender)
        {
            try
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
                ZNetPeer peer = ZNet.instance.GetPeer(sender);
                string who = (peer != null && peer.m_socket != null) ? peer.m_socket.GetHostName() : "";
                if (!ZNet.instance.ListContainsId(ZNet.instance.m_adminList, who))
                {
                    _logWarning("refused a " + _name + " reload from " + who + " - not on the adminlist.");
                    // A reply of -1 tells the requester it was refused.
                    ZRoutedRpc.instance.InvokeRoutedRPC(sender, _reloadReplyRpc, -1);
                    return;
                }
                int n = Reload();
                _logInfo(_name + " reload (via " + who + "): now offering " + n + " file(s).");
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, _reloadReplyRpc, n);
            }
            catch (Exception ex)
            {
                _logError(_name + " reload handler failed (non-fatal). Reason: " + ex);
            }
        }

        /// <summary>
        /// A negative count means refusal; the stored reply callback is used once and then cleared.
        /// </summary>
        private void RPC_Reloaded(long sender, int count)
        {
            try
            {
                string msg = (count < 0)
                    ? "the server refused the " + _name + " reload - you are not on its adminlist."
                    : "the server is now offering " + count + " " + _name + "(s). Players receive any they are missing shortly.";
                if (_reloadReply != null) _reloadReply(msg);
                _reloadReply = null;
                _logInfo(msg);
            }
            catch (Exception ex) { _logError(_name + " reload reply handler failed (non-fatal). Reason: " + ex); }
        }

        // ------------------------------------------------------------------
        // Helpers.
        // ------------------------------------------------------------------

        /// <summary>Content hash: the first 8 bytes of SHA-1, as hex.</summary>
        public static string HashOf(byte[] bytes)
        {
            using (SHA1 sha = SHA1.Create())
            {
                byte[] digest = sha.ComputeHash(bytes);
                var sb = new StringBuilder(16);
                for (int i = 0; i < 8; i++) sb.Append(digest[i].ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Checks the 8-byte PNG signature and that the first chunk type at bytes 12-15 is IHDR,
        /// then reads big-endian width at 16-19 and height at 20-23; bytes 00 00 01 00 give 256.
        /// </summary>
        public static bool ReadPngHeader(byte[] b, out int width, out int height)
        {
            width = 0;
            height = 0;
            if (b == null || b.Length < 24) return false;
            if (b[0] != 137 || b[1] != 80 || b[2] != 78 || b[3] != 71
                || b[4] != 13 || b[5] != 10 || b[6] != 26 || b[7] != 10) return false;
            if (b[12] != 73 || b[13] != 72 || b[14] != 68 || b[15] != 82) return false;   // IHDR
            width = b[16] << 24 | b[17] << 16 | b[18] << 8 | b[19];
            height = b[20] << 24 | b[21] << 16 | b[22] << 8 | b[23];
            // A set high bit makes the shifted value negative, and the > 0 test rejects it; sizes
            // must lie in 1..16384.
            return width > 0 && height > 0 && width <= 16384 && height <= 16384;
        }

        /// <summary>
        /// Accepts the GIF87a and GIF89a headers and reads little-endian 16-bit width and height at
        /// bytes 6-9; bytes 40 01 give 320. There is no upper bound here, so callers compare
        /// against their limits.
        /// </summary>
        public static bool ReadGifHeader(byte[] b, out int width, out int height)
        {
            width = 0;
            height = 0;
            if (b == null || b.Length < 13) return false;
            if (b[0] != 71 || b[1] != 73 || b[2] != 70 || b[3] != 56) return false;   // GIF8
            if (b[4] != 55 && b[4] != 57) return false;                               // 7 or 9
            if (b[5] != 97) return false;                                             // a
            width = b[6] | b[7] << 8;
            height = b[8] | b[9] << 8;
            return width > 0 && height > 0;
        }
    }
}
