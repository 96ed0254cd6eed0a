namespace Obvitia.Stt;

/// <summary>Which side of a subtitle a token belongs on (see <see cref="TranslationRouting"/>).</summary>
public enum TranslationRoute { Original, Translation, NoneStatus }
