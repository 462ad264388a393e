// Stand-in for the GIF search service (KLIPY API) and its media CDN, which are not reachable here:
// serves the GIFs of one folder over HTTP on this machine.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SixLabors.ImageSharp;

namespace MediaService
{
    /// <summary>A share beacon the service received.</summary>
    public sealed class ShareRecord
    {
        public string Slug;
        public string Body;
        public DateTime At;
    }

    /// <summary>
    /// Answers <c>/api/v1/{key}/gifs/trending|search|share/{slug}</c> and <c>/ii/.../{name}.gif|jpg</c>.
    /// Every <c>name.gif</c> in the folder is one result (slug = name); its still is the first frame as JPEG.
    /// </summary>
    public sealed class MediaServer
    {
        // Items point at the CDN host the plug-in's address guard accepts; the UnityWebRequest stand-in
        // sends that host here when VIKINGOS_MEDIA_BASE is set.
        public const string CdnBase = "https://static.klipy.com/ii/local/";
        private static readonly Regex Name = new Regex(@"^[A-Za-z0-9_\-]{1,100}$");

        private readonly HttpListener _listener = new HttpListener();
        private readonly ConcurrentDictionary<string, (DateTime, byte[])> _stills = new ConcurrentDictionary<string, (DateTime, byte[])>();

        public string Folder { get; }
        public string Key { get; }
        public string BaseUrl { get; }
        public ConcurrentQueue<ShareRecord> Shares { get; } = new ConcurrentQueue<ShareRecord>();
        public Action<string> Log { get; set; } = Console.WriteLine;

        private MediaServer(string folder, string key, int port)
        {
            Folder = Path.GetFullPath(folder);
            Key = key;
            BaseUrl = "http://127.0.0.1:" + port;
            _listener.Prefixes.Add(BaseUrl + "/");
        }

        /// <summary>Starts serving on 127.0.0.1:port (0 picks a free port); BaseUrl is the address.</summary>
        public static MediaServer Start(string folder, string key, int port = 0)
        {
            if (!Directory.Exists(folder)) throw new DirectoryNotFoundException(folder);
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            var server = new MediaServer(folder, key, port);
            server._listener.Start();
            Task.Run(server.Loop);
            return server;
        }

        public void Stop()
        {
            try { _listener.Close(); } catch (ObjectDisposedException) { }
        }

