/*
 * Runs a host and a guest TileStreamTransport over the fixture's relay. StartSessionAsync creates,
 * joins and approves a real session and completes both crypto sessions before building the
 * transports. The host captures whatever the _screen field holds and writes injected input to a
 * channel. The guest's frame callback records both a copy and the buffer it was handed, and chat
 * and readiness go to channels and task sources. The tests check that the screen arrives exactly
 * and then as a change, that input and chat cross both ways, and that closing ends both runs.
 */
using System.Threading.Channels;
using DokuView.Models;
using DokuView.Services;
using Xunit;

namespace DokuView.Tests;

[Collection("relay")]
public class TileStreamTransportTests
{
    const int Width = 256, Height = 128;
    readonly RelayClient _relay = new(new LicenseService());
    readonly CancellationToken _timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60)).Token;
    /// <summary>
    /// Copy freezes the bytes at display time, while Buffer keeps the object itself so a test can
    /// see whether the guest reuses it.
    /// </summary>
    readonly Channel<(byte[] Copy, byte[] Buffer)> _displayed = Channel.CreateUnbounded<(byte[], byte[])>();
    readonly Channel<InputEvent> _injected = Channel.CreateUnbounded<InputEvent>();
    readonly Channel<string> _hostChat = Channel.CreateUnbounded<string>(), _guestChat = Channel.CreateUnbounded<string>();
    readonly TaskCompletionSource _hostReady = new(), _guestReady = new();
    byte[] _screen = TileRulesTests.Noise(10, Width, Height);
    string _code = "", _hostToken = "", _guestToken = "";

    async Task<(TileStreamTransport Host, TileStreamTransport Guest, Task HostRun, Task GuestRun)> StartSessionAsync()
    {
        _code = RelayFixture.NewCode();
        var host = new CryptoSession(_code, "246810", "host");
        var guest = new CryptoSession(_code, "246810", "guest");
        _hostToken = await _relay.CreateAsync(RelayTests.RequestFor(host, _code), _timeout);
        var joined = await _relay.JoinAsync(RelayTests.RequestFor(guest, _code), _timeout);
        _guestToken = joined.Token;
        var status = await _relay.StatusAsync(_code, "host", _hostToken, _timeout);
        host.Complete(status.PeerPublicKey!, status.PeerProof!);
        guest.Complete(joined.PeerPublicKey, joined.PeerProof);
        await _relay.ApproveAsync(_code, _hostToken, _timeout);
        // Each transport gets a check that throws when the relay reports the session closed, and
        // the closing test expects both runs to end with this message.
        Func<Task> EnsureOpen(string role, string token) => async () =>
        {
            if ((await _relay.StatusAsync(_code, role, token, _timeout)).Closed) throw new InvalidOperationException("La sessione è stata chiusa.");
        };
        var hostStream = new TileStreamTransport("host", _code, _hostToken, host, null, EnsureOpen("host", _hostToken), _ => { })
        { Capture = () => (_screen, Width, Height), Inject = input => _injected.Writer.TryWrite(input) };
        var guestStream = new TileStreamTransport("guest", _code, _guestToken, guest,
            (frame, width, height, _) => { Assert.Equal((Width, Height), (width, height)); _displayed.Writer.TryWrite((frame.ToArray(), frame)); return Task.CompletedTask; },
            EnsureOpen("guest", _guestToken), _ => { });
        hostStream.ChatReady += () => _hostReady.TrySetResult();
        guestStream.ChatReady += () => _guestReady.TrySetResult();
        hostStream.ChatReceived += text => _hostChat.Writer.TryWrite(text);
        guestStream.ChatReceived += text => _guestChat.Writer.TryWrite(text);
        return (hostStream, guestStream, hostStream.RunAsync(_timeout), guestStream.RunAsync(_timeout));
    }

    [Fact]
    public async Task ScreenReachesTheGuestByteForByteThenAsADelta()
    {
        var (host, guest, _, _) = await StartSessionAsync();
        var first = await _displayed.Reader.ReadAsync(_timeout);
        Assert.Equal(_screen, first.Copy);
        await Task.WhenAll(_hostReady.Task, _guestReady.Task).WaitAsync(_timeout);
        // Waiting and then draining any later frames makes first the latest picture, so the next
        // read must be the one caused by the change.
        await Task.Delay(1000);
        while (_displayed.Reader.TryRead(out var later)) first = later;
        var changed = _screen.ToArray();
        // Starts at byte 65536, the first pixel of row 64 (64 rows × 256 pixels × 4 bytes), and
        // covers 4000 bytes, which is 1000 pixels or just under four rows.
        Array.Fill(changed, (byte)200, 64 * 4 * Width, 4000);
        _screen = changed;
        var second = await _displayed.Reader.ReadAsync(_timeout);
        Assert.Equal(changed, second.Copy);
        // The guest delivered the change into the same buffer as the earlier frame.
        Assert.Same(first.Buffer, second.Buffer);
        await host.DisposeAsync();
        await guest.DisposeAsync();
    }

    [Fact]
    public async Task InputAndChatCrossBothWays()
    {
        var (host, guest, _, _) = await StartSessionAsync();
        await Task.WhenAll(_hostReady.Task, _guestReady.Task).WaitAsync(_timeout);
        await guest.SendInputAsync(new InputEvent { Type = "down", X = 0.25, Y = 0.75, Button = "right" }, _timeout);
        await guest.SendInputAsync(new InputEvent { Type = "paste-text", Text = "ciao è" }, _timeout);
        var down = await _injected.Reader.ReadAsync(_timeout);
        Assert.Equal(("down", 0.25, 0.75, "right"), (down.Type, down.X, down.Y, down.Button));
        Assert.Equal("ciao è", (await _injected.Reader.ReadAsync(_timeout)).Text);
        await guest.SendChatAsync("serve aiuto?", _timeout);
        await host.SendChatAsync("sì, grazie", _timeout);
        Assert.Equal("serve aiuto?", await _hostChat.Reader.ReadAsync(_timeout));
        Assert.Equal("sì, grazie", await _guestChat.Reader.ReadAsync(_timeout));
        await host.DisposeAsync();
        await guest.DisposeAsync();
    }

    [Fact]
    public async Task ClosingTheSessionEndsBothStreamsWithTheClosedError()
    {
        var (_, guest, hostRun, guestRun) = await StartSessionAsync();
        await _displayed.Reader.ReadAsync(_timeout);
        // The host closes the session through the relay client, not through either transport.
        await _relay.CloseAsync(_code, "host", _hostToken);
        foreach (var run in new[] { hostRun, guestRun })
            Assert.Equal("La sessione è stata chiusa.", (await Assert.ThrowsAsync<InvalidOperationException>(() => run)).Message);
        // After its run has failed, the guest transport refuses to send chat.
        await Assert.ThrowsAsync<InvalidOperationException>(() => guest.SendChatAsync("non connesso", _timeout));
    }
}
