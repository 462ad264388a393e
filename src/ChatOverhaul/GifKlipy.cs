using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VelriRen.ChatOverhaul
{
    /// <summary>
    /// KLIPY v2 GIF.  This class builds the URLs, parses the responses and
    /// names the stickers a message may carry.  None of it touches Unity or
    /// the network; <see cref="GifSearch"/> does the wiring.
    /// </summary>
    internal static class GifKlipy
    {
        /// <summary>The one provider, shown as attribution.</summary>
        public const string Credit = "KLIPY";
        /// <summary>
        /// Shown in the search box while it is empty.
        /// </summary>
        public const string SearchPlaceholder = "Search KLIPY";
        /// <summary>
        /// Sent as per_page on every trending and search request, so one page holds at most this
        /// many results.
        /// </summary>
        public const int PerPage = 24;
        /// <summary>
        /// CleanQuery stops appending once the cleaned text reaches this many characters.
        /// </summary>
        public const int MaxQueryLength = 50;
        /// <summary>
        /// The largest <c>sm</c> GIF rendition we share.  A rendition past this
        /// is replaced by the smaller preview rendition.
        /// </summary>
        public const long MaxShareBytes = 1500000L;
        /// <summary>Cap on a response body we are willing to parse (~3 MB).</summary>
        private const int MaxResponseChars = 3000000;

        /// <summary>The v2 base URL for <paramref name="key"/>.</summary>
        private static string Base(string key)
        {
            // The key is pasted into the path unescaped, so it must already be a plain path
            // segment.
            return "https://api.klipy.com/api/v1/" + key + "/gifs/";
        }

        /// <summary>Trending URL.</summary>
        public static string TrendingUrl(string key, int page, string customerId, string locale,
            string contentFilter)
        {
            // Trending passes no query, so Query adds no q parameter.
            return Base(key) + "trending" + Query(page, null, customerId, locale, contentFilter);
        }

        /// <summary>
        /// Search URL.  <paramref name="query"/> is escaped here; cleaning it
        /// with <see cref="CleanQuery"/> is the caller's job.
        /// </summary>
        public static string SearchUrl(string key, string query, int page, string customerId,
            string locale, string contentFilter)
        {
            return Base(key) + "search" + Query(page, query, customerId, locale, contentFilter);
        }

        /// <summary>
        /// The <c>share</c> beacon for a sent sticker.  It carries no customer
        /// id and no query.
        /// </summary>
        public static string ShareTriggerUrl(string key, string slug)
        {
            // The slug is pasted into the path unescaped; ReadItem only keeps slugs that pass
            // GifUrlGuard.IsSlug.
            return Base(key) + "share/" + slug;
        }

        /// <summary>
        /// Builds the query string for trending and search.  Empty query, customer id or locale are
        /// left out entirely, but content_filter is always sent.
        /// </summary>
        private static string Query(int page, string query, string customerId, string locale,
            string contentFilter)
        {
            // A page below 1 is sent as 1, so 0 or a negative page asks for the first page.
            string url = "?page=" + Math.Max(1, page).ToString(CultureInfo.InvariantCulture)
                + "&per_page=" + PerPage.ToString(CultureInfo.InvariantCulture);
            if (!string.IsNullOrEmpty(query))
            {
                url += "&q=" + Uri.EscapeDataString(query);
            }
            if (!string.IsNullOrEmpty(customerId))
            {
                url += "&customer_id=" + Uri.EscapeDataString(customerId);
            }
            if (!string.IsNullOrEmpty(locale))
            {
                url += "&locale=" + Uri.EscapeDataString(locale);
            }
            // contentFilter is escaped with no null check, so callers must pass a value.
            return url + "&content_filter=" + Uri.EscapeDataString(contentFilter)
                + "&format_filter=gif,jpg";
        }

        /// <summary>
        /// Makes a typed search safe before it leaves the process.  Control
        /// characters are dropped, runs of whitespace collapse, and the result
        /// is capped at <see cref="MaxQueryLength"/>.
        /// </summary>
        public static string CleanQuery(string raw)
        {
            // Null and empty both give an empty string, so callers never get null back.
            if (string.IsNullOrEmpty(raw))
            {
                return string.Empty;
            }
            StringBuilder sb = new StringBuilder(raw.Length);
            bool space = false;
            foreach (char c in raw)
            {
                if (char.IsWhiteSpace(c))
                {
                    // Whitespace before the first kept character sets no pending space, so leading
                    // whitespace is dropped.  A run of whitespace becomes one space, written only
                    // when the next kept character arrives, so trailing whitespace never shows.
                    space = sb.Length > 0;
                    continue;
                }
                // Whitespace control characters such as tab or newline were handled above as
                // spaces; only the other control characters are dropped here.
                if (char.IsControl(c))
                {
                    continue;
                }
                if (space)
                {
                    sb.Append(' ');
                    space = false;
                }
                sb.Append(c);
                // The check follows each append, so the result never exceeds MaxQueryLength, and a
                // pending space is never written at the cut.
                if (sb.Length >= MaxQueryLength)
                {
                    break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Safe text for an error response, read from <c>errors.message</c>.
        /// The message may be a string or an array of strings.
        /// </summary>
        public static string ReadErrorMessage(string body)
        {
            if (string.IsNullOrEmpty(body))
            {
                return null;
            }
            try
            {
                // A missing errors or message node gives null rather than throwing.
                JToken message = JObject.Parse(body)["errors"]?["message"];
                // For an array, only the first entry is used, e.g. ["bad key","other"] gives "bad
                // key".
                string text = message is JArray alternatives && alternatives.Count > 0
                    ? alternatives[0].Value<string>()
                    : message?.Value<string>();
                // Blank text gives null.  Anything else goes through GifUrlGuard.Title with a
                // limit of 100.
                return string.IsNullOrWhiteSpace(text) ? null : GifUrlGuard.Title(text, 100);
            }
            catch (Exception)
            {
                // A body that is not JSON, or not an object, gives null rather than an exception.
                return null;
            }
        }

        /// <summary>
        /// Reads one KLIPY v2 response of the form
        /// <c>{"result":true,"data":{"data":[...],"has_next":bool}}</c>.
        /// Returns false when the body is not one of those responses.
        /// </summary>
        public static bool TryParse(string json, out List<GifResult> results, out bool hasNext,
            out string error)
        {
            // The outputs are set before any early return, so a false result still gives an empty
            // list, not null.
            results = new List<GifResult>();
            hasNext = false;
            error = null;
            // Oversized bodies are refused before parsing, so a huge reply is never built into a
            // JSON tree.
            if (string.IsNullOrEmpty(json) || json.Length > MaxResponseChars)
            {
                error = "empty or oversized response";
                return false;
            }
            JObject doc;
            try
            {
                doc = JObject.Parse(json);
            }
            catch (Exception e)
            {
                error = "not JSON (" + e.Message + ")";
                return false;
            }
            JToken ok = doc["result"];
            // Only an explicit false fails.  A missing or non-boolean result is let through.
            if (ok != null && ok.Type == JTokenType.Boolean && !(bool)ok)
            {
                error = "the service refused the request";
                return false;
            }
            JObject body = doc["data"] as JObject;
            // Takes data.data when data is an object, or data itself when it is a bare array.  In
            // the second shape body is null, so hasNext stays false.
            JArray data = ((body != null ? body["data"] : doc["data"]) as JArray);
            if (data == null)
            {
                error = "no results in the response";
                return false;
            }
            JToken more = body?["has_next"];
            // has_next counts only as a JSON boolean true; a string such as "true" gives false.
            hasNext = more != null && more.Type == JTokenType.Boolean && (bool)more;
            foreach (JToken token in data)
            {
                JObject item = token as JObject;
                if (item == null)
                {
                    continue;
                }
                try
                {
                    GifResult entry = ReadItem(item);
                    if (entry != null)
                    {
                        results.Add(entry);
                    }
                }
                catch (Exception)
                {
                    // One malformed item must not cost the rest of the page.
                }
            }
            return true;
        }

        /// <summary>
        /// Returns null when the item should be skipped.  A thrown exception is caught by TryParse,
        /// which drops only this item.
        /// </summary>
        private static GifResult ReadItem(JObject item)
        {
            // Only items of type "gif" (or with no type) are kept; any other
            // type, such as a sponsored placement, is skipped.
            string type = item.Value<string>("type");
            // The type test ignores case, so "GIF" is kept too.
            if (type != null && !string.Equals(type, "gif", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            string slug = item.Value<string>("slug");
            if (!GifUrlGuard.IsSlug(slug))
            {
                return null;
            }
            JObject file = item["file"] as JObject;
            if (file == null)
            {
                return null;
            }
            // The thumbnail is a still jpg, xs before sm.  The preview is an animated gif, xs
            // before sm.
            Rendition thumb = Pick(file, "jpg", "xs", "sm");
            Rendition peek = Pick(file, "gif", "xs", "sm");
            Rendition small = Pick(file, "gif", "sm");
            // A size of 0 means the size is unknown, and that still counts as small enough.  For
            // example, sm at 1,600,000 bytes is over MaxShareBytes, so the preview rendition is
            // used for sharing.
            Rendition share = small.Url != null && (small.Size == 0 || small.Size <= MaxShareBytes)
                ? small : peek;
            // Without a thumbnail there is nothing to show in search, and without a share URL
            // there is nothing to send.  When small is missing, share equals peek, so a missing
            // peek drops the item too.
            if (thumb.Url == null || share.Url == null)
            {
                return null;
            }
            return new GifResult
            {
                Slug = slug,
                Title = GifUrlGuard.Title(item.Value<string>("title"), 48),
                ThumbUrl = thumb.Url,
                // Never `hd`/`md`: `sm` is already larger than any slot we own.
                PreviewUrl = peek.Url ?? share.Url,
                ShareUrl = share.Url,
                ShareWidth = share.Width,
                ShareHeight = share.Height,
                ShareBytes = share.Size,
            };
        }

        /// <summary>
        /// First rendition of <c>format</c> among <c>sizes</c> whose URL passes
        /// <see cref="GifUrlGuard.TryMedia"/>.
        /// </summary>
        private static Rendition Pick(JObject file, string format, params string[] sizes)
        {
            // TryMedia checks the URL against this extension, e.g. ".gif".
            string ext = "." + format;
            foreach (string size in sizes)
            {
                JObject set = file[size] as JObject;
                JObject asset = set?[format] as JObject;
                if (asset == null)
                {
                    continue;
                }
                // An asset whose URL fails the guard is skipped, and the next size is tried.
                if (!GifUrlGuard.TryMedia(asset.Value<string>("url"), ext, out string url))
                {
                    continue;
                }
                return new Rendition
                {
                    Url = url,
                    Width = (int)Math.Min(Number(asset, "width"), 4096L),
                    Height = (int)Math.Min(Number(asset, "height"), 4096L),
                    Size = Number(asset, "size"),
                };
            }
            // No match gives a default Rendition, whose Url is null, so callers test Url rather
            // than the struct itself.
            return default(Rendition);
        }

        /// <summary>
        /// Gives 0 for a missing, non-numeric, non-positive or non-finite value, or one past about
        /// 9.2e18, so the cast to long cannot overflow.  A float such as 12.7 becomes 12.
        /// </summary>
        private static long Number(JObject o, string name)
        {
            JValue v = o[name] as JValue;
            if (v == null || (v.Type != JTokenType.Integer && v.Type != JTokenType.Float))
            {
                return 0;
            }
            double d = Convert.ToDouble(v.Value, CultureInfo.InvariantCulture);
            return d > 0 && d < 9.2e18 ? (long)d : 0;
        }

        private struct Rendition
        {
            public string Url;
            public int Width;
            public int Height;
            public long Size;
        }
    }
}
