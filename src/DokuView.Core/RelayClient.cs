/*
 * Wraps the relay's HTTP API: every call POSTs a JSON body to a path under BaseAddress with the
 * licence code in a header and parses a JSON reply. Instance methods take the code from the shared
 * LicenseService, while LicenseService itself calls the static PostAsync with an explicit code.
 * Non-success statuses become exceptions, so callers only receive parsed replies.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using DokuView.Models;

namespace DokuView.Services;

/// <summary>Session set-up on the DokuView relay (DOKUVIEW_RELAY, default http://localhost:5080/).</summary>
public sealed class RelayClient(LicenseService license)
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; LicenseService and
    /// TileStreamTransport reuse these same options.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    static readonly HttpClient Http = new();

    internal static Uri BaseAddress
        => new(Environment.GetEnvironmentVariable("DOKUVIEW_RELAY") is { Length: > 0 } relay ? relay : "http://localhost:5080/");

    public async Task<string> CreateAsync(CreateRequest request, CancellationToken ct)
        => (await PostAsync<Joined>("sessions", request, ct)).Token;

    public Task<JoinResponse> JoinAsync(CreateRequest request, CancellationToken ct)
        => PostAsync<JoinResponse>($"sessions/{request.Code}/join", request, ct);

    public Task<JoinResponse> JoinServiceAsync(CreateRequest request, CancellationToken ct)
        => PostAsync<JoinResponse>($"services/{request.Code}/join", request, ct);

    /// <summary>
    /// Returns the takeover value that WaitForServiceReplacementAsync later polls with.
    /// </summary>
    public async Task<string> TakeOverServiceAsync(CreateRequest request, CancellationToken ct)
        => (await PostAsync<TakeOver>($"services/{request.Code}/takeover", request, ct)).Takeover;

    public async Task<string> WaitForServiceReplacementAsync(string takeover, string code, CancellationToken ct)
    {
        // Polls once a second until the relay reports a replacement code; apart from that, only
        // cancellation or a failing request ends the loop.
        while (true)
        {
            if ((await PostAsync<Replacement>($"services/{code}/replacement", new TakeOver(takeover), ct)).Code is { } replacement) return replacement;
            await Task.Delay(1000, ct);
        }
    }

    public Task<SessionStatus> StatusAsync(string code, string role, string token, CancellationToken ct)
        => PostAsync<SessionStatus>($"sessions/{code}/status", new { role, token }, ct);

    /// <summary>
    /// The reply is read as a JsonElement and discarded, since only success matters here and in
    /// CloseAsync.
    /// </summary>
    public Task ApproveAsync(string code, string token, CancellationToken ct)
        => PostAsync<JsonElement>($"sessions/{code}/approve", new { role = "host", token }, ct);

    public Task CloseAsync(string code, string role, string token, CancellationToken ct = default)
        => PostAsync<JsonElement>($"sessions/{code}/close", new { role, token }, ct);

    public Task<LaunchGrant> RedeemLaunchAsync(string ticket, CancellationToken ct = default)
        => PostAsync<LaunchGrant>("portal/redeem", new { ticket }, ct);

    Task<T> PostAsync<T>(string path, object body, CancellationToken ct) => PostAsync<T>(license.State.Code, path, body, ct);

    internal static async Task<T> PostAsync<T>(string licenseCode, string path, object body, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(BaseAddress, path)) { Content = JsonContent.Create(body, options: Json) };
        request.Headers.Add("X-DokuView-License", licenseCode);
        using var response = await Http.SendAsync(request, ct);
        // 423 Locked is turned into ServiceHostOccupiedException before the general failure
        // handling runs.
        if (response.StatusCode == HttpStatusCode.Locked) throw new ServiceHostOccupiedException();
        if (!response.IsSuccessStatusCode)
        {
            // The relay's own error text is used only when the reply is declared application/json;
            // otherwise a message with the numeric status is built.
            var error = response.Content.Headers.ContentType?.MediaType == "application/json"
                ? (await response.Content.ReadFromJsonAsync<Failure>(Json, ct))?.Error : null;
            error ??= $"Il relay DokuView ha risposto {(int)response.StatusCode}.";
            // Server errors (5xx) become HttpRequestException carrying the status, and other
            // failures become InvalidOperationException, so callers can tell the two apart.
            throw (int)response.StatusCode >= 500 ? new HttpRequestException(error, null, response.StatusCode) : new InvalidOperationException(error);
        }
        return (await response.Content.ReadFromJsonAsync<T>(Json, ct))!;
    }

    sealed record Joined(string Token);
    sealed record TakeOver(string Takeover);
    sealed record Replacement(string? Code);
    sealed record Failure(string? Error);
}

public sealed class ServiceHostOccupiedException() : Exception("Un altro operatore è già collegato a questo host.");
