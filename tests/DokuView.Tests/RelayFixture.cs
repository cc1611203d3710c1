/*
 * Shared by every class in the relay collection. InitializeAsync points XDG_DATA_HOME at a new
 * temporary folder, starts RelayServer on a loopback port and publishes its address in
 * DOKUVIEW_RELAY. FarSideAsync posts JSON as the remote peer would and throws on any non-success
 * status.
 */
using System.Net.Http.Json;
using DokuView.Relay;
using DokuView.Services;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace DokuView.Tests;

/// <summary>Starts the relay stand-in on a free loopback port and points DOKUVIEW_RELAY at it; plays the far sides.</summary>
public sealed class RelayFixture : IAsyncLifetime
{
    WebApplication? _app;
    readonly HttpClient _farSide = new();

    public async Task InitializeAsync()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory().FullName);
        // Port 0 lets the system pick a free port, so the bound address is read back from Urls
        // after StartAsync.
        _app = RelayServer.Build(["--urls", "http://127.0.0.1:0"]);
        await _app.StartAsync();
        Environment.SetEnvironmentVariable("DOKUVIEW_RELAY", _app.Urls.First() + "/");
    }

    public async Task DisposeAsync() => await _app!.DisposeAsync();

    /// <summary>
    /// Always nine digits, from 100000000 to 999999999.
    /// </summary>
    internal static string NewCode() => Random.Shared.Next(100_000_000, 1_000_000_000).ToString();

    internal async Task<T> FarSideAsync<T>(string path, object body)
    {
        using var response = await _farSide.PostAsJsonAsync(new Uri(RelayClient.BaseAddress, path), body);
        return (await response.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<T>())!;
    }

    internal Task<Created> RegisterServiceHostAsync(string hostId, string code, string licenseCode)
    {
        using var host = new CryptoSession(code, licenseCode, "host");
        return FarSideAsync<Created>("services/register", new { hostId, licenseCode, code, host.Verifier, host.PublicKey, host.Proof });
    }

    internal sealed record Created(string Token, string? Ticket);
}

[CollectionDefinition("relay")]
public sealed class RelayCollection : ICollectionFixture<RelayFixture>;
