/*
 * Runs the GIF search path end to end against a local MediaServer that serves a sample folder and
 * checks requests against a key. The test points VIKINGOS_MEDIA_BASE at that server, fetches a
 * search URL and a trending URL built by GifKlipy, and parses and guards the results. It then
 * feeds the refused answer into GifSearch by reflection. The server and the variable are state
 * shared by the whole process, so the finally block undoes both.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using MediaService;
using UnityEngine.Networking;
using VelriRen.ChatOverhaul;
using Xunit;

namespace VikingOS.Tests
{
    public class GifServiceTests
    {
        [Fact]
        public void SearchThroughTheStandInGivesGuardedCatGifsAndAWrongKeyIsRejected()
        {
            const string key = "gif-test-key-123";
            MediaServer server = MediaServer.Start(SampleFolder(), key);
            server.Log = null;
            // Kept so the finally block can restore it; when it is null, the restore deletes the
            // variable again.
            string before = Environment.GetEnvironmentVariable("VIKINGOS_MEDIA_BASE");
            Environment.SetEnvironmentVariable("VIKINGOS_MEDIA_BASE", server.BaseUrl);
            try
            {
                using (UnityWebRequest search = Fetch(GifKlipy.SearchUrl(key, GifKlipy.CleanQuery("  cat "), 1, "c1", "us", "high")))
                {
                    Assert.Equal(UnityWebRequest.Result.Success, search.result);
                    Assert.True(GifKlipy.TryParse(search.downloadHandler.text, out List<GifResult> results, out bool hasNext, out string error), error);
                    // Order matters: the sequence comparison needs exactly these two slugs,
                    // cat-jump then cat-wave.
                    Assert.Equal(new[] { "cat-jump", "cat-wave" }, results.Select(r => r.Slug));
                    Assert.False(hasNext);
                    foreach (GifResult r in results)
                    {
                        Assert.True(GifUrlGuard.TryMedia(r.ThumbUrl, ".jpg", out _) && GifUrlGuard.TryMedia(r.ShareUrl, ".gif", out _));
                        Assert.Equal(48, r.ShareWidth);
                        using UnityWebRequest still = Fetch(r.ThumbUrl);
                        // 0xFF 0xD8 is the start-of-image marker every JPEG opens with, so the
                        // thumbnail served really is a JPEG.
                        Assert.Equal(new byte[] { 0xFF, 0xD8 }, still.downloadHandler.data.Take(2));
                    }
                }

                using (UnityWebRequest refused = Fetch(GifKlipy.TrendingUrl("not-the-key-000", 1, null, "us", "high")))
                {
                    Assert.Equal(401, refused.responseCode);
                    Assert.Contains("API key", GifKlipy.ReadErrorMessage(refused.downloadHandler.text));
                    // The answer as GifHttp hands it over ("HTTP 401" and the body) gives the player's rejected-key text.
                    GifSearch.Reset();
                    // GifSearch is driven through private members looked up by name. Renaming
                    // _requestId or OnAnswer, or changing OnAnswer's parameters, fails here at run
                    // time rather than at build. The id passed is the one current right after
                    // Reset.
                    object id = typeof(GifSearch).GetField("_requestId", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                    typeof(GifSearch).GetMethod("OnAnswer", BindingFlags.NonPublic | BindingFlags.Static)
                        .Invoke(null, new object[] { id, "", 1, false, null, "HTTP 401\n" + refused.downloadHandler.text });
                    Assert.True(GifSearch.KeyRejected);
                    Assert.Contains("did not accept", GifSearch.Error);
                    // Reset again so the rejected-key state does not carry into other tests.
                    GifSearch.Reset();
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("VIKINGOS_MEDIA_BASE", before);
                server.Stop();
            }
        }

        private static UnityWebRequest Fetch(string url)
        {
            UnityWebRequest request = UnityWebRequest.Get(url);
            // Ten seconds for the request, and no redirects are followed, so a redirecting answer
            // comes back as it is; the 15000 ms spin below outlasts the timeout.
            request.timeout = 10;
            request.redirectLimit = 0;
            UnityWebRequestAsyncOperation operation = request.SendWebRequest();
            Assert.True(SpinWait.SpinUntil(() => operation.isDone, 15000), "no answer from " + url);
            return request;
        }

        private static string SampleFolder()
        {
            // Climbs from the test binaries' folder toward the root until a
            // stubs/MediaService/sample folder turns up, so the test works at any depth of build
            // output.
            for (DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            {
                string sample = Path.Combine(dir.FullName, "stubs", "MediaService", "sample");
                if (Directory.Exists(sample)) return sample;
            }
            throw new DirectoryNotFoundException("stubs/MediaService/sample");
        }
    }
}
