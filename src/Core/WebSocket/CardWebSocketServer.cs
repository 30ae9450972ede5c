// Sends card events to WebSocket clients and answers REREAD.
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Text.Json;
using EasySmartCardReader.Core.Models;

namespace EasySmartCardReader.Core.WebSocket;

using Socket = System.Net.WebSockets.WebSocket;

public class CardWebSocketServer(int port)
{
    private readonly HttpListener _listener = new();
    /// <summary>
    /// Used as a set of connected sockets; the bool value is unused.
    /// </summary>
    private readonly ConcurrentDictionary<Socket, bool> _clients = new();
    /// <summary>
    /// Allows only one SendAsync at a time, because a WebSocket permits one send in progress and
    /// broadcasts can overlap with REREAD replies.
    /// </summary>
    private readonly SemaphoreSlim _sending = new(1);

    /// <summary>
    /// Set by the host; while it is null, REREAD gets no answer.
    /// </summary>
    public static Func<Task<CardData>>? OnReReadRequested;

    public Task StartAsync()
    {
        _listener.Prefixes.Add($"http://localhost:{port}/");
        _listener.Start();
        // The accept loop is not awaited; Stop closes the listener, and that ends the loop.
        _ = AcceptAsync();
        return Task.CompletedTask;
    }

    public void Stop()
    {
        foreach (var client in _clients.Keys) client.Abort();
        _listener.Close();
    }

    /// <summary>
    /// Keys is a snapshot taken at call time, so a client joining during a broadcast waits for the
    /// next message.
    /// </summary>
    public Task BroadcastCardReadingAsync(string reader) => SendAsync(_clients.Keys, new { type = "CARD_READING", reader });

    public Task BroadcastCardEventAsync(CardData data) => SendAsync(_clients.Keys, new { type = "CARD_DATA", data });

    public Task BroadcastCardRemovedAsync() => SendAsync(_clients.Keys, new { type = "CARD_REMOVED" });

    private async Task AcceptAsync()
    {
        while (_listener.IsListening)
        {
            try
            {
                var context = await _listener.GetContextAsync();
                if (context.Request.IsWebSocketRequest)
                    _ = ServeAsync((await context.AcceptWebSocketAsync(null)).WebSocket);
                else
                {
                    context.Response.StatusCode = 400;
                    context.Response.Close();
                }
            }
            catch (Exception)
            {
            }
        }
    }

    private async Task ServeAsync(Socket client)
    {
        _clients[client] = true;
        var buffer = new byte[4096];
        try
        {
            // Each receive takes at most 4096 bytes, so REREAD is recognized only when one receive
            // holds it. The reply goes to this client alone.
            for (WebSocketReceiveResult r; (r = await client.ReceiveAsync(buffer, default)).MessageType != WebSocketMessageType.Close;)
                if (IsReRead(buffer.AsMemory(0, r.Count)) && OnReReadRequested is { } reRead)
                    await SendAsync([client], new { type = "CARD_DATA", data = await reRead() });
        }
        catch (WebSocketException)
        {
        }
        // Reached after a Close message or a WebSocketException, so later broadcasts skip this
        // client.
        _clients.TryRemove(client, out _);
    }

    private static bool IsReRead(ReadOnlyMemory<byte> message)
    {
        try
        {
            // True only when the root has a type property equal to REREAD; bad JSON or a
            // non-object root returns false.
            return JsonDocument.Parse(message).RootElement.GetProperty("type").ValueEquals("REREAD");
        }
        catch (Exception)
        {
            return false;
        }
    }

    private async Task SendAsync(IEnumerable<Socket> clients, object message)
    {
        // Web options give camelCase names, so FullName is sent as fullName.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(message, JsonSerializerOptions.Web);
        await _sending.WaitAsync();
        foreach (var client in clients)
        {
            try
            {
                // A failed send to one client is ignored and the others still receive the message;
                // every exception is caught, so Release is reached.
                await client.SendAsync(bytes, WebSocketMessageType.Text, true, default);
            }
            catch (Exception)
            {
            }
        }
        _sending.Release();
    }
}
