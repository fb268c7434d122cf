/*
 * Sets up a running BridgeServer between a fake relay and fake editors so tests can watch both of
 * its WebSocket sides. Every socket is drained by Ws.Pump into an unbounded channel of raw
 * strings, and tests pull parsed JSON from those channels with Ws.Next under a timeout. Relay
 * accepts the bridge's upstream connection, queues its headers on Connections, and keeps the
 * newest socket for sending. Harness builds the bridge's settings as command-line arguments that
 * point at the relay's port, a temporary project folder and a fresh local port, then starts the
 * server. Harness.Connected waits until the upstream link is open and its first message has been
 * taken from the channel.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using DalteDex.Bridge;

namespace DalteDex.Bridge.Tests;

static class Ws
{
    /// <summary>
    /// Binding to port 0 lets the OS choose a port; the number is read and the listener stopped, so
    /// the caller gets the port but not a socket on it.
    /// </summary>
    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>
    /// The whole text goes out as one final text frame.
    /// </summary>
    public static Task Send(WebSocket ws, string text) =>
        ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);

    // Reads messages into the channel until the socket closes.
    public static async Task Pump(WebSocket ws, ChannelWriter<string> into)
    {
        // The 64 KiB buffer is reused for every read; a longer message is built up across reads in
        // the MemoryStream until EndOfMessage.
        var buffer = new byte[64 * 1024];
        try
        {
            while (ws.State == WebSocketState.Open)
            {
                // A fresh stream per message keeps the bytes of successive messages apart.
                using var ms = new MemoryStream();
                WebSocketReceiveResult res;
                do
                {
                    res = await ws.ReceiveAsync(buffer, CancellationToken.None);
                    // On a close frame the pump sends its own close and returns without completing
                    // the channel, so a later Next on this channel waits out its timeout.
                    if (res.MessageType == WebSocketMessageType.Close) { await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None); return; }
                    ms.Write(buffer, 0, res.Count);
                } while (!res.EndOfMessage);
                await into.WriteAsync(Encoding.UTF8.GetString(ms.ToArray()));
            }
        }
        catch { }
    }

    /// <summary>
    /// The single token covers the whole call, so skipped messages use up the same ms budget, and
    /// running out throws OperationCanceledException from ReadAsync. Skipped messages are consumed
    /// and lost. With skipType null the first message is returned whatever its type.
    /// </summary>
    public static async Task<JsonNode> Next(Channel<string> from, int ms = 5000, string? skipType = "ping")
    {
        using var cts = new CancellationTokenSource(ms);
        while (true)
        {
            var node = JsonNode.Parse(await from.Reader.ReadAsync(cts.Token))!;
            // A message without a "type" field never equals skipType, so it is returned.
            if (skipType == null || node["type"]?.GetValue<string>() != skipType) return node;
        }
    }
}

// The test's relay server: accepts the bridge upstream, records its headers and messages.
sealed class Relay : IDisposable
{
    readonly HttpListener _listener = new();
    /// <summary>
    /// The port is chosen when the object is built, before the constructor adds it as the listener
    /// prefix.
    /// </summary>
    public int Port { get; } = Ws.FreePort();
    public Channel<string> Messages { get; } = Channel.CreateUnbounded<string>();
    public Channel<NameValueHeaders> Connections { get; } = Channel.CreateUnbounded<NameValueHeaders>();
    /// <summary>
    /// Holds the last accepted socket; after the bridge reconnects, Send goes to the new one.
    /// </summary>
    public WebSocket? Current;

    public Relay()
    {
        _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        _listener.Start();
        // Accept loop on a background task; once Dispose stops the listener, GetContextAsync
        // throws and the loop returns.
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                // Headers are read from the HTTP upgrade request; a missing header becomes null.
                var headers = new NameValueHeaders(ctx.Request.Headers["x-client-id"], ctx.Request.Headers["x-client-token"], ctx.Request.Headers["x-client-type"]);
                var ws = (await ctx.AcceptWebSocketAsync(null)).WebSocket;
                Current = ws;
                // The headers are queued before pumping starts, so a test that has read
                // Connections knows a socket is open and Current is set.
                await Connections.Writer.WriteAsync(headers);
                _ = Ws.Pump(ws, Messages.Writer);
            }
        });
    }

    /// <summary>
    /// Requires an accepted connection, since Current is dereferenced.
    /// </summary>
    public Task Send(string json) => Ws.Send(Current!, json);

    public async Task<JsonNode> Result(int ms = 5000)
    {
        var node = await Ws.Next(Messages, ms);
        // Any message other than a ping must be an operation result, or the calling test fails
        // here.
        Assert.Equal("operation_result", node["type"]!.GetValue<string>());
        return node;
    }

    public void Dispose() { try { _listener.Stop(); } catch { } }
}

/// <summary>
/// Record equality lets a test compare all three headers at once with Assert.Equal.
/// </summary>
record NameValueHeaders(string? ClientId, string? Token, string? Type);

// The test's editor: a client of the bridge's local port.
sealed class Editor : IDisposable
{
    public ClientWebSocket Socket { get; } = new();
    public Channel<string> Messages { get; } = Channel.CreateUnbounded<string>();

    /// <summary>
    /// With reads false nothing drains the socket, which models an editor that is connected but
    /// never reads. The connect attempt is cancelled after 5 seconds, and the 200 ms pause gives
    /// the bridge time to register the socket.
    /// </summary>
    public static async Task<Editor> Connect(int port, bool reads = true)
    {
        var e = new Editor();
        await e.Socket.ConnectAsync(new Uri($"ws://127.0.0.1:{port}"), new CancellationTokenSource(5000).Token);
        if (reads) _ = Ws.Pump(e.Socket, e.Messages.Writer);
        await Task.Delay(200);
        return e;
    }

    /// <summary>
    /// operationId and result are spliced into the JSON without escaping, so callers pass text
    /// without quotes or backslashes.
    /// </summary>
    public Task Reply(string operationId, string result) =>
        Ws.Send(Socket, $"{{\"type\":\"operation_result\",\"operationId\":\"{operationId}\",\"result\":\"{result}\",\"metadata\":{{\"success\":true}}}}");

    public void Dispose() => Socket.Dispose();
}

// A running BridgeServer between a test relay and a project folder.
sealed class Harness : IDisposable
{
    /// <summary>
    /// Field initializers run before the constructor body, so Relay.Port is known when the
    /// arguments are built.
    /// </summary>
    public Relay Relay { get; } = new();
    public string Project { get; } = Directory.CreateTempSubdirectory("bridge").FullName;
    public BridgeConfig Config { get; }
    public BridgeServer Server { get; }
    public Task Run { get; }

    /// <summary>
    /// projectSuffix is appended to the folder path, for example "/" to give a trailing separator.
    /// Run is the server task, kept so tests can watch it finish.
    /// </summary>
    public Harness(string mode = "proxy", int parentPid = 0, string projectSuffix = "")
    {
        Directory.CreateDirectory(Path.Combine(Project, "Assets"));
        Config = BridgeConfig.Parse([$"--server=ws://127.0.0.1:{Relay.Port}", "--client-id=c1", "--token=t1",
            $"--project={Project}{projectSuffix}", $"--port={Ws.FreePort()}", $"--mode={mode}", $"--parent-pid={parentPid}"]);
        Server = new BridgeServer(Config);
        Run = Server.RunAsync();
    }

    /// <summary>
    /// Consumes the connection record and the first message, so a test's next read sees only what
    /// follows the connect ping.
    /// </summary>
    public static async Task<Harness> Connected(string mode = "proxy", string projectSuffix = "")
    {
        var h = new Harness(mode, projectSuffix: projectSuffix);
        await h.Relay.Connections.Reader.ReadAsync(new CancellationTokenSource(5000).Token);
        await Ws.Next(h.Relay.Messages, skipType: null); // the connect ping
        await Task.Delay(200);                           // the local listener is up
        return h;
    }

    /// <summary>
    /// Creates any missing parent folders and returns the absolute path.
    /// </summary>
    public string Write(string relative, string content)
    {
        var path = Path.Combine(Project, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    public string Read(string relative) => File.ReadAllText(Path.Combine(Project, relative));

    /// <summary>
    /// parameters must already be a JSON object; id and type are inserted unescaped.
    /// </summary>
    public static string Op(string id, string type, string parameters = "{}") =>
        $"{{\"type\":\"operation\",\"operationType\":\"{type}\",\"operationId\":\"{id}\",\"parameters\":{parameters}}}";

    /// <summary>
    /// The result field holds JSON encoded as a string, so it is parsed a second time to reach
    /// fields such as content or error.
    /// </summary>
    public static JsonNode Payload(JsonNode result) => JsonNode.Parse(result["result"]!.GetValue<string>())!;

    /// <summary>
    /// The server is disposed first, then the relay; deleting the folder is best effort.
    /// </summary>
    public void Dispose()
    {
        Server.Dispose();
        Relay.Dispose();
        try { Directory.Delete(Project, true); } catch { }
    }
}
