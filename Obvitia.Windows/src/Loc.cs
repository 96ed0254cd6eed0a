using System.ComponentModel;
using System.Reflection;
using Obvitia.Session.Localization;

namespace Obvitia.Windows;

/// <summary>
/// The interface language and its texts. XAML binds <c>[Name]</c> on <see cref="I"/> to the
/// <see cref="Strings"/> entry of that name; a language change refreshes every such binding.
/// </summary>
public sealed class Loc : INotifyPropertyChanged
{
    public static Loc I { get; } = new(MeetingPrefs.Load().UiLanguage == AppLanguage.En.Wire() ? AppLanguage.En : AppLanguage.Zh);

    private static readonly Dictionary<string, L> Entries = typeof(Strings)
        .GetFields(BindingFlags.Public | BindingFlags.Static)
        .Where(f => f.FieldType == typeof(L))
        .ToDictionary(f => f.Name, f => (L)f.GetValue(null)!);

    private AppLanguage _language;

    private Loc(AppLanguage language) => _language = language;

    public event PropertyChangedEventHandler? PropertyChanged;

    public AppLanguage Language
    {
        get => _language;
        set
        {
            if (_language == value) return;
            _language = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Language)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        }
    }

    /// <summary>The <see cref="Strings"/> entry of that name in the current language; an unknown name comes back as it is.</summary>
    public string this[string key] => Entries.TryGetValue(key, out var text) ? text[_language] : key;

    public static string T(L text) => text[I.Language];
}
