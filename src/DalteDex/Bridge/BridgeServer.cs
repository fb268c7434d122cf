/*
 * Relays JSON operations between an upstream WebSocket server and one local Unity editor socket.
 * RunAsync starts three background loops: a reconnecting upstream client, a loopback HttpListener
 * for Unity, and an optional parent-process watchdog. It then waits on the shutdown token. Server
 * messages that carry an operationId are routed as follows: script updates are applied to disk
 * here, other operations go to Unity while its socket is open, file reads are served from disk
 * while it is offline, and anything else is queued until Unity reconnects. Unity's replies are
 * relayed upstream unchanged, and a per-operation timer decides whether Unity's answer or a disk
 * read is the one the server receives. The current Unity socket is guarded by _unityLock, and each
 * socket has its own send semaphore.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace DalteDex.Bridge
{
    /// <summary>
    /// Holds the upstream client socket and the current Unity socket, plus the loops that pump
    /// them. Dispose cancels the shared shutdown token and closes both sockets.
    /// </summary>
    public sealed class BridgeServer : IDisposable
    {
        // File ops the bridge can serve from disk when Unity is offline or slow: single-file reads.
        // Everything else (searches, listings, analysis, mutations, scene, play mode, console, info,
        // screenshots) is Unity's.
        private static readonly HashSet<string> FsTools = new(StringComparer.OrdinalIgnoreCase)
        {
            "READ_SCRIPT", "READ_SCRIPT_RANGE"
        };

        // The bridge performs these natively (writes straight to disk) — works offline, no recompile needed.
        private static readonly HashSet<string> BridgeOwned = new(StringComparer.OrdinalIgnoreCase)
        {
            "SCRIPT_UPDATE", "UNITY_SCRIPT_UPDATE"
        };

        /// <summary>
        /// Supplies the ports, server URL, identity headers, mode and parent pid. Its ProjectPath
        /// anchors every disk read, write and path check below.
        /// </summary>
        private readonly BridgeConfig _config;
        /// <summary>
        /// A new socket is created on each connect attempt and the field is nulled once that
        /// connection ends. SendRawToServer reads it without a lock and sends only while it is
        /// open.
        /// </summary>
        private ClientWebSocket? _serverWs;
        /// <summary>
        /// The current Unity socket. It is assigned only under _unityLock, both when a new
        /// connection replaces it and when its handler finishes.
        /// </summary>
        private WebSocket? _unityWs;
        private readonly object _unityLock = new();

        // Ops that arrive while Unity is offline (recompiling, or the window wasn't reopened yet).
        private readonly ConcurrentQueue<string> _heldOps = new();
        // Per-operation fallback timers: if Unity doesn't answer a file op within 2.5s, the bridge reads from disk.
        private readonly ConcurrentDictionary<string, CancellationTokenSource> _pendingFallback = new();
        // Ops already answered from disk: Unity's late result for them is not sent on.
        private readonly ConcurrentDictionary<string, byte> _servedFromDisk = new();
        // A WebSocket takes one send at a time, so each socket's sends queue here.
        private readonly SemaphoreSlim _serverSend = new(1, 1), _unitySend = new(1, 1);

        /// <summary>
        /// Cancelled by Dispose or by the parent watchdog. Its token stops the upstream loop, the
        /// listener loop, every Unity handler and RunAsync's wait.
        /// </summary>
        private readonly CancellationTokenSource _shutdownCts = new();
        /// <summary>
        /// Replaced with a fresh source on every start and stop, so a cancelled source is never
        /// handed to the next heartbeat loop.
        /// </summary>
        private CancellationTokenSource _heartbeatCts = new();
        /// <summary>
        /// Non-null while a heartbeat loop is running. StartHeartbeat checks it so a second loop is
        /// not started.
        /// </summary>
        private Task? _heartbeatTask;
        private const int HeartbeatIntervalMs = 20000;
        private const int FallbackTimeoutMs = 2500;
        private const int ConnectTimeoutMs = 10000;

        public BridgeServer(BridgeConfig config) => _config = config;

        /// <summary>
        /// Starts the loops fire-and-forget, then blocks until shutdown. The cancellation exception
        /// is swallowed, so RunAsync completes normally once the token is cancelled.
        /// </summary>
        public async Task RunAsync()
        {
            Log($"ready - Unity -> ws://127.0.0.1:{_config.LocalPort} -> {_config.ServerUrl} (mode={_config.Mode})");

            // These tasks are discarded and their exceptions are never observed here, so each loop
            // catches its own errors.
            _ = Task.Run(() => ConnectToServerAsync(_shutdownCts.Token));
            _ = Task.Run(() => StartLocalServerAsync(_shutdownCts.Token));

            // A zero or negative pid means no watchdog runs, and the bridge lives until it is
            // disposed.
            if (_config.ParentPid > 0)
            {
                Log($"watching parent pid {_config.ParentPid}");
                _ = Task.Run(() => ParentWatchdogAsync(_shutdownCts.Token));
            }

            try { await Task.Delay(Timeout.Infinite, _shutdownCts.Token); }
            catch (OperationCanceledException) { }
        }

        // ==================== upstream (to the server) =====================
        private async Task ConnectToServerAsync(CancellationToken ct)
        {
            // While the upstream socket is open, the loop rechecks it once a second. Otherwise it
            // builds a new client, connects, pumps messages until the connection ends, then waits
            // 2 s and tries again.
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    if (_serverWs?.State == WebSocketState.Open)
                    {
                        await Task.Delay(1000, ct);
                        continue;
                    }
                    // A ClientWebSocket cannot connect a second time, so any previous instance is
                    // disposed and a new one is built for each attempt.
                    _serverWs?.Dispose();
                    _serverWs = new ClientWebSocket();
                    // The id header is ClientId followed directly by Role. For example, ClientId
                    // abc and Role 2 send abc2.
                    _serverWs.Options.SetRequestHeader("x-client-id", _config.ClientId + _config.Role);
                    _serverWs.Options.SetRequestHeader("x-client-token", _config.Token);
                    _serverWs.Options.SetRequestHeader("x-client-type", "unity");
                    // The linked source cancels the connect after 10 s or on shutdown, whichever
                    // comes first. It is disposed right after the connect, so receiving uses only
                    // ct.
                    using (var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                    {
                        connectCts.CancelAfter(TimeSpan.FromMilliseconds(ConnectTimeoutMs));
                        await _serverWs.ConnectAsync(new Uri(_config.ServerUrl), connectCts.Token);
                    }
                    Log($"upstream connected (id={_config.ClientId}{_config.Role}, mode={_config.Mode})");
                    // The first message after connecting is a ping with a fresh 32-hex-digit id.
                    // Heartbeats that follow all reuse the fixed id "heartbeat".
                    SendToServer(new { type = "ping", id = Guid.NewGuid().ToString("N"), version = "Unity Editor connected" });
                    StartHeartbeat();
                    // Returns only when the upstream socket closes, a receive fails, or shutdown
                    // begins.
                    await ReceiveFromServerAsync(ct);
                }
                catch (Exception ex)
                {
                    // Exceptions raised by shutdown end the loop quietly instead of being logged
                    // as errors.
                    if (ct.IsCancellationRequested) break;
                    Log($"upstream error: {ex.Message}");
                }
                // Every way out of a connection stops the heartbeat and drops the socket. From
                // then until the reconnect, SendRawToServer sends nothing upstream.
                StopHeartbeat();
                _serverWs?.Dispose();
                _serverWs = null;
                if (!ct.IsCancellationRequested)
                {
                    Log("upstream closed - reconnecting in 2s");
                    await Task.Delay(2000, ct);
                }
            }
        }

        private async Task ReceiveFromServerAsync(CancellationToken ct)
        {
            // One 64 KB buffer is reused for every receive. A larger message arrives in several
            // frames that are joined in the memory stream until EndOfMessage.
            var buffer = new byte[64 * 1024];
            while (_serverWs is { State: WebSocketState.Open } && !ct.IsCancellationRequested)
            {
                try
                {
                    using var ms = new MemoryStream();
                    WebSocketReceiveResult res;
                    do
                    {
                        res = await _serverWs.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
                        // A close frame ends the pump, and the outer loop then reconnects.
                        if (res.MessageType == WebSocketMessageType.Close) { Log("upstream closed by server"); return; }
                        ms.Write(buffer, 0, res.Count);
                    } while (!res.EndOfMessage);
                    // Each complete message is decoded as UTF-8 and handled synchronously before
                    // the next receive, so server operations are processed in the order they
                    // arrive.
                    OnServerMessage(Encoding.UTF8.GetString(ms.ToArray()));
                }
                catch (Exception ex)
                {
                    // Any receive error ends this connection rather than retrying on the same
                    // socket.
                    if (ct.IsCancellationRequested) break;
                    Log($"server receive error: {ex.Message}");
                    break;
                }
            }
        }

        // ==================== local listener (Unity connects here) =====================
        private async Task StartLocalServerAsync(CancellationToken ct)
        {
            try
            {
                var listener = new HttpListener();
                listener.Prefixes.Add($"http://127.0.0.1:{_config.LocalPort}/");
                listener.Start();
                Log($"listening on ws://127.0.0.1:{_config.LocalPort}");

                while (!ct.IsCancellationRequested)
                {
                    HttpListenerContext ctx;
                    // GetContextAsync takes no token, so a listener exception is treated as the
                    // end signal during shutdown and skipped otherwise.
                    try { ctx = await listener.GetContextAsync(); }
                    catch (HttpListenerException) { if (ct.IsCancellationRequested) break; continue; }

                    // Requests that are not WebSocket upgrades get 400 and are closed without any
                    // further handling.
                    if (!ctx.Request.IsWebSocketRequest)
                    {
                        ctx.Response.StatusCode = 400;
                        ctx.Response.Close();
                        continue;
                    }
                    // Browsers send an Origin with every WebSocket handshake and Unity sends none,
                    // so a web page cannot take Unity's place.
                    if (ctx.Request.Headers["Origin"] != null)
                    {
                        ctx.Response.StatusCode = 403;
                        ctx.Response.Close();
                        continue;
                    }
                    HttpListenerWebSocketContext wsCtx;
                    try { wsCtx = await ctx.AcceptWebSocketAsync(null); }
                    catch (Exception ex) { Log($"local handshake failed: {ex.Message}"); ctx.Response.StatusCode = 400; ctx.Response.Abort(); continue; }
                    var unityWs = wsCtx.WebSocket;
                    // The swap happens under the lock, so IsUnityOnline, ForwardToUnity and the
                    // script-update nudge never act on a socket that is halfway through being
                    // replaced.
                    lock (_unityLock)
                    {
                        // Only one Unity socket is active. A newer connection closes the older
                        // one without waiting (an unanswered close aborts it after 1s), and the old
                        // handler's finally then leaves _unityWs alone because it no longer matches.
                        if (_unityWs is { State: WebSocketState.Open })
                        {
                            // The close is not awaited; the 1 s token limits how long it runs.
                            // Errors from starting it are ignored.
                            try { _ = _unityWs.CloseAsync(WebSocketCloseStatus.NormalClosure, "replaced", new CancellationTokenSource(1000).Token); } catch { }
                        }
                        _unityWs = unityWs;
                    }
                    Log("Unity connected locally");
                    // Each connection runs in its own handler. The replaced socket's handler ends
                    // once its receive sees the close or fails.
                    _ = Task.Run(() => HandleUnityConnectionAsync(unityWs, ct));
                }
            }
            catch (Exception ex)
            {
                // Errors before the loop, such as Start failing to register the prefix, end up
                // here and stop the listener for the rest of the process; nothing restarts it.
                if (!ct.IsCancellationRequested)
                    Log($"local server error: {ex.Message}");
            }
        }

        /// <summary>
        /// Serves one Unity socket: it first sends every operation held while Unity was offline,
        /// then feeds Unity's messages to OnUnityMessage until a close, an error or shutdown.
        /// </summary>
        private async Task HandleUnityConnectionAsync(WebSocket unityWs, CancellationToken ct)
        {
            var buffer = new byte[64 * 1024];
            try
            {
                // First: flush anything held while Unity was away (recompile window).
                if (!_heldOps.IsEmpty)
                {
                    // Held operations leave in the order they were queued, and each send is
                    // awaited before the next dequeue.
                    Log($"flushing {_heldOps.Count} held operation(s) to Unity");
                    // The state is checked before each dequeue, so if the socket closes mid-flush,
                    // the rest stay queued.
                    while (unityWs.State == WebSocketState.Open && _heldOps.TryDequeue(out var op))
                        await SendAsync(unityWs, _unitySend, op);
                }

                // Held operations are flushed before the receive loop starts, so they reach Unity
                // ahead of any new operation this handler could trigger.
                while (unityWs.State == WebSocketState.Open && !ct.IsCancellationRequested)
                {
                    using var ms = new MemoryStream();
                    WebSocketReceiveResult res;
                    do
                    {
                        res = await unityWs.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
                        // A close frame is treated as a disconnect. The finally block below still
                        // runs, clearing the field and disposing the socket.
                        if (res.MessageType == WebSocketMessageType.Close) { Log("Unity disconnected locally (recompile?)"); return; }
                        ms.Write(buffer, 0, res.Count);
                    } while (!res.EndOfMessage);
                    OnUnityMessage(Encoding.UTF8.GetString(ms.ToArray()));
                }
            }
            catch (Exception ex)
            {
                if (!ct.IsCancellationRequested)
                    Log($"Unity socket error: {ex.Message}");
            }
            finally
            {
                // The field is cleared only if it still points at this socket. A handler whose
                // socket was replaced therefore leaves the newer connection in place. Once the
                // field is cleared, IsUnityOnline is false and new operations are queued.
                lock (_unityLock)
                {
                    if (ReferenceEquals(_unityWs, unityWs)) _unityWs = null;
                }
                unityWs.Dispose();
            }
        }

        // ==================== message handling =====================

        /// <summary>From the server: a tool-call operation.</summary>
        private void OnServerMessage(string raw)
        {
            // Text that is not valid JSON is dropped with no reply and no log entry.
            JsonNode? msg;
            try { msg = JsonNode.Parse(raw); } catch { return; }
            // The operation name comes from operationType, falling back to tool, and is
            // upper-cased for logs and lookups. For example, "read_script" becomes "READ_SCRIPT".
            // If both are missing the name is empty and matches neither set.
            string op = (msg?["operationType"]?.GetValue<string>() ?? msg?["tool"]?.GetValue<string>() ?? "").ToUpperInvariant();
            string? id = msg?["operationId"]?.GetValue<string>();
            // A message without operationId is not treated as an operation, so nothing is
            // forwarded, queued or answered for it.
            if (string.IsNullOrEmpty(id))
            {
                // Non-operation message from the server (ping/acks): ignore except logging
                string t = msg?["type"]?.GetValue<string>() ?? "?";
                Log($"server non-op message: {t}");
                return;
            }

            Log($"server-> op={op} id={id} unityOnline={IsUnityOnline()}");

            // Script updates are handled here whether or not Unity is connected.
            if (BridgeOwned.Contains(op))
            {
                // SCRIPT_UPDATE owned by bridge directly (writes to disk, no recompile needed)
                HandleScriptUpdate(msg!);
                return;
            }

            if (IsUnityOnline())
            {
                ForwardToUnity(msg!, raw, op);
            }
            else
            {
                // Unity offline (recompile window / reopen gap): serve file ops from disk; hold the rest.
                if (FsTools.Contains(op))
                {
                    HandleFsRead(msg!);
                }
                else
                {
                    // The raw text is queued unchanged, so Unity later receives exactly what the
                    // server sent.
                    _heldOps.Enqueue(raw);
                    Log($"holding {op} - Unity offline (queued={_heldOps.Count})");
                }
            }
        }

        /// <summary>
        /// Sends the message only if the Unity socket is still open when the lock is taken. For
        /// READ_SCRIPT and READ_SCRIPT_RANGE it also arms a disk-read timer keyed by operationId.
        /// </summary>
        private void ForwardToUnity(JsonNode msg, string raw, string op)
        {
            string? id = msg["operationId"]?.GetValue<string>();
            lock (_unityLock)
            {
                if (_unityWs is { State: WebSocketState.Open } ws)
                {
                    // The send is not awaited. The _unitySend gate orders it with other sends to
                    // Unity.
                    _ = SendAsync(ws, _unitySend, raw);

                    // File ops get a fallback: if Unity doesn't answer in 2.5s, bridge reads from disk.
                    if (FsTools.Contains(op) && !string.IsNullOrEmpty(id))
                    {
                        // Each forward gets its own token source. If the same id is forwarded
                        // again, the older timer is cancelled so only the newest one can fire.
                        var cts = new CancellationTokenSource();
                        _pendingFallback.AddOrUpdate(id, cts, (_, old) => { old.Cancel(); return cts; });
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                // If Unity's operation_result arrives first, OnUnityMessage
                                // cancels this token and the delay throws TaskCanceledException.
                                await Task.Delay(FallbackTimeoutMs, cts.Token);
                                // Whichever side removes the entry first wins: this timer or
                                // OnUnityMessage. For example, if Unity answers at 3.0 s, the
                                // timer already won at 2.5 s and recorded the id in
                                // _servedFromDisk. The late result is then found there, removed
                                // and dropped.
                                if (_pendingFallback.TryRemove(id, out var remaining))
                                {
                                    _servedFromDisk[id] = 0;
                                    Log($"fallback: Unity did not answer {op} in {FallbackTimeoutMs}ms - reading disk");
                                    // The parsed message captured at forward time is reused, so
                                    // the disk read uses the same parameters Unity received.
                                    HandleFsRead(msg);
                                }
                            }
                            catch (TaskCanceledException) { }
                        });
                    }
                }
            }
        }

        /// <summary>
        /// The value is only a snapshot; the socket can close or be replaced right after the lock
        /// is released.
        /// </summary>
        private bool IsUnityOnline()
        {
            lock (_unityLock) return _unityWs is { State: WebSocketState.Open };
        }

        /// <summary>From Unity: pass every message back to the server as-is.</summary>
        private void OnUnityMessage(string raw)
        {
            JsonNode? msg = null;
            try { msg = JsonNode.Parse(raw); } catch { }
            string type = msg?["type"]?.GetValue<string>() ?? "-";
            // The id is read from "id" first and from "operationId" only when "id" is missing.
            string? id = msg?["id"]?.GetValue<string>() ?? msg?["operationId"]?.GetValue<string>();

            if (type == "operation_result")
            {
                // Cancel the disk-read fallback if Unity answered.
                if (id != null && _pendingFallback.TryRemove(id, out var cts)) cts.Cancel();
                else if (id != null && _servedFromDisk.TryRemove(id, out _)) { Log($"unity-> late operation_result id={id} dropped: answered from disk"); return; }
                Log($"unity-> operation_result id={id}");
            }
            else
            {
                Log($"unity-> type={type} {raw.Length}B");
            }

            SendRawToServer(raw);
        }

        // ==================== heartbeat =====================

        private void StartHeartbeat()
        {
            // The guard keeps StartHeartbeat from starting a second loop while one is running.
            // StopHeartbeat clears the task so the next connection starts a fresh one.
            if (_heartbeatTask != null) return;
            _heartbeatCts = new CancellationTokenSource();
            var ct = _heartbeatCts.Token;
            _heartbeatTask = Task.Run(async () =>
            {
                while (!ct.IsCancellationRequested)
                {
                    // Cancelling the token makes the delay throw, which ends the loop inside the
                    // discarded task.
                    await Task.Delay(HeartbeatIntervalMs, ct);
                    SendToServer(new { type = "ping", id = "heartbeat" });
                }
            }, ct);
        }

        private void StopHeartbeat()
        {
            try { _heartbeatCts.Cancel(); } catch { }
            // A fresh source and a null task let the next StartHeartbeat begin a new loop even if
            // the old task has not finished unwinding.
            _heartbeatCts = new CancellationTokenSource();
            _heartbeatTask = null;
        }

        // ===================== parent watchdog =====================
        private async Task ParentWatchdogAsync(CancellationToken ct)
        {
            // Checks every 5 s whether the parent process still exists.
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(5000, ct);
                try
                {
                    // GetProcessById throws when no process has that id. That case, like an exited
                    // process, lands in the catch and triggers shutdown.
                    using var p = Process.GetProcessById(_config.ParentPid);
                    if (p == null || p.HasExited) throw new Exception("gone");
                }
                catch
                {
                    Log("parent process gone - shutting down");
                    // Cancelling the shared token stops every loop and lets RunAsync return.
                    _shutdownCts.Cancel();
                    break;
                }
            }
        }

        // ===================== native file ops (bridge serves from disk) =====================

        private void HandleFsRead(JsonNode msg)
        {
            // Serves a file read from disk. It resolves the path, refuses anything outside the
            // project root, reads the whole file, optionally slices it by line, and replies with
            // the content plus a line-numbered copy.
            string? id = msg["operationId"]?.GetValue<string>();
            var p = msg["parameters"];
            string scriptPath = p?["scriptPath"]?.GetValue<string>() ?? "";
            string fileName = p?["fileName"]?.GetValue<string>() ?? "";

            // This early rejection fires only when ProjectPath, scriptPath and fileName are all
            // empty.
            if (string.IsNullOrEmpty(_config.ProjectPath) && string.IsNullOrEmpty(scriptPath) && string.IsNullOrEmpty(fileName))
            {
                SendResult(id!, false, new { success = false, error = string.IsNullOrEmpty(_config.ProjectPath) ? "PROJECT_PATH not set" : "Missing scriptPath/fileName" });
                return;
            }

            string? fsPath = ResolveScriptTarget(scriptPath, fileName);
            if (fsPath == null)
            {
                SendResult(id!, false, new { success = false, error = "Script file not found: " + (string.IsNullOrEmpty(scriptPath) ? fileName : scriptPath) });
                return;
            }
            // The resolved path must lie under the project root even when scriptPath was given as
            // an absolute path.
            if (!IsUnderProjectRoot(fsPath))
            {
                SendResult(id!, false, new { success = false, error = "path escapes project root" });
                return;
            }

            try
            {
                string content = File.ReadAllText(fsPath);
                // The split is on '\n' only. A CRLF file keeps '\r' at the end of each line, and a
                // trailing newline adds an empty last entry. For example, "a\nb\n" gives 3 lines.
                var lines = content.Split('\n');
                string slice = content;
                int startNo = 1;

                int? startLine = p?["startLine"]?.GetValue<int>(), endLine = p?["endLine"]?.GetValue<int>(),
                     limit = p?["limit"]?.GetValue<int>(), offset = p?["offset"]?.GetValue<int>();

                if (startLine != null || endLine != null || limit != null || offset != null)
                {
                    int ofs = offset ?? 0;
                    int s0 = Math.Max(0, (startLine ?? 1) - 1);
                    int cnt = endLine ?? lines.Length;
                    int take = limit ?? (cnt - s0);
                    // Skip and Take accept out-of-range counts. Starting past the end, or a
                    // negative take, gives an empty slice instead of an error.
                    slice = string.Join('\n', lines.Skip(s0 + ofs).Take(take));
                    startNo = s0 + ofs + 1;
                }
                // Each line number is left-padded to width 4 and followed by ": ", as in "   5:
                // text". Numbers of five or more digits simply widen.
                string numbered = string.Join('\n', slice.Split('\n').Select((l, i) => (startNo + i).ToString().PadLeft(4) + ": " + l));

                // The lines field reports the whole file's line count, not the slice's.
                SendResult(id!, true, new { success = true, message = "Script read successfully: " + fsPath, path = fsPath, name = Path.GetFileName(fsPath), lines = lines.Length, content = slice, numberedContent = numbered });
                Log($"fs-read OK: {Path.GetFileName(fsPath)} ({lines.Length} lines){(_heldOps.IsEmpty ? "" : $" [queue={_heldOps.Count}]")}");
            }
            catch (Exception ex)
            {
                SendResult(id!, false, new { success = false, error = ex.Message });
            }
        }

        /// <summary>
        /// Both sides are turned into full paths, so ".." segments are resolved before the compare.
        /// The root gets a trailing separator, so /proj2/x does not pass for root /proj, and the
        /// root itself does not pass either. The compare ignores case on Windows only. An empty
        /// ProjectPath uses the current directory as the root.
        /// </summary>
        private bool IsUnderProjectRoot(string path)
        {
            string root = Path.GetFullPath(string.IsNullOrEmpty(_config.ProjectPath) ? "." : _config.ProjectPath);
            root = Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar;
            var cmp = OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            return Path.GetFullPath(path).StartsWith(root, cmp);
        }

        /// <summary>
        /// Tries, in order: an absolute scriptPath that exists, then scriptPath joined to
        /// ProjectPath, then a name search. The search uses fileName if given, otherwise the last
        /// segment of scriptPath. For example, a missing "Assets/X/Foo.cs" leads to a search for
        /// "Foo.cs".
        /// </summary>
        private string? ResolveScriptTarget(string? scriptPath, string? fileName)
        {
            string? name = string.IsNullOrEmpty(scriptPath) ? fileName : scriptPath;
            if (string.IsNullOrEmpty(name)) return null;
            if (!string.IsNullOrEmpty(scriptPath) && Path.IsPathRooted(scriptPath) && File.Exists(scriptPath)) return scriptPath;
            if (!string.IsNullOrEmpty(scriptPath))
            {
                string joined = Path.Combine(_config.ProjectPath, scriptPath);
                if (File.Exists(joined)) return joined;
            }
            return FindFileByName(string.IsNullOrEmpty(fileName) ? Path.GetFileName(name) : fileName);
        }

        /// <summary>
        /// Breadth-first search under Assets and Packages that returns the first case-insensitive
        /// name match. A match nearer the roots wins, and at equal depth Assets is searched before
        /// Packages.
        /// </summary>
        private string? FindFileByName(string? name)
        {
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(_config.ProjectPath)) return null;
            var queue = new Queue<(string Path, int Depth)>();
            queue.Enqueue((Path.Combine(_config.ProjectPath, "Assets"), 0));
            queue.Enqueue((Path.Combine(_config.ProjectPath, "Packages"), 0));
            while (queue.Count > 0)
            {
                var (dir, depth) = queue.Dequeue();
                // Directories more than 12 levels below Assets or Packages are not scanned.
                if (depth > 12) continue;
                try
                {
                    foreach (var e in Directory.GetFileSystemEntries(dir))
                    {
                        var attrs = File.GetAttributes(e);
                        if (attrs.HasFlag(FileAttributes.Directory)) queue.Enqueue((e, depth + 1));
                        else if (Path.GetFileName(e).Equals(name, StringComparison.OrdinalIgnoreCase)) return e;
                    }
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Applies text edits to one or more files. All edits are planned in memory first, so a
        /// validation failure writes nothing. The files are then written, Unity is asked to refresh
        /// if it is online, and one result is sent back.
        /// </summary>
        private void HandleScriptUpdate(JsonNode msg)
        {
            string? id = msg["operationId"]?.GetValue<string>();
            // Every failure reply carries owned=true next to the error text.
            Action<string> fail = error => SendResult(id!, false, new { success = false, owned = true, error });

            // --- collect work items: either parameters.files[] (atomic batch) or legacy single edit ---
            var items = new List<(string Label, string scriptPath, string fileName, List<(int Idx, string Old, string New, bool Repl)> Edits)>();
            // A non-empty files[] takes precedence. Otherwise the parameters object itself
            // describes one file.
            var filesArr = msg["parameters"]?["files"] as JsonArray;
            if (filesArr != null && filesArr.Count > 0)
            {
                if (filesArr.Count > 20) { fail($"files[] limited to 20 entries per call (got {filesArr.Count})"); return; }
                for (int fi = 0; fi < filesArr.Count; fi++)
                {
                    var fe = filesArr[fi];
                    // Each files[] entry may carry its own edits[] or put oldText/newText directly
                    // on the entry.
                    var feEdits = NormalizeEdits(fe?["edits"], fe);
                    if (feEdits == null) { fail($"files[{fi}]: edits[] (or oldText/newText) is required"); return; }
                    if (string.IsNullOrEmpty(fe?["scriptPath"]?.GetValue<string>()) && string.IsNullOrEmpty(fe?["fileName"]?.GetValue<string>()))
                    { fail($"files[{fi}]: scriptPath or fileName is required"); return; }
                    // The label, files[i] or edit, prefixes every error about that item.
                    items.Add(($"files[{fi}]", fe?["scriptPath"]?.GetValue<string>() ?? "", fe?["fileName"]?.GetValue<string>() ?? "", feEdits));
                }
            }
            else
            {
                var edits = NormalizeEdits(msg["parameters"]?["edits"], msg["parameters"]);
                if (edits == null) { fail("oldText/newText or edits[] is required"); return; }
                if (string.IsNullOrEmpty(msg["parameters"]?["scriptPath"]?.GetValue<string>())
                    && string.IsNullOrEmpty(msg["parameters"]?["fileName"]?.GetValue<string>()))
                { fail("scriptPath or fileName is required"); return; }
                items.Add(("edit", msg["parameters"]?["scriptPath"]?.GetValue<string>() ?? "", msg["parameters"]?["fileName"]?.GetValue<string>() ?? "", edits));
            }

            // --- phase 1: resolve + validate + apply IN MEMORY (nothing written yet: a fail leaves disk untouched) ---
            var seen = new HashSet<string>();
            var planned = new List<(string FullPath, string Content, List<(int Idx, int Line, int Count)> Results, bool Crlf, int OriginalChars)>();
            foreach (var (label, scriptPath, fileName, edits) in items)
            {
                string? target = ResolveScriptTarget(scriptPath, fileName);
                if (target == null) { fail($"{label}: file not found ({(string.IsNullOrEmpty(scriptPath) ? fileName : scriptPath)})"); return; }
                string full = Path.GetFullPath(target);
                // sandbox: never write outside the project (defends against a compromised server)
                if (!IsUnderProjectRoot(full))
                { fail($"{label}: path escapes project root"); return; }
                if (!seen.Add(full)) { fail($"{label}: duplicate file in one call"); return; }
                string original;
                try { original = File.ReadAllText(full); }
                catch (Exception ex) { fail($"{label}: read failed: {ex.Message}"); return; }
                var r = ApplyEditsToContent(original, edits);
                // The first failing edit aborts the whole call, including any files already
                // planned.
                if (!r.Ok) { fail(r.Error!); return; }
                planned.Add((full, r.Content!, r.Results!, r.Crlf, original.Length));
            }

            // --- phase 2: write (an IO failure mid-loop names the partial state) ---
            var written = new List<(string Path, int Edits, int Replaced, List<(int Idx, int Line, int Count)> Results)>();
            // Files are written in item order. If a write fails, earlier files stay written and
            // their relative paths are listed in the error.
            foreach (var (full, content, results, _, _) in planned)
            {
                try { File.WriteAllText(full, content); }
                catch (Exception ex)
                {
                    string partial = written.Count == 0 ? "" : $" (already written: {string.Join(", ", written.Select(w => w.Path))})";
                    fail($"write failed for {RelativePath(full)}: {ex.Message}{partial}");
                    return;
                }
                // Replaced sums each edit's match count, so a replaceAll edit matching 3 times
                // adds 3.
                written.Add((RelativePath(full), results.Count, results.Sum(r => r.Count), results));
            }

            // Nudge Unity to refresh if it's online.
            if (IsUnityOnline())
            {
                lock (_unityLock)
                {
                    if (_unityWs is { State: WebSocketState.Open } ws)
                    {
                        // The refresh operation's id is prefixed with bridge_refresh_. Unity's
                        // answer to it passes through OnUnityMessage and goes upstream like any
                        // other result.
                        string nudge = "{\"type\":\"operation\",\"operationType\":\"FORCE_REFRESH_ASSETS\",\"operationId\":\"bridge_refresh_" + id + "\",\"parameters\":{\"_source\":\"bridge_script_update\"}}";
                        _ = SendAsync(ws, _unitySend, nudge);
                    }
                }
            }

            int totalReplaced = written.Sum(w => w.Replaced);
            bool single = written.Count == 1;
            Dictionary<string, object?> result = new()
            {
                ["success"] = true,
                // Single-file: flat shape with file + line + results.
                ["edits"] = single ? written[0].Edits : written.Sum(w => w.Edits),
                ["replaced"] = totalReplaced,
                ["message"] = single ? $"Applied {written[0].Edits} edit(s) ({written[0].Replaced} replacement(s)) in {Path.GetFileName(planned[0].FullPath)}"
                                    : $"Applied edits to {written.Count} file(s) ({totalReplaced} replacement(s))",
                ["note"] = "Written to disk by bridge. Unity picks it up via auto-refresh (or on reconnect).",
            };
            // The single-file reply reports the line of the first edit's first match.
            // Named tuples serialize as {}, so each entry goes out as an object with the same names.
            static object Edits(List<(int Idx, int Line, int Count)> rs) => rs.Select(r => new { r.Idx, r.Line, r.Count }).ToList();
            // Results[0] always exists here, because every item has at least one edit and each
            // edit adds one result.
            if (single) { result["file"] = written[0].Path; result["line"] = written[0].Results[0].Line; result["results"] = Edits(written[0].Results); }
            else { result["files"] = written.Count; result["results"] = written.Select(w => new { w.Path, w.Edits, w.Replaced, Results = Edits(w.Results) }).ToList(); }
            // SendResult serializes this dictionary to a string nested inside the operation_result
            // envelope.
            SendResult(id!, true, result);
            Log($"script_update OK: {written.Count} file(s), {totalReplaced} replacement(s)");
        }

        /// <summary>Build an edits list from the batch form (edits[]) or the legacy single form (oldText/newText).</summary>
        private List<(int Idx, string Old, string New, bool Repl)>? NormalizeEdits(JsonNode? editsNode, JsonNode? singleNode)
        {
            var list = new List<(int Idx, string Old, string New, bool Repl)>();
            if (editsNode is JsonArray arr && arr.Count > 0)
            {
                for (int i = 0; i < arr.Count; i++)
                {
                    var e = arr[i];
                    string? o = e?["oldText"]?.GetValue<string>();
                    string n = e?["newText"]?.GetValue<string>() ?? "";
                    bool r = e?["replaceAll"]?.GetValue<bool>() ?? false;
                    if (string.IsNullOrEmpty(o)) return null;
                    list.Add((i, o!, n, r));
                }
                return list;
            }
            // This form is used when edits[] is missing or empty; its edit always gets index 0.
            if (singleNode != null)
            {
                string? o = singleNode["oldText"]?.GetValue<string>();
                string n = singleNode["newText"]?.GetValue<string>() ?? "";
                bool r = singleNode["replaceAll"]?.GetValue<bool>() ?? false;
                if (!string.IsNullOrEmpty(o)) return new() { (0, o!, n, r) };
            }
            return null;
        }

        /// <summary>Apply edits over a CRLF-normalized copy of the content, restoring the
        /// file's original newline convention in the returned content. Line numbers in the
        /// results point at each edit's FIRST occurrence.</summary>
        private (bool Ok, string? Content, string? Error, List<(int Idx, int Line, int Count)>? Results, bool Crlf) ApplyEditsToContent(
            string content, List<(int Idx, string Old, string New, bool Repl)> edits)
        {
            // One CRLF pair anywhere marks the file as CRLF. On return every '\n' becomes "\r\n",
            // so a file with mixed endings comes back all CRLF.
            bool useCrlf = content.Contains("\r\n");
            string c = useCrlf ? content.Replace("\r\n", "\n") : content;
            var results = new List<(int Idx, int Line, int Count)>();
            foreach (var (editIdx, rawOld, rawNew, repl) in edits)
            {
                string old = useCrlf ? rawOld.Replace("\r\n", "\n") : rawOld;
                string @new = useCrlf ? rawNew.Replace("\r\n", "\n") : rawNew;
                // The count is of non-overlapping matches. Zero fails the edit, and more than one
                // fails it unless replaceAll is set.
                int found = CountOccurrences(c, old);
                if (found == 0)
                    return (false, null, $"edit[{editIdx}]: oldText not found" + (useCrlf ? " (file is CRLF; payload accepted, whitespace must still match)" : "") + ". Read the region and copy it precisely.", null, false);
                if (found > 1 && !repl)
                {
                    var lines = LineNumbersOf(c, old, 10);
                    return (false, null, $"edit[{editIdx}]: oldText matches {found} times (lines " + string.Join(", ", lines) + "). Extend it so it matches exactly ONCE, or pass replaceAll:true for this edit.", null, false);
                }
                int idx = c.IndexOf(old, StringComparison.Ordinal);
                // For example, a match after "a\nb\n" splits that prefix into 3 parts, so the
                // reported line is 3.
                int line = c.Substring(0, idx).Split('\n').Length; // 1-based line of first occurrence
                // replaceAll uses an ordinal Replace of every match. Otherwise only the first
                // match is replaced, by splicing at its index.
                c = repl ? c.Replace(old, @new) : c.Substring(0, idx) + @new + c.Substring(idx + old.Length);
                results.Add((editIdx, line, found));
            }
            return (true, useCrlf ? c.Replace("\n", "\r\n") : c, null, results, useCrlf);
        }

        private static int CountOccurrences(string haystack, string needle)
        {
            int n = 0, i = 0;
            // The search resumes after the whole match, so overlapping matches are not counted.
            // For example, "aa" in "aaaa" counts 2.
            while ((i = haystack.IndexOf(needle, i, StringComparison.Ordinal)) != -1) { n++; i += needle.Length; }
            return n;
        }
        /// <summary>
        /// Returns the 1-based lines of at most max matches, used to show where an ambiguous
        /// oldText appears.
        /// </summary>
        private static List<int> LineNumbersOf(string haystack, string needle, int max = 10)
        {
            var nums = new List<int>();
            int i = 0;
            while ((i = haystack.IndexOf(needle, i, StringComparison.Ordinal)) != -1 && nums.Count < max)
            {
                nums.Add(haystack.Substring(0, i).Split('\n').Length);
                i += needle.Length;
            }
            return nums;
        }

        private string RelativePath(string fullPath)
        {
            // Forward slashes are used on every platform, so paths in replies look the same
            // everywhere.
            return Path.GetRelativePath(_config.ProjectPath, fullPath).Replace(Path.DirectorySeparatorChar, '/');
        }

        private void SendResult(string operationId, bool success, object resultObj)
        {
            // The result object goes out as a JSON string inside the envelope, and
            // metadata.success repeats the success flag.
            SendToServer(new
            {
                type = "operation_result",
                operationId,
                result = JsonSerializer.Serialize(resultObj),
                metadata = new { success }
            });
        }

        private void SendRawToServer(string raw)
        {
            // When the upstream socket is not open the message is not sent or queued.
            if (_serverWs is { State: WebSocketState.Open } ws)
            {
                _ = SendAsync(ws, _serverSend, raw);
            }
        }

        /// <summary>
        /// The gate allows one send per socket at a time. Send errors are logged and swallowed, and
        /// no cancellation token is passed.
        /// </summary>
        private static async Task SendAsync(WebSocket ws, SemaphoreSlim gate, string raw)
        {
            await gate.WaitAsync();
            try { await ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(raw)), WebSocketMessageType.Text, true, CancellationToken.None); }
            catch (Exception ex) { Log($"send failed: {ex.Message}"); }
            finally { gate.Release(); }
        }

        private void SendToServer(object obj) => SendRawToServer(JsonSerializer.Serialize(obj));

        /// <summary>
        /// Writes to standard error with a UTC HH:mm:ss stamp.
        /// </summary>
        private static void Log(string msg) => Console.Error.WriteLine($"[{DateTime.UtcNow:HH:mm:ss}] [bridge] {msg}");

        public void Dispose()
        {
            // Cancelling first stops the loops from reconnecting or accepting new sockets while
            // the sockets close. Each close waits at most 1 s, and errors from closing are
            // ignored.
            _shutdownCts.Cancel();
            StopHeartbeat();
            try { _unityWs?.CloseAsync(WebSocketCloseStatus.NormalClosure, "shutdown", CancellationToken.None).Wait(1000); } catch { }
            try { _serverWs?.CloseAsync(WebSocketCloseStatus.NormalClosure, "shutdown", CancellationToken.None).Wait(1000); } catch { }
            _serverWs?.Dispose();
            _unityWs?.Dispose();
            _shutdownCts.Dispose();
        }
    }
}
