/*
 * Lets the user translate a summary into the UI language and switch between the original and the
 * translation. Bind resets all state and bumps a generation counter, and the translate button
 * starts RunAsync, which awaits the Translate delegate and keeps its result only if no Bind
 * happened meanwhile. Every state change goes through Refresh, which recomputes the status line,
 * the button labels and which controls are visible. Consumers follow DisplayedTextChanged, raised
 * after a successful translation and on each toggle.
 */
using System.Windows;
using System.Windows.Controls;
using Obvitia.Session.Archive;
using Obvitia.Session.Localization;

namespace Obvitia.Windows;

// Shared translation controls for a summary: a status line, a translate button,
// a toggle between original and translation, and a copy button. The panel owns
// the translation state (original / translation / showing), not the text:
// consumers read `Displayed` for wherever they put it.
public sealed class SummaryTranslationPanel : StackPanel {
    // Optional: without it the panel stays hidden.
    // Source summary and target wire code ("en", "zh", …) → translated text.
    public Func<string, string, Task<string>>? Translate { get; init; }

    /// <summary>
    /// Falls back to the original whenever no translation exists, so it is never null.
    /// </summary>
    public string Displayed => _showingTranslation && _translation != null ? _translation : _markdown;
    // Fired with Displayed whenever the text changes — after a translation
    // lands, or when the user toggles between original and translation.
    public event Action<string>? DisplayedTextChanged;

    /// <summary>
    /// Shows the detected source language, "translating", or a failure message, in that order of
    /// precedence as set by Refresh.
    /// </summary>
    private readonly TextBlock _status;
    private readonly Button _translateButton;
    private readonly Button _toggleButton;
    private readonly Button _copyButton;
    private readonly TextBlock _notSaved;

    public SummaryTranslationPanel() {
        _status = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = ObvitiaTheme.Secondary };
        _translateButton = new Button { Height = 26, Padding = new Thickness(10, 0, 10, 0), FontSize = 12, Margin = new Thickness(0, 4, 0, 0) };
        _toggleButton = new Button { Height = 26, Padding = new Thickness(10, 0, 10, 0), FontSize = 12, Margin = new Thickness(0, 4, 8, 0), Visibility = Visibility.Collapsed };
        _copyButton = new Button { Height = 26, Padding = new Thickness(10, 0, 10, 0), FontSize = 12, Margin = new Thickness(0, 4, 0, 0), Visibility = Visibility.Collapsed };
        _notSaved = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap, Foreground = ObvitiaTheme.Secondary, Margin = new Thickness(0, 4, 0, 0), Visibility = Visibility.Collapsed };
        _markdown = "";
        Orientation = System.Windows.Controls.Orientation.Vertical;
        Margin = new Thickness(0, 0, 0, 10);
        var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        buttons.Children.Add(_translateButton);
        buttons.Children.Add(_toggleButton);
        buttons.Children.Add(_copyButton);
        Children.Add(_status);
        Children.Add(buttons);
        Children.Add(_notSaved);
        WireEvents();
    }

    // Resets the panel for a new summary; it is hidden when there is no
    // translator or no translation target for this text.
    public void Bind(string markdown) {
        // Invalidates any translation still in flight for the previous text. For example, Bind A
        // sets generation 1 and a translation starts; Bind B sets 2 before it returns, so A's
        // result sees 1 ≠ 2 and is dropped.
        _generation++;
        _markdown = markdown;
        _translation = null;
        _showingTranslation = false;
        // Cleared here so the new text can be translated at once, even while the old request is
        // still pending.
        _running = false;
        // Null when there is no translator or TranslationTarget finds nothing to translate into
        // for the current UI language, and a null target both hides the panel and blocks RunAsync.
        _target = Translate == null ? null : MeetingSummaryTextLanguage.TranslationTarget(markdown, Loc.I.Language.Wire());
        Visibility = _target == null ? Visibility.Collapsed : Visibility.Visible;
        Refresh();
    }

    private string _markdown;
    private string? _target;
    private string? _translation;
    private bool _showingTranslation;
    private bool _running;
    private int _generation;

    private async Task RunAsync() {
        // Stops a second request while one runs; the translate button is also disabled then.
        if (_running || Translate == null || _target == null) return;
        var generation = _generation;
        _running = true;
        Refresh();
        try {
            var result = await Translate(_markdown, _target);
            // The stale-result check must come after the await, because Bind can run while it is
            // pending.
            if (generation != _generation) return;
            _translation = result;
            _showingTranslation = true;
            _running = false;
            Refresh();
            DisplayedTextChanged?.Invoke(Displayed);
        } catch (MeetingSummaryTranslator.TranslationException ex) {
            if (generation != _generation) return;
            _running = false;
            Refresh(failure: FailureText(ex.Kind));
        } catch (Exception ex) {
            if (generation != _generation) return;
            _running = false;
            Refresh(failure: Loc.T(Strings.TranslationFailed) + " (" + ex.GetType().Name + ")");
        }
    }

    /// <summary>
    /// Maps each failure kind to its localized message, with unlisted kinds falling back to the
    /// generic failure text.
    /// </summary>
    private static string FailureText(MeetingSummaryTranslator.FailureKind kind) =>
        kind switch {
            // A refusal is reported as such, not as an empty translation.
            MeetingSummaryTranslator.FailureKind.Refused => Loc.T(Strings.TranslationRefused),
            MeetingSummaryTranslator.FailureKind.Truncated => Loc.T(Strings.TranslationTruncated),
            MeetingSummaryTranslator.FailureKind.EmptyText => Loc.T(Strings.TranslationNothing),
            _ => Loc.T(Strings.TranslationFailed),
        };

    private void Refresh(string? failure = null) {
        // Labels the original text, not the translation: Chinese when detection returns "zh",
        // English otherwise.
        var lang = MeetingSummaryTextLanguage.Detect(_markdown) == "zh" ? "中文" : "English";
        _status.Text = failure ?? (_running ? Loc.T(Strings.Translating) : string.Format(Loc.T(Strings.SummaryWrittenInFormat), lang));
        _translateButton.Content = Loc.T(Strings.TranslateToUiLanguage);
        // Once a translation exists, the translate button gives way to the toggle and copy
        // buttons.
        _translateButton.Visibility = _translation == null ? Visibility.Visible : Visibility.Collapsed;
        _translateButton.IsEnabled = !_running;
        _toggleButton.Content = Loc.T(_showingTranslation ? Strings.ShowOriginal : Strings.ShowTranslation);
        _toggleButton.Visibility = _translation == null ? Visibility.Collapsed : Visibility.Visible;
        _copyButton.Content = Loc.T(Strings.CopyTranslation);
        _copyButton.Visibility = _translation == null ? Visibility.Collapsed : Visibility.Visible;
        _notSaved.Text = Loc.T(Strings.TranslationNotSaved);
        // The note appears only while the translation is on screen, not when toggled back to the
        // original.
        _notSaved.Visibility = _translation != null && _showingTranslation ? Visibility.Visible : Visibility.Collapsed;
    }

    private void WireEvents() {
        _translateButton.Click += async (_, _) => await RunAsync();
        _toggleButton.Click += (_, _) => {
            _showingTranslation = !_showingTranslation;
            Refresh();
            DisplayedTextChanged?.Invoke(Displayed);
        };
        // Copies the translation whichever text is currently shown.
        _copyButton.Click += (_, _) => { if (_translation != null) Clipboard.SetText(_translation); };
    }
}
