/*
 * Declares the cloud services session data may be sent to, a gate that reports whether consent
 * covers a set of those destinations and the consent text version, and the meeting mode.
 */
namespace Obvitia.Session;

/// <summary>会话数据可能被发送到的云服务。</summary>
public enum CloudService
{
    Soniox,
    Anthropic,
    DeepSeek,
    OpenAI,
    ObvitiaRelay,
}

/// <summary>外发数据前的同意闸门。</summary>
public interface IConsentGate
{
    /// <summary>这些目的地是否都已获得同意。</summary>
    bool IsConsentGiven(IReadOnlyCollection<CloudService> destinations);

    /// <summary>当前同意文案的版本。</summary>
    string CurrentVersion { get; }
}

/// <summary>会议模式。</summary>
public enum MeetingMode
{
    /// <summary>线上会议。</summary>
    OnlineMeeting,

    /// <summary>面对面交谈。</summary>
    FaceToFace,
}
