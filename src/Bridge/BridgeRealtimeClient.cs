/*
 * Keeps one WebSocket open to the realtime endpoint on a background task and turns each complete
 * text message into a topic string raised through SignalReceived. Start launches RunAsync once.
 * RunAsync connects, runs ReceiveLoopAsync until the socket closes or fails, reports the change
 * through StateChanged and sleeps before the next try. Dispose cancels the shared token and aborts
 * whichever socket _socket holds at that moment, which ends both loops. Both events are raised on
 * a thread-pool thread, not on the caller's thread.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace TalvaVik;

/// <summary>
/// WebSocket to the site's realtime channel. Each text frame is one signal: a JSON object with a
/// "topic" (or "type"/"event") string, or a bare topic. The connection is retried for as long as
/// the client lives, waiting 2 s and doubling up to 30 s between tries.
/// </summary>
internal sealed class BridgeRealtimeClient : IDisposable
{
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Holds the socket only while a connection attempt or session is running and is null between
    /// tries, so IsConnected reads false then.
    /// </summary>
    private ClientWebSocket? _socket;
    private int _started;

    public event Action<bool, string>? StateChanged;
    public event Action<string>? SignalReceived;

    public bool IsConnected => _socket?.State == WebSocketState.Open;

    public void Start()
    {
        // The exchange lets only the first call start the loop; later calls, even from other
        // threads, do nothing.
        if (Interlocked.Exchange(ref _started, 1) == 0)
            _ = Task.Run(() => RunAsync(_cts.Token));
    }

    private async Task RunAsync(CancellationToken token)
    {
        var delay = TimeSpan.FromSeconds(2);
        while (!token.IsCancellationRequested)
        {
            string detail;
            using (var socket = new ClientWebSocket())
            {
                socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
                _socket = socket;
                try
                {
                    using (var connectCts = CancellationTokenSource.CreateLinkedTokenSource(token))
                    {
                        // The ten-second limit covers the handshake only. The linked source also
                        // ends the handshake when Dispose cancels, and either case lands in the
                        // catch with the exception message as detail.
                        connectCts.CancelAfter(TimeSpan.FromSeconds(10));
                        await socket.ConnectAsync(new Uri(ApiConfig.BridgeRealtimeWebSocketUrl), connectCts.Token).ConfigureAwait(false);
                    }
                    // A successful connect resets the back-off, so the next outage starts again at
                    // 2 s.
                    delay = TimeSpan.FromSeconds(2);
                    StateChanged?.Invoke(true, "connecté");
                    await ReceiveLoopAsync(socket, token).ConfigureAwait(false);
                    detail = "fermé par le serveur";
                }
                catch (Exception ex)
                {
                    detail = ex.Message;
                }
                _socket = null;
            }
            // On shutdown the loop exits without a final StateChanged(false, ...).
            if (token.IsCancellationRequested) break;
            StateChanged?.Invoke(false, detail);
            try { await Task.Delay(delay, token).ConfigureAwait(false); } catch (OperationCanceledException) { break; }
            // Waits run 2, 4, 8 and 16 s, then 30 s for every later try, since min(30, 16 * 2) =
            // 30.
            delay = TimeSpan.FromSeconds(Math.Min(30, delay.TotalSeconds * 2));
        }
    }

    private async Task ReceiveLoopAsync(ClientWebSocket socket, CancellationToken token)
    {
        var buffer = new byte[8192];
        var message = new MemoryStream();
        while (socket.State == WebSocketState.Open && !token.IsCancellationRequested)
        {
            var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), token).ConfigureAwait(false);
            if (result.MessageType == WebSocketMessageType.Close) return;
            // Fragments of one message pile up in the stream until EndOfMessage, so a message
            // larger than the 8 KB buffer still reaches ReadTopic whole.
            message.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage) continue;
            if (result.MessageType == WebSocketMessageType.Text)
            {
                string topic = ReadTopic(Encoding.UTF8.GetString(message.ToArray()));
                if (topic.Length > 0) SignalReceived?.Invoke(topic);
            }
            // Empties the stream for the next message; binary messages are collected and then
            // dropped here.
            message.SetLength(0);
        }
    }

    private static string ReadTopic(string text)
    {
        text = text.Trim();
        // Anything not starting with "{", a JSON array included, is taken as the topic as it
        // stands. Empty text gives an empty topic and so no signal.
        if (!text.StartsWith("{", StringComparison.Ordinal)) return text;
        try
        {
            using var doc = JsonDocument.Parse(text);
            // Only string values count, tried in this order: {"type":"a","topic":5} gives "a"
            // because topic is a number. Invalid JSON, or no matching key, falls through to the
            // empty string.
            foreach (var name in new[] { "topic", "type", "event" })
            {
                if (doc.RootElement.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String)
                    return value.GetString() ?? string.Empty;
            }
        }
        catch (JsonException)
        {
        }
        return string.Empty;
    }

    public void Dispose()
    {
        _cts.Cancel();
        try { _socket?.Abort(); } catch { }
    }
}
