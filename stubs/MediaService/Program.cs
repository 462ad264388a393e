// Stand-in for the GIF search service (KLIPY API) and its CDN: the command that starts MediaServer.
using System;
using System.Threading;
using MediaService;

string folder = null, key = null;
int port = 8787;
for (int i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--folder": folder = args[i + 1]; break;
        case "--key": key = args[i + 1]; break;
        case "--port": port = int.Parse(args[i + 1]); break;
    }
}
if (folder == null || string.IsNullOrEmpty(key))
{
    Console.Error.WriteLine("usage: MediaService --folder DIR --key KEY [--port 8787]");
    return 2;
}
MediaServer server = MediaServer.Start(folder, key, port);
Console.WriteLine("media service stand-in on " + server.BaseUrl + ", GIFs from " + server.Folder
    + " (set VIKINGOS_MEDIA_BASE=" + server.BaseUrl + " for the host)");
var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.Set();
stop.Wait();
server.Stop();
return 0;
