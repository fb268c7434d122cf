// Stand-in for the relay server that the DalteDex bridge connects to upstream (a server that
// commands other machines is not rebuilt). A WebSocket server on 127.0.0.1:PORT: prints the
// x-client-* headers of each connection and each message the bridge sends; each line typed on
// standard input is sent to the connected bridge as one message.
using System.Net;
using System.Net.WebSockets;
using System.Text;

int port = args.Length > 0 ? int.Parse(args[0]) : 8765;
WebSocket? bridge = null;
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"relay listening on ws://127.0.0.1:{port}");

_ = Task.Run(async () =>
{
    string? line;
    while ((line = Console.ReadLine()) != null)
    {
        if (line.Length == 0) continue;
        if (bridge is { State: WebSocketState.Open } ws)
            await ws.SendAsync(Encoding.UTF8.GetBytes(line), WebSocketMessageType.Text, true, CancellationToken.None);
        else Console.WriteLine("no bridge connected");
    }
});

while (true)
{
    var ctx = await listener.GetContextAsync();
    if (!ctx.Request.IsWebSocketRequest) { ctx.Response.StatusCode = 400; ctx.Response.Close(); continue; }
    foreach (var name in ctx.Request.Headers.AllKeys)
        if (name != null && name.StartsWith("x-client-", StringComparison.OrdinalIgnoreCase))
            Console.WriteLine($"header {name.ToLowerInvariant()}: {ctx.Request.Headers[name]}");
    var ws = (await ctx.AcceptWebSocketAsync(null)).WebSocket;
    bridge = ws;
    _ = Task.Run(async () =>
    {
        var buffer = new byte[64 * 1024];
        try
        {
            while (ws.State == WebSocketState.Open)
            {
                using var ms = new MemoryStream();
                WebSocketReceiveResult res;
                do
                {
                    res = await ws.ReceiveAsync(buffer, CancellationToken.None);
                    if (res.MessageType == WebSocketMessageType.Close) { Console.WriteLine("bridge disconnected"); return; }
                    ms.Write(buffer, 0, res.Count);
                } while (!res.EndOfMessage);
                Console.WriteLine("recv " + Encoding.UTF8.GetString(ms.ToArray()));
            }
        }
        catch (Exception ex) { Console.WriteLine("bridge error: " + ex.Message); }
    });
}
