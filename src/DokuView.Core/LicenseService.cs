/*
 * Keeps the licence code and expiry in State. It loads them from a JSON file when constructed and
 * rewrites that file whenever the relay activates or revalidates the code. It uses RelayClient's
 * JSON options, so the file and the relay messages share one naming style.
 */
using System.Net.Http.Json;
using System.Text.Json;
using DokuView.Models;

namespace DokuView.Services;

/// <summary>The install's licence: activated and validated by the relay, saved in the user's local application data.</summary>
public sealed class LicenseService
{
    static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DokuView", "license.json");

    public LicenseState State { get; private set; } = new("", 0);
    public bool HasSavedLicense => State.Code.Length > 0;

    public LicenseService()
    {
        // A missing, unreadable or malformed file leaves the empty default state, so
        // HasSavedLicense stays false.
        try { if (File.Exists(FilePath)) State = JsonSerializer.Deserialize<LicenseState>(File.ReadAllText(FilePath), RelayClient.Json) ?? State; }
        catch (Exception error) when (error is IOException or JsonException) { }
    }

    public async Task<bool> ValidateAsync()
    {
        if (!HasSavedLicense) return false;
        var answer = await RelayClient.PostAsync<Validation>(State.Code, "license/validate", new { State.Code }, CancellationToken.None);
        // Only a valid answer updates the stored expiry; an invalid one leaves both the file and
        // State unchanged.
        if (answer.Valid) Save(State with { ExpiresAt = answer.ExpiresAt });
        return answer.Valid;
    }

    public async Task ActivateAsync(string code)
        => Save(await RelayClient.PostAsync<LicenseState>(code, "license/activate", new { Code = code }, CancellationToken.None));

    void Save(LicenseState state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        // The file is written before State is replaced, so a failed write keeps the previous state
        // in memory.
        File.WriteAllText(FilePath, JsonSerializer.Serialize(state, RelayClient.Json));
        State = state;
    }

    sealed record Validation(bool Valid, long ExpiresAt);
}
