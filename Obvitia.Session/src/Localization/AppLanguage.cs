namespace Obvitia.Session.Localization;

/// <summary>The interface languages.</summary>
public enum AppLanguage { Zh, En }

public static class AppLanguageExtensions
{
    /// <summary>"zh" or "en", the value stored in settings and records.</summary>
    public static string Wire(this AppLanguage language) => language == AppLanguage.En ? "en" : "zh";
}

/// <summary>One text in both interface languages.</summary>
public sealed record L(string Zh, string En)
{
    public string this[AppLanguage language] => language == AppLanguage.En ? En : Zh;
}
