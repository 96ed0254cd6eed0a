/*
 * Edits one person's profile as an in-memory draft and writes it to the people library only when
 * saved. The constructor fills the controls under the _populating guard. RenderAll then draws the
 * material rows and one editor per schema field of the draft's call type. Typing, reverting,
 * adding or removing material and changing the call type update _draft or _sources and set _dirty.
 * Analysis and import merge their output into the collected draft, rebuild the editors and then
 * save straight away through TrySave, which clears _dirty. Closing while _dirty is set asks before
 * discarding.
 */
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Microsoft.Win32;
using Obvitia.Cards;
using Obvitia.Session.Ingest;
using Obvitia.Session.Localization;

namespace Obvitia.Windows;

/// <summary>
/// The People window.  One person: their call type, their name, their materials and the analysed sections.
///
/// The draft lives in memory until Save; every section is type-specific, so it is rendered from the one
/// profile and re-drawn when the call type changes or an analysis arrives.  Closing with unsaved changes
/// asks first.
/// </summary>
public partial class PersonWindow : Window
{
    /// <summary>
    /// The analysis step the window awaits. It receives the selected call type, the material left
    /// after blank items are dropped, the UI language, and a token that is cancelled when the
    /// window closes.
    /// </summary>
    public delegate Task<CounterpartAnalysisOutput> AnalyzeCall(
        PromptScenario callType, IReadOnlyList<CounterpartAnalyst.Document> material,
        CounterpartAnalyst.Language language, CancellationToken ct);

    private readonly PeopleLibrary _library;
    /// <summary>
    /// The material list the window edits in place; it starts as a copy of the draft's sources and
    /// is folded back into a profile only by CollectDraft.
    /// </summary>
    private readonly List<CounterpartSource> _sources;
    /// <summary>
    /// Holds the call type, header and section slots; the typed name and the material live in
    /// NameBox and _sources until CollectDraft combines them.
    /// </summary>
    private CounterpartProfile _draft;
    /// <summary>
    /// Set by every edit, material change, call type switch, analysis and import; only a successful
    /// TrySave clears it, and OnClosing reads it.
    /// </summary>
    private bool _dirty;
    /// <summary>
    /// True while the window itself writes into controls, so the change handlers do not mistake
    /// those writes for user edits.
    /// </summary>
    private bool _populating;
    /// <summary>
    /// Non-null only while an analysis is running; it blocks a second run, keeps RenderSaveLabel
    /// off the Analyze button, and is cancelled on close.
    /// </summary>
    private CancellationTokenSource? _analyzing;

    /// <summary>Analysis needs the relay; the console passes its pipeline here, a test passes a stub.</summary>
    public AnalyzeCall? Analyze { get; init; }

    /// <summary>The user's own profile for the given call type, used by the copied prompt.</summary>
    public Func<PromptScenario, CounterpartAnalyst.Me>? MyProfile { get; init; }

    /// <summary>Overrides the discard confirmation in tests.</summary>
    internal Func<DestructiveConfirm, bool>? ConfirmOverride { get; init; }

    /// <summary>Set after Save succeeds.  A saved person is persisted, not pending.</summary>
    public PersonRecord? Saved { get; private set; }

    /// <summary>
    /// The import timestamp in Unix milliseconds; because it is init-settable, the caller can fix
    /// the clock.
    /// </summary>
    internal Func<long> NowMillis { get; init; } = () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>
    /// Keyed ordinally by schema field key and rebuilt by every BuildEditors; EditorFor looks
    /// controls up here.
    /// </summary>
    private readonly Dictionary<string, SectionEditor> _editors = new(StringComparer.Ordinal);

