namespace Obvitia.Session;

/// <summary>Why starting against the relay failed.</summary>
public enum StartFailureKind
{
    BadInviteCode,
    InviteCodeExpired,
    Transport,
    ServerError,
    Unknown,
}

public static class StartFailureMessage
{
    /// <summary>
    /// Classifies a failed relay call by its HTTP status, the relay's error code and whether the
    /// request never reached it. An expired code is told by its error code; any other 401, or the
    /// invalid-code error, is a bad invite code.
    /// </summary>
    public static StartFailureKind Classify(int? status, string? code, bool isTransport) => (status, code) switch
    {
        _ when isTransport => StartFailureKind.Transport,
        (_, "invite_code_expired") => StartFailureKind.InviteCodeExpired,
        (401, _) or (_, "invite_code_invalid") => StartFailureKind.BadInviteCode,
        (>= 500 and <= 599, _) => StartFailureKind.ServerError,
        _ => StartFailureKind.Unknown,
    };
}
