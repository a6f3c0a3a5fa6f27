using System;

namespace vellefen;

/// <summary>
/// The host's answer to an analyzer's <see cref="AnalyzerInputManifest"/>: approve the well, or deny it with a reason.
/// </summary>
public sealed class AnalyzerManifestGateResponse
{
    private AnalyzerManifestGateResponse(bool approved, string? reason)
    {
        Approved = approved;
        Reason = reason;
    }

    public bool Approved { get; }
    public string? Reason { get; }

    public static AnalyzerManifestGateResponse Allow() => new(true, null);

    public static AnalyzerManifestGateResponse Deny(string reason) => new(false, reason);
}
