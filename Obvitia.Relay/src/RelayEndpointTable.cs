namespace Obvitia.Relay;

/// <summary>
/// Process-wide table of relay regions. Mutated from a login response
/// `relay.endpoints`. Starts empty.
/// </summary>
public static class RelayEndpointTable
{
    private static volatile IReadOnlyList<string> _serverSupplied = Array.Empty<string>();

    public static IReadOnlyList<string> Accept(IEnumerable<string> raw)
    {
        var sanitized = RelayEndpointAllowlist.Sanitize(raw);
        // The whole list is replaced in a single reference write, so readers of Current see either
        // the old list or the new one, never a partial one; an empty input clears the table.
        _serverSupplied = sanitized;
        return sanitized;
    }

    public static IReadOnlyList<string> Current => _serverSupplied;

    public static void Reset()
    {
        _serverSupplied = Array.Empty<string>();
    }
}
