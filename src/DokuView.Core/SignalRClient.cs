using System.Collections.Generic;
using Microsoft.AspNetCore.SignalR.Client;

namespace DokuView.Services;

/// <summary>One side's connection to the relay's stream hub for one session: sends lists of binary messages, receives the other side's as batches.</summary>
public sealed class SignalRClient : IAsyncDisposable
{
    readonly HubConnection _connection;
    readonly TaskCompletionSource _closed = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public SignalRClient(string code, string role, string token, Func<SignalBatch, Task> onBatch)
    {
        _connection = new HubConnectionBuilder()
            .WithUrl(new Uri(RelayClient.BaseAddress, $"stream?code={code}&role={role}&token={Uri.EscapeDataString(token)}"))
            .Build();
        _connection.On("Receive", onBatch);
        _connection.Closed += error =>
        {
            _closed.TrySetException(error ?? new IOException("Connessione allo stream interrotta."));
            return Task.CompletedTask;
        };
    }

    /// <summary>Faults when the connection ends.</summary>
    public Task Closed => _closed.Task;

    public Task StartAsync(CancellationToken ct) => _connection.StartAsync(ct);

    public Task SendAsync(IReadOnlyList<byte[]> messages, CancellationToken ct) => _connection.SendAsync("Send", messages, ct);

    public ValueTask DisposeAsync() => _connection.DisposeAsync();
}

/// <summary>
/// Sequenced batch of binary signaling messages.
/// Order within a batch is preserved from the source list;
/// order across batches is preserved by Sequence.
/// </summary>
public sealed record SignalBatch(int Sequence, IReadOnlyList<byte[]> Messages);