    public PersonWindow(PersonRecord? existing, PromptScenario initialType, IReadOnlyList<PromptScenario> offered, PeopleLibrary library)
    {
        InitializeComponent();
        _library = library;
        // With no existing record the window starts from an empty profile of initialType.
        _draft = existing?.Profile ?? new CounterpartProfile(initialType);
        _sources = _draft.Sources.ToList();

        _populating = true;
        try
        {
            // If the draft's call type is not among the offered ones it is appended, so the combo
            // can still show it. For example, offered A and B with an existing C gives A, B, C.
            var options = offered.Select(s => new CallTypeOption(s, FirstRunHost.ScenarioTitle(s))).ToList();
            if (!options.Any(t => t.Scenario == _draft.CallType))
                options.Add(new CallTypeOption(_draft.CallType, FirstRunHost.ScenarioTitle(_draft.CallType)));
            CallTypeBox.ItemsSource = options;
            CallTypeBox.SelectedValue = _draft.CallType;
            // An existing person's call type is locked; TrySave locks it for a new person after
            // the first save.
            CallTypeBox.IsEnabled = existing is null;

            NameBox.Text = existing is null ? "" : NameText(existing.Profile);
            // For a new person the starting tick comes from a PersonRecord built over the draft
            // with true.
            IncludeBox.IsChecked = existing?.IncludeInCards ?? new PersonRecord(_draft, true).IncludeInCards;
            if (existing is not null) Title = existing.DisplayName;
        }
        finally { _populating = false; }

        // Drawn after the guard is cleared; BuildEditors sets its own guard while it fills the
        // boxes.
        RenderAll();
        Closing += OnClosing;
        // Cancelling lets a pending analysis stop at its cancellation check, and unsubscribing
        // stops the language singleton from holding the closed window.
        Closed += (_, _) => { _analyzing?.Cancel(); Loc.I.PropertyChanged -= OnUiLanguageChanged; };
        Loc.I.PropertyChanged += OnUiLanguageChanged;
    }

    // -- what the window would save if Save were clicked now ------------------

    internal CounterpartProfile Draft => CollectDraft();
    /// <summary>
    /// Internal read-only views of the dirty flag and the two message lines.
    /// </summary>
    internal bool IsDirty => _dirty;
    internal string StatusMessage => StatusText.Text;
    internal string InfoMessage => InfoText.Text;

    // -- draft <-> controls ---------------------------------------------------

    private static string NameText(CounterpartProfile profile) =>
        (profile.Header.Name?.Effective as CounterpartValue.Text)?.Value ?? "";

    /// <summary>
    /// Falls back to the draft's call type when the combo holds no PromptScenario.
    /// </summary>
    private PromptScenario SelectedCallType =>
        CallTypeBox.SelectedValue is PromptScenario s ? s : _draft.CallType;

    /// <summary>
    /// Any UI language other than En is sent to analysis as Zh.
    /// </summary>
    private static CounterpartAnalyst.Language UiLanguage() =>
        Loc.I.Language == AppLanguage.En ? CounterpartAnalyst.Language.En : CounterpartAnalyst.Language.Zh;

    /// <summary>
    /// A name that trims to empty removes the name slot; any other name becomes a fresh slot
    /// holding only the typed text, replacing what was there.
    /// </summary>
    private CounterpartProfile CollectDraft()
    {
        var name = NameBox.Text.Trim();
        var header = _draft.Header with
        {
            Name = name.Length == 0 ? null : new CounterpartSlot(null, new CounterpartValue.Text(name)),
        };
        // The sources are copied, so later changes to _sources do not reach the returned profile.
        return _draft with { CallType = SelectedCallType, Header = header, Sources = _sources.ToList() };
    }

    // -- rendering ------------------------------------------------------------

    /// <summary>Draws the window from <see cref="_draft"/>.</summary>
    private void RenderAll()
    {
        // The hint is redrawn here too, so a language change refreshes every localized text.
        MaterialHintText.Text = Strings.PeopleLimitText(Strings.PeopleMaterialHintFormat);
        RenderSources();
        BuildEditors();
        RenderLastMet();
        RenderSaveLabel();
    }

