/*
 * Drives the program's RelayClient against the fixture's relay. An attended session refuses a
 * wrong PIN and a second guest, and reports pairing before approval. Its relayed keys let each
 * side decrypt the other, and it closes for both sides when the guest closes it. A service host
 * registered under a licence code admits one guest and turns the next away until that guest takes
 * over, then learns the host's new code. A portal ticket is redeemed once, and licence activation
 * is refused.
 */
using DokuView.Models;
using DokuView.Services;
using Xunit;

namespace DokuView.Tests;

[Collection("relay")]
public class RelayTests(RelayFixture relayStandIn)
{
    readonly RelayClient _relay = new(new LicenseService());

    internal static CreateRequest RequestFor(CryptoSession crypto, string code)
        => new() { Code = code, Verifier = crypto.Verifier, PublicKey = crypto.PublicKey, Proof = crypto.Proof };

    [Fact]
    public async Task AttendedSessionPairsApprovesAndCloses()
    {
        var code = RelayFixture.NewCode();
        using var host = new CryptoSession(code, "123456", "host");
        var hostToken = await _relay.CreateAsync(RequestFor(host, code), default);
        using var intruder = new CryptoSession(code, "654321", "guest");
        Assert.Equal("PIN non valido.", (await Assert.ThrowsAsync<InvalidOperationException>(() => _relay.JoinAsync(RequestFor(intruder, code), default))).Message);
        using var guest = new CryptoSession(code, "123456", "guest");
        var joined = await _relay.JoinAsync(RequestFor(guest, code), default);
        // RelayServer keeps one guest per session, so repeating the same join is refused with 409.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _relay.JoinAsync(RequestFor(guest, code), default));
        var status = await _relay.StatusAsync(code, "host", hostToken, default);
        Assert.True(status.Paired);
        Assert.False((await _relay.StatusAsync(code, "guest", joined.Token, default)).Approved);
        host.Complete(status.PeerPublicKey!, status.PeerProof!);
        guest.Complete(joined.PeerPublicKey, joined.PeerProof);
        Assert.Equal("dal guest"u8.ToArray(), host.Decrypt(guest.Encrypt("dal guest"u8)));
        Assert.Equal("dall'host"u8.ToArray(), guest.Decrypt(host.Encrypt("dall'host"u8)));
        await _relay.ApproveAsync(code, hostToken, default);
        Assert.True((await _relay.StatusAsync(code, "guest", joined.Token, default)).Approved);
        await _relay.CloseAsync(code, "guest", joined.Token);
        Assert.True((await _relay.StatusAsync(code, "host", hostToken, default)).Closed);
        Assert.True((await _relay.StatusAsync(code, "guest", joined.Token, default)).Closed);
        // A valid token under the wrong role fails Admits, so the relay answers 403.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _relay.StatusAsync(code, "guest", hostToken, default));
    }

    [Fact]
    public async Task ServiceHostIsJoinedWithTheLicenceAndTakenOver()
    {
        // A fresh host ID and code keep this registration apart from other tests on the shared
        // relay.
        var (hostId, licenseCode, code) = (Guid.NewGuid().ToString(), "DKV1-AAAA-BBBB-CCCC", RelayFixture.NewCode());
        await relayStandIn.RegisterServiceHostAsync(hostId, code, licenseCode);
        using var wrongLicence = new CryptoSession(code, "DKV1-AAAA-BBBB-0000", "guest");
        await Assert.ThrowsAsync<InvalidOperationException>(() => _relay.JoinServiceAsync(RequestFor(wrongLicence, code), default));
        using var first = new CryptoSession(code, licenseCode, "guest");
        var holder = await _relay.JoinServiceAsync(RequestFor(first, code), default);
        using var second = new CryptoSession(code, licenseCode, "guest");
        // RelayServer answers 423 here, its service-host reply for an occupied session, and the
        // test expects ServiceHostOccupiedException from it.
        await Assert.ThrowsAsync<ServiceHostOccupiedException>(() => _relay.JoinServiceAsync(RequestFor(second, code), default));
        // Taking over checks the licence verifier and closes the session, which is why the
        // holder's status reads closed next.
        var pending = await _relay.TakeOverServiceAsync(RequestFor(second, code), default);
        Assert.True((await _relay.StatusAsync(code, "guest", holder.Token, default)).Closed);
        var next = RelayFixture.NewCode();
        // Registering the same host ID under a new code updates the relay's code for that host, so
        // the replacement lookup returns next instead of null. The token source stops the wait
        // after 5 seconds.
        await relayStandIn.RegisterServiceHostAsync(hostId, next, licenseCode);
        Assert.Equal(next, await _relay.WaitForServiceReplacementAsync(pending, code, new CancellationTokenSource(5000).Token));
    }

    [Fact]
    public async Task PortalLinkIsRedeemedOnceForTheServiceHost()
    {
        var code = RelayFixture.NewCode();
        await relayStandIn.RegisterServiceHostAsync(Guid.NewGuid().ToString(), code, "DKV1-PORT-ALLL-INKS");
        var issued = await relayStandIn.FarSideAsync<RelayFixture.Created>("portal/tickets", new { code });
        var ticket = PortalProtocol.Ticket($"dokuview://open?ticket={issued.Ticket}");
        Assert.Equal(issued.Ticket, ticket);
        Assert.Equal(new LaunchGrant(code, "DKV1-PORT-ALLL-INKS"), await _relay.RedeemLaunchAsync(ticket!));
        // The relay removes a ticket on its first redemption, so the second attempt gets 410.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _relay.RedeemLaunchAsync(ticket!));
        // A command-line flag, a web link carrying a ticket and an open link without one must all
        // give no ticket.
        Assert.All(new[] { "--attended-host", "https://example.org/?ticket=1", "dokuview://open" }, argument => Assert.Null(PortalProtocol.Ticket(argument)));
    }

    [Fact]
    public async Task LicenceActivationIsRefusedAndNothingIsSaved()
    {
        var license = new LicenseService();
        var refusal = await Assert.ThrowsAsync<InvalidOperationException>(() => license.ActivateAsync("DKV1-0000-1111-2222"));
        Assert.Contains("rifiutata", refusal.Message);
        Assert.False(license.HasSavedLicense);
        // A new LicenseService must not find a saved licence either, so the refusal left nothing
        // behind for later instances.
        Assert.False(new LicenseService().HasSavedLicense);
        Assert.False(await license.ValidateAsync());
    }
}
