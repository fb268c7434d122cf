// Stand-in for the editor that the DalteDex bridge serves locally (a host program is not rebuilt).
// Connects to ws://127.0.0.1:PORT, prints each operation it receives and answers it with an
// operation_result; with --silent it answers nothing (so the bridge's disk fallback can be seen).
// It does not reconnect: start it again to connect again.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

int port = args.Length > 0 ? int.Parse(args[0]) : 9090;
bool silent = args.Contains("--silent");
using var ws = new ClientWebSocket();
await ws.ConnectAsync(new Uri($"ws://127.0.0.1:{port}"), CancellationToken.None);
Console.WriteLine($"editor connected to ws://127.0.0.1:{port}{(silent ? " (silent)" : "")}");
var buffer = new byte[64 * 1024];
while (ws.State == WebSocketState.Open)
{
    using var ms = new MemoryStream();
    WebSocketReceiveResult res;
    do
    {
        res = await ws.ReceiveAsync(buffer, CancellationToken.None);
        if (res.MessageType == WebSocketMessageType.Close) {
            Console.WriteLine("closed by bridge");
            await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
            return;
        }
        ms.Write(buffer, 0, res.Count);
    } while (!res.EndOfMessage);
    string raw = Encoding.UTF8.GetString(ms.ToArray());
    Console.WriteLine("op " + raw);
    if (silent) continue;
    var msg = JsonNode.Parse(raw);
    string op = msg?["operationType"]?.GetValue<string>() ?? msg?["tool"]?.GetValue<string>() ?? "";
    string reply = JsonSerializer.Serialize(new
    {
        type = "operation_result",
        operationId = msg?["operationId"]?.GetValue<string>(),
        result = JsonSerializer.Serialize(new { success = true, handledBy = "editor", operation = op }),
        metadata = new { success = true }
    });
    await ws.SendAsync(Encoding.UTF8.GetBytes(reply), WebSocketMessageType.Text, true, CancellationToken.None);
}