    /// <summary>
    /// Picks up a language change while the window is open.  The draft keeps whatever has been typed, so
    /// a rebuild loses nothing.
    /// </summary>
    private void OnUiLanguageChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Once dispatcher shutdown has begun nothing is redrawn.
        if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) return;
        // The change may be raised off the UI thread, so the redraw is queued to the dispatcher
        // rather than run inline.
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(new Action(RenderAll)); return; }
        RenderAll();
    }

    private void RenderSaveLabel()
    {
        // The labels depend on whether the draft already carries an analysis.
        SaveButton.Content = Loc.T(_draft.Analysis is null ? Strings.PeopleSaveWithoutAnalysing : Strings.PeopleSave);
        // While an analysis runs, the button keeps its "analysing" text.
        if (_analyzing is null)
            AnalyzeButton.Content = Loc.T(_draft.Analysis is null ? Strings.PeopleAnalyze : Strings.PeopleReanalyze);
    }

    private void RenderLastMet()
    {
        var when = _draft.Header.LastMet;
        LastMetText.Text = when is null ? "" : string.Format(Loc.T(Strings.PeopleLastMetFormat), when);
        LastMetText.Visibility = when is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void RenderSources()
    {
        SourcesPanel.Children.Clear();
        // Each row's remove closure captures its own source; clicking it removes that source,
        // marks the draft dirty and redraws the whole list.
        foreach (var source in _sources.ToList())
        {
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
            var remove = new Button { Content = Loc.T(Strings.PeopleRemove), Padding = new Thickness(10, 2, 10, 2), Margin = new Thickness(8, 0, 0, 0) };
            // The file name is added to the accessible name so that screen readers can tell the
            // remove buttons apart.
            AutomationProperties.SetName(remove, Loc.T(Strings.PeopleRemove) + " " + source.FileName);
            remove.Click += (_, _) => { _sources.Remove(source); _dirty = true; RenderSources(); };
            DockPanel.SetDock(remove, Dock.Right);
            row.Children.Add(remove);
            row.Children.Add(new TextBlock
            {
                Text = string.Format(Loc.T(Strings.PeopleSourceFormat), source.FileName, PeopleLibrary.CodePoints(source.Text).ToString("N0",
                    System.Globalization.CultureInfo.CurrentCulture)),
                VerticalAlignment = VerticalAlignment.Center,
            });
            SourcesPanel.Children.Add(row);
        }
    }

    /// <summary>
    /// Analyst-written header fields come first, then the sections of the given call type. IsHeader
    /// tells SlotOf and SetSlot which store to use.
    /// </summary>
    private static IEnumerable<(string Key, CounterpartSchema.Kind Kind, CounterpartSchema.Label Label, bool IsHeader)> EditableFields(PromptScenario callType)
    {
        foreach (var field in CounterpartSchema.Header.Where(f => f.Writer == CounterpartSchema.Writer.Analyst))
            yield return (field.Key, field.Kind, field.Label, true);
        foreach (var section in CounterpartSchema.Sections(callType))
            yield return (section.Key, section.Kind, section.Label, false);
    }

    private CounterpartSlot SlotOf(string key, bool isHeader)
    {
        // A field with no stored slot reads as an empty slot, so every editor has something to
        // render.
        var slot = isHeader ? _draft.Header[key] : _draft.Sections.GetValueOrDefault(key);
        return slot ?? new CounterpartSlot(null, null);
    }

    private void SetSlot(string key, bool isHeader, CounterpartSlot slot)
    {
        // A slot with neither a generated nor a user value is removed rather than stored.
        var empty = slot.Generated is null && slot.Mine is null;
        if (isHeader)
        {
            _draft = _draft with { Header = _draft.Header.With(key, empty ? null : slot) };
            return;
        }
        // The sections are copied into a new dictionary, so the previous draft's dictionary is
        // left unchanged.
        var sections = new Dictionary<string, CounterpartSlot>(_draft.Sections);
        if (empty) sections.Remove(key); else sections[key] = slot;
        _draft = _draft with { Sections = sections };
    }

    private void BuildEditors()
    {
        _populating = true;
        try
        {
            SectionsPanel.Children.Clear();
            // Old editors are discarded; their handlers captured the old SectionEditor objects,
            // which are no longer in _editors.
            _editors.Clear();
            foreach (var field in EditableFields(_draft.CallType))
            {
                // The field label follows the UI language, so a language change rebuilds the
                // editors with new labels.
                var label = Loc.I.Language == AppLanguage.En ? field.Label.En : field.Label.Zh;
                var box = new TextBox
                {
                    AcceptsReturn = true,
                    TextWrapping = TextWrapping.Wrap,
                    MinHeight = field.Kind == CounterpartSchema.Kind.Text ? 48 : 64,
                    MaxHeight = 220,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    Tag = field.Key,
                };
                AutomationProperties.SetName(box, label);

                var revert = new Button
                {
                    Content = Loc.T(Strings.PeopleRevert),
                    Padding = new Thickness(10, 2, 10, 2),
                    FontSize = 11.5,
                    Tag = field.Key,
                };
                AutomationProperties.SetName(revert, Loc.T(Strings.PeopleRevert) + " " + label);
                var state = new TextBlock { FontSize = 11.5, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Foreground = ObvitiaTheme.Secondary };
                var sources = new TextBlock { FontSize = 11.5, Margin = new Thickness(0, 4, 0, 0), Foreground = ObvitiaTheme.Secondary };

                var header = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
                DockPanel.SetDock(revert, Dock.Right);
                header.Children.Add(revert);
                var titleRow = new StackPanel { Orientation = Orientation.Horizontal };
                titleRow.Children.Add(new TextBlock { Text = label, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
                titleRow.Children.Add(state);
                header.Children.Add(titleRow);

                var inner = new StackPanel();
                inner.Children.Add(header);
                inner.Children.Add(box);
                if (HintFor(field.Key, field.Kind) is { } hint)
                    inner.Children.Add(new TextBlock { Text = Loc.T(hint), FontSize = 11.5, Margin = new Thickness(0, 4, 0, 0), Foreground = ObvitiaTheme.Secondary });
                inner.Children.Add(sources);

                SectionsPanel.Children.Add(new Border
                {
                    Child = inner,
                    Background = ObvitiaTheme.Card,
                    BorderBrush = ObvitiaTheme.CardBorder,
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(12),
                    Margin = new Thickness(0, 0, 0, 10),
                });

                var editor = new SectionEditor(field.Key, field.Kind, field.IsHeader, box, state, revert, sources);
                _editors[field.Key] = editor;
                // The text is set before TextChanged is attached, so filling the box is not
                // counted as an edit.
                box.Text = CounterpartEditText.ToText(field.Kind, SlotOf(field.Key, field.IsHeader).Effective);
                box.TextChanged += (_, _) => OnSectionEdited(editor);
                revert.Click += (_, _) => OnRevert(editor);
                RenderEditorState(editor);
            }
        }
        finally { _populating = false; }
    }

    private static L? HintFor(string key, CounterpartSchema.Kind kind)
    {
        // The summary key gets its own hint before the kind is considered; kinds with no hint get
        // no hint line.
        if (key == "summary") return Strings.PeopleHintSummary;
        return kind switch
        {
            CounterpartSchema.Kind.List => Strings.PeopleHintList,
            CounterpartSchema.Kind.QaList => Strings.PeopleHintQa,
            CounterpartSchema.Kind.Requirement => Strings.PeopleHintRequirement,
            _ => null,
        };
    }

    private void RenderEditorState(SectionEditor editor)
    {
        var slot = SlotOf(editor.Key, editor.IsHeader);
        // The state reads "edited by you" for user edits, "generated" for a non-empty generated
        // value, and stays blank otherwise.
        editor.State.Text = slot.IsEditedByUser ? Loc.T(Strings.PeopleEditedByYou)
            : slot.Generated is { IsEmpty: false } ? Loc.T(Strings.PeopleGenerated) : "";
        editor.Revert.Visibility = slot.IsEditedByUser ? Visibility.Visible : Visibility.Collapsed;
        // A user-edited slot shows no sources, because its text no longer comes from the material.
        var sources = slot.IsEditedByUser ? Array.Empty<string>() : CounterpartEditText.Sources(slot.Generated);
        editor.Sources.Text = sources.Count == 0 ? "" : string.Format(Loc.T(Strings.PeopleFromFormat), string.Join("; ", sources));
        editor.Sources.Visibility = sources.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OnSectionEdited(SectionEditor editor)
    {
        if (_populating) return;
        // CounterpartEditText.Edited works out the new slot from the current one and the box text;
        // the result is stored through SetSlot.
        SetSlot(editor.Key, editor.IsHeader, CounterpartEditText.Edited(SlotOf(editor.Key, editor.IsHeader), editor.Kind, editor.Box.Text));
        _dirty = true;
        RenderEditorState(editor);
    }

    private void OnRevert(SectionEditor editor)
    {
        var reverted = CounterpartEditText.Reverted(SlotOf(editor.Key, editor.IsHeader));
        SetSlot(editor.Key, editor.IsHeader, reverted);
        // The generated text is written back under the guard, so this TextChanged does not turn
        // the revert into a fresh user edit.
        _populating = true;
        try { editor.Box.Text = CounterpartEditText.ToText(editor.Kind, reverted.Generated); }
        finally { _populating = false; }
        _dirty = true;
        RenderEditorState(editor);
    }

    /// <summary>
    /// Throws KeyNotFoundException for any key that is not a field of the current call type.
    /// </summary>
    internal (TextBox Box, Button Revert, TextBlock State) EditorFor(string key) =>
        _editors.TryGetValue(key, out var e) ? (e.Box, e.Revert, e.State)
            : throw new KeyNotFoundException(key);

    // -- handlers -------------------------------------------------------------

    private void OnNameChanged(object sender, TextChangedEventArgs e) { if (!_populating) _dirty = true; }
    private void OnIncludeChanged(object sender, RoutedEventArgs e) { if (!_populating) _dirty = true; }

    private void OnCallTypeChanged(object sender, SelectionChangedEventArgs e)
    {
        // Programmatic selections and re-picking the current type are ignored.
        if (_populating || CallTypeBox.SelectedValue is not PromptScenario picked || picked == _draft.CallType) return;
        // The section list and every section's meaning change with the call type, so nothing is discarded
        // silently: the picked value is what Save records, and switching back restores them.
        _draft = _draft with { CallType = picked };
        // Only the editors are rebuilt; the slots of the old type remain in the draft's sections.
        _dirty = true;
        BuildEditors();
    }

    private void OnAddFile(object sender, RoutedEventArgs e)
    {
        // The filter follows the UI language; CheckFileExists makes the dialog accept only
        // existing files.
        var dialog = new OpenFileDialog { Filter = DocumentTextExtractor.OpenDialogFilter(Loc.I.Language), CheckFileExists = true };
        if (dialog.ShowDialog(this) != true) return;
        TryAddFile(dialog.FileName);
    }

    internal bool TryAddFile(string path)
    {
        try
        {
            var info = new FileInfo(path);
            // The size check runs only on a file that exists, and it uses the byte length before
            // any text is extracted.
            if (info.Exists && !PeopleLibrary.DocumentFits(info.Length))
            {
                ShowError(Strings.PeopleLimitText(Strings.PeopleFileTooLargeFormat)); return false;
            }
            // Extracted text goes through the same combined limit as pasted text.
            return TryAddSource(Path.GetFileName(path), DocumentTextExtractor.Extract(path));
        }
        catch (DocumentExtractionException ex)
        {
            // The extractor's message is chosen for the current UI language and appended to the
            // generic failure text.
            ShowError(Loc.T(Strings.ProfileUploadFailed) + DocumentTextExtractor.Message(ex.Error, ex.Extension)[Loc.I.Language]);
            return false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowError(Loc.T(Strings.ProfileUploadFailed)); return false;
        }
    }

    private void OnAddPasted(object sender, RoutedEventArgs e)
    {
        var text = PasteBox.Text;
        // Text that normalizes to nothing is refused before any name is chosen.
        if (CounterpartRenderer.Normalized(text).Length == 0) { ShowError(Loc.T(Strings.PeopleEmptyPaste)); return; }
        var baseName = Loc.T(Strings.PeoplePastedName);
        // The suffix counts the existing sources whose names start with the base name. For
        // example, with "Pasted" and "Pasted 2" present the count is 2, so the new item is "Pasted
        // 3".
        var number = _sources.Count(s => s.FileName.StartsWith(baseName, StringComparison.Ordinal)) + 1;
        // The paste box is cleared only when the text was accepted.
        if (TryAddSource(number == 1 ? baseName : baseName + " " + number, text)) PasteBox.Clear();
    }

    /// <summary>
    /// Adds one material item, or refuses because the whole set would not fit.
    /// </summary>
    internal bool TryAddSource(string name, string text)
    {
        // The limit applies to the combined code points of all material. For example, 20,000
        // already held plus 5,000 new makes 25,000, which is over 24,000 and refused; the message
        // reports the 20,000 held and the limit.
        const int limit = 24000;
        // What is held is counted by PeopleLibrary, so this check and the library measure material
        // the same way.
        var existing = PeopleLibrary.MaterialCharacters(_sources);
        if (existing + PeopleLibrary.CodePoints(text) > limit)
        {
            ShowError(string.Format(Loc.T(Strings.PeopleMaterialTooLongFormat),
                existing.ToString("N0", System.Globalization.CultureInfo.CurrentCulture),
                limit.ToString("N0", System.Globalization.CultureInfo.CurrentCulture)));
            return false;
        }
        _sources.Add(new CounterpartSource(name, text));
        _dirty = true;
        HideError();
        RenderSources();
        return true;
    }

    /// <summary>What the person has added, in order.</summary>
    internal IReadOnlyList<CounterpartSource> Sources => _sources;

    /// <summary>
    /// The handler awaits AnalyzeAsync, whose own catch blocks turn failures into status text.
    /// </summary>
    private async void OnAnalyze(object sender, RoutedEventArgs e) => await AnalyzeAsync();

    /// <summary>Analyse.  Exposed as a method so a test drives it without the button.</summary>
    internal async Task AnalyzeAsync()
    {
        // A second click while a run is in progress does nothing.
        if (_analyzing is not null) return;
        if (Analyze is null) { ShowError(Loc.T(Strings.RelayUnavailable)); return; }

        var problem = NameProblem();
        if (problem is not null) { ShowError(problem); return; }

        // Items that normalize to empty are not sent.
        var material = _sources
            .Where(s => CounterpartRenderer.Normalized(s.Text).Length > 0)
            .Select(s => new CounterpartAnalyst.Document(s.FileName, s.Text))
            .ToList();
        if (material.Count == 0) { ShowError(Loc.T(Strings.PeopleNoMaterial)); return; }

        // Analyse sends the material, so the upload consent decides it.  Unticked means: do not send, and say so.
        if (UploadConsentBox.IsChecked != true) { ShowError(Loc.T(Strings.PeopleUploadConsentNeeded)); return; }

        HideError();
        InfoText.Text = "";
        AnalyzeButton.Content = Loc.T(Strings.PeopleAnalyzing);
        AnalyzeButton.IsEnabled = false;
        // Setting _analyzing here keeps RenderSaveLabel from replacing the "analysing" label until
        // the finally block.
        var cts = _analyzing = new CancellationTokenSource();
        try
        {
            var profile = await Analyze(SelectedCallType, material, UiLanguage(), cts.Token);
            // If the window closed during the await, this throws, and the empty catch below ends
            // the run without touching the draft.
            cts.Token.ThrowIfCancellationRequested();

            // On top of what has been typed since.
            _draft = CollectDraft().Merging(profile);
            _dirty = true;
            BuildEditors();
            RenderSaveLabel();
            // The merged draft is saved at once; if the save fails, TrySave shows its error and
            // the draft stays dirty.
            if (TrySave())
                InfoText.Text = Loc.T(Strings.PeopleAnalyzeOk);
        }
        catch (OperationCanceledException) { }
        catch (InterviewAnalyst.AnalystException ex) { ShowError(string.Format(Loc.T(Strings.PeopleAnalyzeFailedFormat), ex.Kind)); }
        catch (Exception ex) { ShowError(string.Format(Loc.T(Strings.PeopleAnalyzeFailedFormat), ex.GetType().Name)); }
        finally
        {
            // _analyzing is cleared before RenderSaveLabel, so the Analyze button gets its label
            // back.
            cts.Dispose(); _analyzing = null;
            AnalyzeButton.IsEnabled = true;
            RenderSaveLabel();
        }
    }

    private void OnImport(object sender, RoutedEventArgs e) => ImportJson(ImportBox.Text);

    /// <summary>
    /// Imports the external-AI answer.  Needs no relay and no upload consent -
    /// what it carries was generated somewhere the person controls.
    /// </summary>
    internal void ImportJson(string text)
    {
        CounterpartAnalysisOutput profile;
        // The import is parsed against the selected call type and stamped with NowMillis.
        try { profile = CounterpartAnalyst.Imported(text, SelectedCallType, NowMillis()); }
        catch (CounterpartAnalyst.ParseException ex)
        {
            // Any failure kind other than the two listed reports the empty-import message.
            var message = ex.Kind switch
            {
                CounterpartAnalyst.ParseFailure.NotJson => Strings.PeopleImportNotJson,
                CounterpartAnalyst.ParseFailure.WrongShape => Strings.PeopleImportWrongShape,
                _ => Strings.PeopleImportEmpty,
            };
            ShowError(Loc.T(message));
            return;
        }
        InfoText.Text = "";
        // Merged over the collected draft and saved at once, as an analysis is.
        _draft = CollectDraft().Merging(profile);
        _dirty = true;
        BuildEditors();
        RenderSaveLabel();
        if (TrySave())
        {
            // The pasted answer is cleared only after a successful save, so a failed save keeps it
            // for another try.
            ImportBox.Clear();
            InfoText.Text = Loc.T(Strings.PeopleImportOk);
        }
    }

    private string? NameProblem()
    {
        // The name is checked after normalization, and its length is counted in code points
        // against the library maximum.
        var name = CounterpartRenderer.Normalized(NameBox.Text);
        if (name.Length == 0) return Loc.T(Strings.PeopleNameMissing);
        if (PeopleLibrary.CodePoints(name) > PeopleLibrary.MaxNameCharacters)
            return Strings.PeopleLimitText(Strings.PeopleNameTooLongFormat);
        return null;
    }

    /// <summary>
    /// Save closes the window only when the write succeeded; on failure the error stays visible.
    /// </summary>
    private void OnSave(object sender, RoutedEventArgs e) { if (TrySave()) Close(); }

    internal bool TrySave()
    {
        var profile = CollectDraft();
        // An indeterminate include tick is saved as false.
        var record = new PersonRecord(profile, IncludeBox.IsChecked ?? false);
        try { _library.Save(record); }
        catch (PeopleLibraryException ex)
        {
            ShowError(Strings.PeopleFailureText(ex.Kind));
            return false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowError(Loc.T(Strings.PeopleSaveFailed)); return false;
        }

        // After a save the draft becomes the saved profile, and the call type is locked like that
        // of an existing person.
        _draft = record.Profile;
        Saved = record;
        _dirty = false;
        HideError();
        Title = record.DisplayName;
        CallTypeBox.IsEnabled = false;
        RenderSaveLabel();
        return true;
    }

    /// <summary>
    /// Without a MyProfile provider, or when it returns null, an empty Me is used.
    /// </summary>
    internal string CopyPromptText() =>
        CounterpartAnalyst.CopyPrompt(SelectedCallType, MyProfile?.Invoke(SelectedCallType) ?? new CounterpartAnalyst.Me(), UiLanguage());

    private void OnCopyPrompt(object sender, RoutedEventArgs e)
    {
        // Clipboard failures are reported with only the exception type name.
        try { Clipboard.SetText(CopyPromptText()); InfoText.Text = Loc.T(Strings.PeopleCopied); }
        catch (Exception ex) { ShowError(string.Format(Loc.T(Strings.PeopleCopyFailedFormat), ex.GetType().Name)); }
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();

    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // A clean window closes without asking.
        if (!_dirty) return;
        var ask = ConfirmOverride;
        // The test override comes first; otherwise the dialog is used only while the window is
        // visible, and a hidden window without an override closes without asking.
        if (ask is null && IsVisible) ask = request => DestructiveConfirmWindow.Ask(this, request);
        if (ask is null) return;
        // Choosing to keep editing cancels the close.
        if (!ask(new DestructiveConfirm(Loc.T(Strings.PeopleDiscardTitle),
            Loc.T(Strings.PeopleDiscardMessage), Loc.T(Strings.PeopleDiscard), Loc.T(Strings.PeopleKeepEditing),
            Destructive: true))) e.Cancel = true;
    }

    // -- errors ---------------------------------------------------------------

    private void ShowError(string text) => StatusText.Text = text;
    private void HideError() => StatusText.Text = "";

    /// <summary>
    /// The combo's items, pairing each call type with its title.
    /// </summary>
    public sealed record CallTypeOption(PromptScenario Scenario, string Label);
    /// <summary>
    /// Bundles one field's key, kind, store flag and controls, so handlers can reach them without
    /// searching the visual tree.
    /// </summary>
    private sealed record SectionEditor(string Key, CounterpartSchema.Kind Kind, bool IsHeader,
        TextBox Box, TextBlock State, Button Revert, TextBlock Sources);
}

/// Feature flag for the People library. While off, the People library is not used.
public static class PeopleFeature
{
    /// <summary>
    /// Fixed at false, so any check of this flag takes the disabled path.
    /// </summary>
    public static bool Enabled => false;

    /// <summary>
    /// The library lives in a "people" folder under the local application folder.
    /// </summary>
    internal static PeopleLibrary DefaultLibrary() =>
        new(Path.Combine(Obvitia.Session.UserFolders.LocalObvitia, "people"));
}
