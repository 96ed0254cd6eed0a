/*
 * Chooses which relay endpoint a session uses and when it should switch. RelayEndpointRotation
 * holds the primary and an optional fallback and steps between them. EndpointFailoverDecider
 * counts consecutive transport failures and signals when to call Advance.
 */
using System.Net.Http;

namespace Obvitia.Session;

/// <summary>会话主通道的主备端点。</summary>
public sealed class RelayEndpointRotation
{
    private readonly IReadOnlyList<Uri> _endpoints;
    private int _index;

    public RelayEndpointRotation(Uri primary, Uri? fallback = null)
    {
        _endpoints = fallback is null ? [primary] : [primary, fallback];
        _index = 0;
    }

    /// <summary>当前实际用的那一份端点。</summary>
    public Uri Current => _endpoints[Math.Min(_index, _endpoints.Count - 1)];

    public bool IsOnPrimary => _index == 0;

    public bool Advance()
    {
        if (_endpoints.Count < 2)
        {
            return false;
        }

        // With two endpoints, the index goes 0 → 1 → 0, moving back and forth between primary and
        // fallback.
        _index = (_index + 1) % _endpoints.Count;
        return true;
    }
}

/// <summary>只有传输级失败累计到阈值才换。</summary>
public sealed class EndpointFailoverDecider
{
    public const int ConsecutiveTransportFailuresToSwitch = 2;

    private int _streak;

    /// <summary>只有这两类才摘端点：鉴权失败不是连通性问题。</summary>
    public static bool IsTransportFailure(Exception ex) =>
        ex is HttpRequestException or TaskCanceledException;

    /// <summary>
    /// Returns true once per two consecutive transport failures and resets the streak. A
    /// non-transport failure returns false and leaves the streak as it is.
    /// </summary>
    public bool Note(Exception ex)
    {
        if (!IsTransportFailure(ex))
        {
            return false;
        }

        _streak++;
        if (_streak < ConsecutiveTransportFailuresToSwitch)
        {
            return false;
        }

        _streak = 0;
        return true;
    }

    public void NoteSuccess() => _streak = 0;
}