        private async Task Loop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Serve(context));
            }
        }

        private void Serve(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            int status;
            try
            {
                status = Route(request, context.Response);
            }
            catch (Exception e)
            {
                status = Reply(context.Response, 500, Error(e.Message));
            }
            Log?.Invoke("[media] " + request.HttpMethod + " " + request.Url.AbsolutePath + " -> " + status);
        }

        private int Route(HttpListenerRequest request, HttpListenerResponse response)
        {
            string[] parts = request.Url.AbsolutePath.Trim('/').Split('/');
            if (parts.Length >= 2 && parts[0] == "ii")
            {
                return Media(parts[parts.Length - 1], response);
            }
            if (parts.Length < 5 || parts[0] != "api" || parts[1] != "v1" || parts[3] != "gifs")
            {
                return Reply(response, 404, Error("Not found"));
            }
            if (parts[2] != Key)
            {
                return Reply(response, 401, Error("The API key is not valid."));
            }
            string action = parts[4];
            if (action == "share" && parts.Length == 6 && request.HttpMethod == "POST")
            {
                string body;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                // A share is only queued and logged, and nothing about the item changes
                // afterwards.
                Shares.Enqueue(new ShareRecord { Slug = parts[5], Body = body, At = DateTime.UtcNow });
                Log?.Invoke("[media] share " + parts[5] + " " + body);
                return Reply(response, 200, new JObject { ["result"] = true });
            }
            if ((action == "trending" || action == "search") && parts.Length == 5 && request.HttpMethod == "GET")
            {
                string query = action == "search" ? request.QueryString["q"] ?? "" : "";
                return Reply(response, 200, List(query, Int(request.QueryString["page"], 1, 1, 10000), Int(request.QueryString["per_page"], 24, 1, 50)));
            }
            return Reply(response, 404, Error("Not found"));
        }

        /// <summary>One page of the folder's GIFs whose names hold every word of the query.</summary>
        private JObject List(string query, int page, int perPage)
        {
            // A search keeps a file only if every word is a plain substring of its lower-cased
            // name. Results come in ordinal name order, with no ranking.
            string[] words = query.ToLowerInvariant().Split(new[] { ' ', '+' }, StringSplitOptions.RemoveEmptyEntries);
            List<string> names = Directory.GetFiles(Folder, "*.gif")
                .Select(Path.GetFileNameWithoutExtension)
                .Where(n => Name.IsMatch(n) && words.All(w => n.ToLowerInvariant().Contains(w)))
                .OrderBy(n => n, StringComparer.Ordinal)
                .ToList();
            var data = new JArray();
            foreach (string name in names.Skip((page - 1) * perPage).Take(perPage))
            {
                data.Add(Item(name));
            }
            return new JObject
            {
                ["result"] = true,
                ["data"] = new JObject
                {
                    ["data"] = data,
                    ["current_page"] = page,
                    ["per_page"] = perPage,
                    ["has_next"] = page * perPage < names.Count,
                },
            };
        }

        private JObject Item(string name)
        {
            string path = Path.Combine(Folder, name + ".gif");
            IImageInfo info = Image.Identify(path);
            var gif = new JObject { ["url"] = CdnBase + name + ".gif", ["width"] = info.Width, ["height"] = info.Height, ["size"] = new FileInfo(path).Length };
            var jpg = new JObject { ["url"] = CdnBase + name + ".jpg", ["width"] = info.Width, ["height"] = info.Height, ["size"] = Still(path).Length };
            var rendition = new JObject { ["gif"] = gif, ["jpg"] = jpg };
            return new JObject
            {
                ["slug"] = name,
                ["title"] = name.Replace('-', ' ').Replace('_', ' '),
                ["type"] = "gif",
                ["file"] = new JObject { ["xs"] = rendition, ["sm"] = rendition.DeepClone() },
            };
        }

        /// <summary>Serves name.gif from the folder, or its first frame as JPEG for name.jpg.</summary>
        private int Media(string file, HttpListenerResponse response)
        {
            string ext = Path.GetExtension(file);
            string name = Path.GetFileNameWithoutExtension(file);
            string path = Path.Combine(Folder, name + ".gif");
            if (!Name.IsMatch(name) || (ext != ".gif" && ext != ".jpg") || !File.Exists(path))
            {
                return Send(response, 404, "text/plain", Encoding.UTF8.GetBytes("not found"));
            }
            return ext == ".gif"
                ? Send(response, 200, "image/gif", File.ReadAllBytes(path))
                : Send(response, 200, "image/jpeg", Still(path));
        }

        private byte[] Still(string gifPath)
        {
            DateTime stamp = File.GetLastWriteTimeUtc(gifPath);
            if (_stills.TryGetValue(gifPath, out var cached) && cached.Item1 == stamp) return cached.Item2;
            using var image = Image.Load(gifPath);
            using var first = image.Frames.CloneFrame(0);
            using var output = new MemoryStream();
            first.SaveAsJpeg(output);
            byte[] bytes = output.ToArray();
            _stills[gifPath] = (stamp, bytes);
            return bytes;
        }

        private static JObject Error(string message)
        {
            return new JObject { ["result"] = false, ["errors"] = new JObject { ["message"] = new JArray(message) } };
        }

        private static int Int(string text, int fallback, int min, int max)
        {
            return int.TryParse(text, out int value) ? Math.Clamp(value, min, max) : fallback;
        }

        private static int Reply(HttpListenerResponse response, int status, JObject json)
        {
            return Send(response, status, "application/json", Encoding.UTF8.GetBytes(json.ToString(Formatting.None)));
        }

        private static int Send(HttpListenerResponse response, int status, string type, byte[] body)
        {
            response.StatusCode = status;
            response.ContentType = type;
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
            response.Close();
            return status;
        }
    }
}
