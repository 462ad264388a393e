using System;
using System.Collections;
using System.Globalization;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Networking;

namespace VelriRen.ChatOverhaul
{
    /// <summary>
    /// The mod's one way out for GIF bytes and its one JSON POST.
    ///
    /// The properties that matter, in order:
    /// <br/>1. <b>Fixed endpoints.</b> Callers pass a URL they built themselves.
    /// <br/>2. <b>No timer needed.</b> The request timeout here is the request's own, so a server that stops answering cannot
    ///    leak a coroutine the way a request whose timeout is enforced on the client would.
    /// <br/>3. <b>Bounded.</b> A response is never accepted beyond the caller's limit, given <i>either</i> as a declared
    ///    Content-Length <i>or</i> as bytes actually arriving.
    /// <br/>4. <b>No redirects</b> are followed.
    /// </summary>
    internal static class GifHttp
    {
        public const int TimeoutSeconds = 12;

        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("VikingOS.Gif");

        /// <summary>Live requests. Exposed for diagnostics.</summary>
        public static int Active
        {
            get { return _active; }
        }

        private static int _active;

        /// <summary>
        /// One GET, at most once - the retry belongs a layer above and knows about the cache, this does not.
        /// <paramref name="done"/> runs on the main thread with the bytes, or with <c>null</c> and a reason when there were none.
        /// </summary>
        public static void Get(string url, long maxBytes, Action<byte[], string> done, bool errorBody = false)
        {
            if (done == null) { return; }
            if (Plugin.Instance == null || string.IsNullOrEmpty(url))
            {
                done(null, "not ready");
                return;
            }
            Plugin.Instance.StartCoroutine(Run(url, null, maxBytes, done, errorBody));
        }

        /// <summary>
        /// Fire-and-forget JSON POST. The reply is discarded; a failure is logged at trace and otherwise invisible.
        /// </summary>
        public static void Post(string url, string json)
        {
            if (Plugin.Instance == null || string.IsNullOrEmpty(url)) { return; }
            Plugin.Instance.StartCoroutine(Run(url, json ?? "{}", 4096, (bytes, error) =>
            {
                if (error != null)
                {
                    Diagnostics.Trace(() => "gif: ping failed (" + error + ").");
                }
            }, false));
        }

        private static IEnumerator Run(string url, string postJson, long maxBytes, Action<byte[], string> done, bool errorBody)
        {
            // Decremented in the finally below, so the count covers exactly the request's
            // lifetime.
            _active++;
            byte[] data = null;
            string error = null;
            try
            {
                using (UnityWebRequest request = postJson == null
                    ? UnityWebRequest.Get(url)
                    : new UnityWebRequest(url, UnityWebRequest.kHttpVerbPOST))
                {
                    if (postJson != null)
                    {
                        request.uploadHandler = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(postJson)) { contentType = "application/json" };
                        // A request built with a verb has no download handler by default, and
                        // without one no reply body can be read.
                        request.downloadHandler = new DownloadHandlerBuffer();
                    }
                    request.timeout = TimeoutSeconds;
                    // With a limit of 0 a redirect response counts as a failure and is not
                    // followed.
                    request.redirectLimit = 0;
                    request.SetRequestHeader("User-Agent", "VikingOS/0.11.0");

                    UnityWebRequestAsyncOperation operation = request.SendWebRequest();
                    bool tooBig = false;
                    // Nothing here can throw out between yields, so the counter above cannot be leaked.
                    while (!operation.isDone)
                    {
                        if (!tooBig)
                        {
                            // Checked every frame, both against bytes received so far and against
                            // a declared Content-Length, so an oversized reply is cut off early.
                            tooBig = request.downloadedBytes > (ulong)maxBytes || DeclaredTooBig(request, maxBytes);
                            // Once aborted, tooBig stays set, so the checks stop and the size
                            // error wins over the abort's own error.
                            if (tooBig) { request.Abort(); }
                        }
                        yield return null;
                    }

                    if (tooBig)
                    {
                        error = TooBig(maxBytes);
                    }
                    else if (request.result != UnityWebRequest.Result.Success)
                    {
                        // A positive code means the server answered, giving e.g. "HTTP 404".
                        // Otherwise Unity's error text is used.
                        error = request.responseCode > 0 ? "HTTP " + request.responseCode.ToString(CultureInfo.InvariantCulture) : request.error ?? "network error";
                        if (errorBody && request.responseCode > 0)
                        {
                            // The server's own reason, for the caller that asked for it, instead of a bare status code.
                            error += BodyOf(request);
                        }
                    }
                    else
                    {
                        data = request.downloadHandler != null ? request.downloadHandler.data : null;
                        if (data == null)
                        {
                            error = "empty response";
                        }
                        else if (data.Length > maxBytes)
                        {
                            // The buffer we actually ended up with is the thing that gets fed to the decoder, so it is the
                            // thing that has to be checked.
                            error = TooBig(maxBytes);
                            data = null;
                        }
                    }
                }
            }
            finally
            {
                _active--;
            }
            // done runs after the counter is already decremented, and an exception it throws is
            // logged rather than stopping the coroutine.
            try
            {
                done(error == null ? data : null, error);
            }
            catch (Exception exception)
            {
                Log.LogError("gif: a completion handler threw (non-fatal). Reason: " + exception);
            }
        }

        private static string TooBig(long maxBytes)
        {
            // Whole kilobytes rounded down, so a limit of 10000 reads as "larger than the 9 KB
            // limit".
            return "larger than the " + (maxBytes / 1024).ToString(CultureInfo.InvariantCulture) + " KB limit";
        }

        /// <summary>A failed response body, at most 1000 characters, on a line of its own.</summary>
        private static string BodyOf(UnityWebRequest request)
        {
            try
            {
                string text = request.downloadHandler != null ? request.downloadHandler.text : null;
                if (string.IsNullOrEmpty(text)) { return string.Empty; }
                return "\n" + (text.Length > 1000 ? text.Substring(0, 1000) : text);
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        private static bool DeclaredTooBig(UnityWebRequest request, long maxBytes)
        {
            string length = request.GetResponseHeader("Content-Length");
            long declared;
            // NumberStyles.None rejects signs and spaces. A missing or unparseable header is not
            // treated as too big.
            return !string.IsNullOrEmpty(length) && long.TryParse(length, NumberStyles.None, CultureInfo.InvariantCulture, out declared) && declared > maxBytes;
        }
    }
}
