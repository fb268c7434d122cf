/*
 * Runs the bridge end to end against the Harness relay and local editors and checks four areas. It
 * checks settings parsing and start-up errors, and the upstream handshake, reconnect, heartbeat
 * and parent-process shutdown. It checks that operations are forwarded to the newest editor and
 * results returned. Tests read messages in the order the bridge sends them, and several rely on
 * fixed delays so that a connection or queued operation is in place before the next step.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;

namespace DalteDex.Bridge.Tests;

public class SettingsTests
{
    [Fact]
    public async Task SettingsFromArgumentsAndEnvironment_MissingOneExitsWithItsName()
    {
        // A value keeps everything after its first '=', so "--token=x=y" gives "x=y". "stray" and
        // "--nokey" parse without error, and sibling mode yields the ":bridge" role.
        var cfg = BridgeConfig.Parse(["--client-id=a", "--token=x=y", "--port=7001", "--mode=sibling", "stray", "--nokey"]);
        Assert.Equal(("a", "x=y", 7001, ":bridge"), (cfg.ClientId, cfg.Token, cfg.LocalPort, cfg.Role));

        // PROJECT_PATH supplies the project when no --project is given. It is cleared in finally
        // because environment variables are process-wide.
        Environment.SetEnvironmentVariable("PROJECT_PATH", "/from/env");
        try { Assert.Equal("/from/env", BridgeConfig.Parse([]).ProjectPath); }
        finally { Environment.SetEnvironmentVariable("PROJECT_PATH", null); }

        // Standard error is captured so the messages from Main can be checked, and it is restored
        // even if an assertion throws.
        var err = new StringWriter();
        var old = Console.Error;
        Console.SetError(err);
        try
        {
            // Leaving out either the client id or the token makes Main return 1, and the error
            // output names the missing setting.
            Assert.Equal(1, await Program.Main(["--token=t", "--project=/p"]));
            Assert.Equal(1, await Program.Main(["--client-id=c", "--project=/p"]));
        }
        finally { Console.SetError(old); }
        Assert.Contains("PELTATEC_CLIENT_ID required", err.ToString());
        Assert.Contains("PELTATEC_TOKEN required", err.ToString());
    }
}

public class UpstreamTests
{
    [Fact]
    public async Task ConnectsWithHeadersAndPing_ReconnectsWhenClosed()
    {
        // A plain Harness is used so this test can read the connection record itself.
        using var h = new Harness(mode: "sibling");
        var headers = await h.Relay.Connections.Reader.ReadAsync(new CancellationTokenSource(5000).Token);
        // The id arrives with the ":bridge" role appended, alongside the token and a fixed client
        // type.
        Assert.Equal(new NameValueHeaders("c1:bridge", "t1", "unity"), headers);
        var ping = await Ws.Next(h.Relay.Messages, skipType: null);
        Assert.Equal("Unity Editor connected", ping["version"]!.GetValue<string>());

        // After the relay closes the link, a new connection must arrive within 8 seconds and start
        // again with a ping.
        await h.Relay.Current!.CloseOutputAsync(System.Net.WebSockets.WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
        await h.Relay.Connections.Reader.ReadAsync(new CancellationTokenSource(8000).Token);
        Assert.Equal("ping", (await Ws.Next(h.Relay.Messages, skipType: null))["type"]!.GetValue<string>());
    }

    [Fact]
    public async Task HeartbeatPingsEveryTwentySeconds()
    {
        using var h = await Harness.Connected();
        // Pings are not skipped here, so the first message after the connect ping must be the one
        // with id "heartbeat", within 25 seconds.
        var beat = await Ws.Next(h.Relay.Messages, 25000, skipType: null);
        Assert.Equal("heartbeat", beat["id"]!.GetValue<string>());
    }

    [Fact]
    public async Task ShutsDownWhenTheParentProcessIsGone()
    {
        // The child process exits after about a second, and the server task must finish within 15
        // seconds of start once that pid is gone.
        using var parent = Process.Start(new ProcessStartInfo("sleep", "1"))!;
        using var h = new Harness(parentPid: parent.Id);
        var done = await Task.WhenAny(h.Run, Task.Delay(15000));
        Assert.Same(h.Run, done);
    }
}

public class EditorTests
{
    [Fact]
    public async Task OpsGoToTheEditorAndResultsBack_NewerEditorReplacesOlder()
    {
        using var h = await Harness.Connected();
        // Three sockets arrive in order: one that never reads, then one that reads, and later
        // "editor". Each newer editor displaces the one before it, and the check at the end shows
        // "first" was closed.
        using var unread = await Editor.Connect(h.Config.LocalPort, reads: false);
        using var first = await Editor.Connect(h.Config.LocalPort);
        // A failed handshake and a web page's socket leave the listener serving.
        using (var bad = new System.Net.Sockets.TcpClient("127.0.0.1", h.Config.LocalPort))
        {
            var stream = bad.GetStream();
            // The upgrade request carries no WebSocket key or version headers, so the listener
            // answers 400 instead of accepting.
            stream.Write(System.Text.Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\nHost: 127.0.0.1\r\nConnection: Upgrade\r\nUpgrade: websocket\r\n\r\n"));
            stream.ReadTimeout = 5000;
            Assert.Equal("HTTP/1.1 400 Bad Request", new StreamReader(stream).ReadLine());
        }
        using var page = new System.Net.WebSockets.ClientWebSocket();
        // A connection that sends an Origin header is refused, as a browser page's would be.
        page.Options.SetRequestHeader("Origin", "http://page.example");
        await Assert.ThrowsAnyAsync<System.Net.WebSockets.WebSocketException>(() => page.ConnectAsync(new Uri($"ws://127.0.0.1:{h.Config.LocalPort}"), new CancellationTokenSource(5000).Token));
        using var editor = await Editor.Connect(h.Config.LocalPort);
        // Gives the bridge time to close the replaced socket before its state is checked.
        await Task.Delay(200);
        Assert.NotEqual(System.Net.WebSockets.WebSocketState.Open, first.Socket.State);

        // The operation reaches the newest editor, and the editor's reply returns to the relay
        // with the same id and result text.
        await h.Relay.Send(Harness.Op("op1", "GET_SCENE"));
        var op = await Ws.Next(editor.Messages);
        Assert.Equal("op1", op["operationId"]!.GetValue<string>());
        await editor.Reply("op1", "scene");
        var result = await h.Relay.Result();
        Assert.Equal(("op1", "scene"), (result["operationId"]!.GetValue<string>(), result["result"]!.GetValue<string>()));
    }

    [Fact]
    public async Task EditorOffline_FileOpsFromDisk_OtherOpsHeldAndFlushedInOrder()
    {
        using var h = await Harness.Connected();
        h.Write("Assets/A.cs", "one\ntwo\n");
        // With no editor connected, READ_SCRIPT is answered from the project folder using the
        // relative path.
        await h.Relay.Send(Harness.Op("r1", "READ_SCRIPT", "{\"scriptPath\":\"Assets/A.cs\"}"));
        var read = Harness.Payload(await h.Relay.Result());
        Assert.Equal("one\ntwo\n", read["content"]!.GetValue<string>());
        // A fileName that matches no file gets an error naming that file.
        await h.Relay.Send(Harness.Op("r2", "READ_SCRIPT", "{\"fileName\":\"Nowhere.cs\"}"));
        Assert.Equal("Script file not found: Nowhere.cs", Harness.Payload(await h.Relay.Result())["error"]!.GetValue<string>());

        // These four are held rather than answered, GREP_SCRIPTS included, and must reach the
        // editor in the order sent once it connects.
        await h.Relay.Send(Harness.Op("h1", "PLAY"));
        await h.Relay.Send(Harness.Op("h2", "STOP"));
        await h.Relay.Send(Harness.Op("h3", "GET_SCENE"));
        await h.Relay.Send(Harness.Op("h4", "GREP_SCRIPTS", "{\"pattern\":\"one\"}"));
        // Lets all four operations reach the bridge before the editor exists.
        await Task.Delay(300);
        using var editor = await Editor.Connect(h.Config.LocalPort);
        var ids = new List<string>();
        for (int i = 0; i < 4; i++) ids.Add((await Ws.Next(editor.Messages))["operationId"]!.GetValue<string>());
        Assert.Equal(["h1", "h2", "h3", "h4"], ids);
    }

    [Fact]
    public async Task SilentEditor_FileOpFallsBackToDiskAfterTimeout()
    {
        using var h = await Harness.Connected();
        h.Write("Assets/B.cs", "class B {}");
        using var editor = await Editor.Connect(h.Config.LocalPort);
        // The editor receives the request but never answers. The disk result must come no sooner
        // than 2400 ms and within the 6-second wait.
        var sent = Stopwatch.StartNew();
        await h.Relay.Send(Harness.Op("r2", "READ_SCRIPT", "{\"fileName\":\"B.cs\"}"));
        await Ws.Next(editor.Messages);
        var result = await h.Relay.Result(6000);
        Assert.True(sent.ElapsedMilliseconds >= 2400);
        Assert.Equal("class B {}", Harness.Payload(result)["content"]!.GetValue<string>());
    }

    [Fact]
    public async Task ScriptUpdateWritesDiskAndNudgesTheEditor()
    {
        using var h = await Harness.Connected();
        h.Write("Assets/C.cs", "int x = 1;\nint y = 2;\n");
        h.Write("Assets/D.cs", "int z = 3;\n");
        using var editor = await Editor.Connect(h.Config.LocalPort);

        await h.Relay.Send(Harness.Op("u1", "SCRIPT_UPDATE", "{\"scriptPath\":\"Assets/C.cs\",\"oldText\":\"y = 2\",\"newText\":\"y = 5\"}"));
        var single = await h.Relay.Result();
        Assert.True(single["metadata"]!["success"]!.GetValue<bool>());
        Assert.Equal(2, Harness.Payload(single)["line"]!.GetValue<int>());
        Assert.Equal("[{\"Idx\":0,\"Line\":2,\"Count\":1}]", Harness.Payload(single)["results"]!.ToJsonString());
        Assert.Equal("int x = 1;\nint y = 5;\n", h.Read("Assets/C.cs"));
        var nudge = await Ws.Next(editor.Messages);
        Assert.Equal(("FORCE_REFRESH_ASSETS", "bridge_refresh_u1"), (nudge["operationType"]!.GetValue<string>(), nudge["operationId"]!.GetValue<string>()));

        // Entries may give an edits list or a single oldText/newText. "D.cs" is found as
        // Assets/D.cs, and each file reports its relative path, edit count, replacements and
        // per-edit results.
        await h.Relay.Send(Harness.Op("u2", "SCRIPT_UPDATE",
            "{\"files\":[{\"scriptPath\":\"Assets/C.cs\",\"edits\":[{\"oldText\":\"x = 1\",\"newText\":\"x = 0\"}]},{\"fileName\":\"D.cs\",\"oldText\":\"3\",\"newText\":\"4\"}]}"));
        var batch = Harness.Payload(await h.Relay.Result());
        Assert.Equal(2, batch["files"]!.GetValue<int>());
        Assert.Equal("[{\"Path\":\"Assets/C.cs\",\"Edits\":1,\"Replaced\":1,\"Results\":[{\"Idx\":0,\"Line\":1,\"Count\":1}]},"
            + "{\"Path\":\"Assets/D.cs\",\"Edits\":1,\"Replaced\":1,\"Results\":[{\"Idx\":0,\"Line\":1,\"Count\":1}]}]", batch["results"]!.ToJsonString());
        Assert.Equal(("int x = 0;\nint y = 5;\n", "int z = 4;\n"), (h.Read("Assets/C.cs"), h.Read("Assets/D.cs")));

        // A second harness whose project path ends in "/" must still resolve and edit files under
        // it.
        using var trailing = await Harness.Connected(projectSuffix: "/");
        trailing.Write("Assets/T.cs", "t = 1");
        await trailing.Relay.Send(Harness.Op("u3", "SCRIPT_UPDATE", "{\"scriptPath\":\"Assets/T.cs\",\"oldText\":\"1\",\"newText\":\"2\"}"));
        Assert.True((await trailing.Relay.Result())["metadata"]!["success"]!.GetValue<bool>());
        Assert.Equal("t = 2", trailing.Read("Assets/T.cs"));
    }
}
