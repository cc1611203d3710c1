/*
 * Keeps one encrypted relay connection open, reopening it two seconds after any failure until it
 * is cancelled or disposed. Without a display callback it streams the screen every 100 ms and
 * injects received input. With one it rebuilds received tiles on a canvas and passes the canvas to
 * display whenever Apply returns true. Each side sends a hello on connecting, which forces a
 * keyframe and raises ChatReady, and every packet goes through the shared CryptoSession.
 */
using System.Text.Json;
using DokuView.Models;

namespace DokuView.Services;

/// <summary>
/// The encrypted session stream through the relay: the host's screen as tiles to the guest,
/// the guest's input to the host, chat both ways. Reconnects until the session is closed.
/// </summary>
public sealed class TileStreamTransport(string role, string code, string token, CryptoSession crypto,
    Func<byte[], int, int, CancellationToken, Task>? display, Func<Task> ensureOpen, Action<Exception> onError) : IAsyncDisposable
{
    readonly TileEncoder _encoder = new();
    readonly TileCanvas _canvas = new();
    readonly CancellationTokenSource _stop = new();
    SignalRClient? _client;
    /// <summary>
    /// Ensures each connection answers the peer's hello only once, so two peers do not keep
    /// answering each other's hellos.
    /// </summary>
    bool _greeted;

    public event Action? ChatReady;
    public event Action<string>? ChatReceived;

    internal Func<(byte[] Frame, int Width, int Height)> Capture { get; init; } = WindowsDesktop.Capture;
    internal Action<InputEvent> Inject { get; init; } = WindowsDesktop.Inject;

    public async Task RunAsync(CancellationToken cancellationToken)
    {
        using var run = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _stop.Token);
        var ct = run.Token;
        while (true)
        {
            try
            {
                SignalRClient? client = null;
                // The callback captures the client variable assigned in this same statement, so
                // replies go out on the connection that received the batch.
                await using var connection = client = new SignalRClient(code, role, token, batch => ReceiveAsync(client!, batch, ct));
                _greeted = false;
                _encoder.ForceKeyframe = true;
                await client.StartAsync(ct);
                await SendAsync(_client = client, ChatWire.Hello.Encode(), ct);
                await (display is null ? StreamScreenAsync(client, ct) : client.Closed);
            }
            catch (Exception error) when (!ct.IsCancellationRequested)
            {
                _client = null;
                await ensureOpen();
                onError(error);
                await Task.Delay(TimeSpan.FromSeconds(2), ct);
            }
        }
    }

    async Task StreamScreenAsync(SignalRClient client, CancellationToken ct)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(100));
        // Stops when the connection closes or the token is cancelled; a tick whose encoding yields
        // no packets sends nothing.
        while (!client.Closed.IsCompleted && await timer.WaitForNextTickAsync(ct))
        {
            var (frame, width, height) = Capture();
            var packets = _encoder.Encode(frame, width, height);
            if (packets.Count > 0) await client.SendAsync(packets.Select(packet => crypto.Encrypt(packet)).ToList(), ct);
        }
        await client.Closed;
    }

    async Task ReceiveAsync(SignalRClient client, SignalBatch batch, CancellationToken ct)
    {
        var refused = false;
        foreach (var packet in batch.Messages.Select(message => crypto.Decrypt(message)))
        {
            if (ChatWire.HasMagic(packet))
            {
                var chat = ChatWire.Decode(packet);
                if (chat?.Kind == "hello")
                {
                    _encoder.ForceKeyframe = true;
                    if (!_greeted) { _greeted = true; await SendAsync(client, ChatWire.Hello.Encode(), ct); }
                    ChatReady?.Invoke();
                }
                else if (chat?.Text is { } text) ChatReceived?.Invoke(text);
            }
            else if (display is null) Inject(JsonSerializer.Deserialize<InputEvent>(packet, RelayClient.Json)!);
            else if (!refused)
            {
                // When a packet fails to decode, the rest of the batch is skipped, the canvas is
                // cleared and a hello is sent; the peer's hello handling then forces a fresh
                // keyframe.
                try { if (_canvas.Apply(packet)) await display(_canvas.Bytes, _canvas.Width, _canvas.Height, ct); }
                catch (InvalidDataException) { refused = true; _canvas.Reset(); await SendAsync(client, ChatWire.Hello.Encode(), ct); }
            }
        }
    }

    public Task SendChatAsync(string text, CancellationToken ct)
        => SendAsync(_client, (ChatWire.Message(text) ?? throw new ArgumentException("Messaggio di chat non valido.")).Encode(), ct);

    public Task SendInputAsync(InputEvent input, CancellationToken ct)
        => SendAsync(_client, JsonSerializer.SerializeToUtf8Bytes(input, RelayClient.Json), ct);

    /// <summary>
    /// Throws InvalidOperationException while no connection is live, including between reconnect
    /// attempts.
    /// </summary>
    Task SendAsync(SignalRClient? client, byte[] plain, CancellationToken ct)
        => (client ?? throw new InvalidOperationException("Lo stream non è ancora connesso.")).SendAsync([crypto.Encrypt(plain)], ct);

    public ValueTask DisposeAsync()
    {
        _stop.Cancel();
        return ValueTask.CompletedTask;
    }
}
