namespace DokuView.Models;

/// <summary>A remote mouse or keyboard action, sent by the guest and injected on the host.</summary>
public sealed class InputEvent
{
    public string Type { get; init; } = "";
    public double X { get; init; }
    public double Y { get; init; }
    public string? Button { get; init; }
    public int Delta { get; init; }
    public int Key { get; init; }
    public string? Text { get; init; }
}

/// <summary>One side's half of a session: its ID, PIN verifier, public key and proof.</summary>
public sealed class CreateRequest
{
    public string Code { get; init; } = "";
    public string Verifier { get; init; } = "";
    public string PublicKey { get; init; } = "";
    public string Proof { get; init; } = "";
}

public sealed record JoinResponse(string Token, string PeerPublicKey, string PeerProof);

public sealed record SessionStatus(bool Closed, bool Approved, bool Paired, string? PeerPublicKey, string? PeerProof);

public sealed record LaunchGrant(string Code, string LicenseCode);

public sealed record LicenseState(string Code, long ExpiresAt);
