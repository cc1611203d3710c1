/*
 * Runs a host and a guest H264RelayTransport against each other, once for each DirectStream
 * setting, with an unbounded channel in place of the relay. The host's send callback writes into
 * the channel, the guest's Poll drains it, and the guest's frame callback completes a
 * TaskCompletionSource with its first frame. The test then cancels both runs, expects each to end
 * with OperationCanceledException, and checks the frame's size and that it is not uniform.
 */
using System.Threading.Channels;
using DokuView.Services;
using Xunit;

namespace DokuView.Tests;

public class H264RelayTransportTests
{
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task GuestDecodesTheHostsSyntheticScreen(bool directStream)
    {
        var (host, guest) = CryptoRulesTests.Pair("123456789", "654321");
        var options = new H264RelayTransport.MediaTestOptions(FfmpegRuntime.Resolve(), DirectStream: directStream);
        var relay = Channel.CreateUnbounded<byte[]>();
        var frame = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        // Waits for one item, takes whatever else is already queued, and advances the sequence by
        // the count: 5 with 3 items gives 8.
        async Task<(int, IReadOnlyList<byte[]>)?> Poll(int sequence, CancellationToken ct)
        {
            var items = new List<byte[]> { await relay.Reader.ReadAsync(ct) };
            while (relay.Reader.TryRead(out var more)) items.Add(more);
            return (sequence + items.Count, items);
        }
        await using var sender = new H264RelayTransport("host", host, (bytes, ct) => relay.Writer.WriteAsync(bytes, ct).AsTask(),
            (_, ct) => Task.FromResult<(int, IReadOnlyList<byte[]>)?>(null), (_, _) => Task.CompletedTask, testOptions: options);
        await using var viewer = new H264RelayTransport("guest", guest, (_, _) => Task.CompletedTask, Poll,
            (bytes, _) => { frame.TrySetResult(bytes.ToArray()); return Task.CompletedTask; }, testOptions: options);
        var running = new[] { sender.RunAsync(stop.Token), viewer.RunAsync(stop.Token) };
        var first = await frame.Task.WaitAsync(stop.Token);
        stop.Cancel();
        await Task.WhenAll(running.Select(task => Assert.ThrowsAnyAsync<OperationCanceledException>(() => task)));
        Assert.Equal(H264RelayTransport.FrameWidth * H264RelayTransport.FrameHeight * 4, first.Length);
        Assert.True(Enumerable.Range(0, first.Length / 4).Select(i => first[i * 4]).Distinct().Count() > 10);
    }
}
