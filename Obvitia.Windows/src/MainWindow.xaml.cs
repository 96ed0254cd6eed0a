/*
 * Runs the main meeting window. It first checks for a stored invite code and consent before a
 * start is allowed. It then starts a MeetingSession over mic and system audio and mirrors the
 * session's finalized and draft lines into "我" and "对方" columns. In dual capture, a row's column
 * is fixed by its track origin. In single-mic mode, the columns are rebuilt on every change from a
 * SpeakerAttribution whose calibration the user can correct by dragging rows. Each new final line
 * is also fed to a trigger driver, which a 250 ms timer polls; a Fire outcome sends the recent
 * transcript to the relay for one prompt card at a time, switching endpoint on network failures.
 * Stopping or closing disposes the session and writes the transcript, annotated with card records,
 * to a text file once per meeting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Collections.ObjectModel;
using System.Net.Http;
using Obvitia.Cards;
using Obvitia.Relay;
using Obvitia.Stt;
using Obvitia.Session;

namespace Obvitia.Windows;

/// <summary>Main window: live subtitles per speaker over mic and system audio, with prompt cards.</summary>
public partial class MainWindow : Window
{
    /// <summary>One entry of the language pickers.</summary>
    public sealed record LanguageChoice(string Code, string Label);

    /// <summary>
    /// Bound to LinesList; cleared at each start.
    /// </summary>
    private readonly ObservableCollection<LineView> _lines = new();
    /// <summary>
    /// Bound to LinesMe. Dual mode appends to it row by row, while single-mic mode clears and
    /// refills it on every transcript change.
    /// </summary>
    private readonly ObservableCollection<LineView> _linesMe = new();
    /// <summary>
    /// Bound to LinesThem, with the same two fill patterns as _linesMe.
    /// </summary>
    private readonly ObservableCollection<LineView> _linesThem = new();
    // Dual view only: one (collection, index) pair per _session.Finalized row, recorded when
    // the row is first appended and mutated in place afterwards.
    private readonly List<(ObservableCollection<LineView> Col, int Index)> _placement = new();
    /// <summary>
    /// True when the mic and system audio are separate tracks (OnlineMeeting). It is read from
    /// TopoDual only at start, so flipping the radio mid-meeting changes nothing until the next
    /// start.
    /// </summary>
    private bool _dual = true;
    // Single-mic view only: rows whose speaker is not yet attributed.
    private readonly ObservableCollection<LineView> _linesUnattr = new();

    /// <summary>
    /// Card history, newest first: RequestCardAsync inserts at index 0.
    /// </summary>
    private readonly ObservableCollection<CardHistoryView> _history = new();
    /// <summary>
    /// Runs only between a successful start and StopMeetingAsync; each tick redraws the per-track
    /// diagnostics line and failure banners.
    /// </summary>
    private readonly DispatcherTimer _diagTimer = new() { Interval = TimeSpan.FromMilliseconds(500) };
    /// <summary>
    /// The same gate instance is stored in _consent in the constructor. The session therefore sees
    /// the gate this window checks and that the consent and onboarding dialogs write.
    /// </summary>
    private readonly UserConsentGate _userGate = new(null);
    /// <summary>
    /// Once true, it stays true after a stop. The subtitle area then keeps the meeting layout, so
    /// the last transcript stays visible.
    /// </summary>
    private bool _startedOnce;
    /// <summary>
    /// Rebuilt at every start. Drag handling and RebuildSingleMicRows do nothing while it is null.
    /// </summary>
    private SpeakerAttribution? _attr;
    /// <summary>
    /// Replaced at start, and on endpoint failover, by the model the entitlement resolves to.
    /// </summary>
    private string _cardModel = "deepseek-v4-flash";
    /// <summary>
    /// Recreated per start so failure counts from an earlier meeting do not carry over.
    /// </summary>
    private EndpointFailoverDecider _endpointDecider = new();
    private readonly PromptCardTriggerDriver _trigger = new();
    /// <summary>
    /// MinValue makes the first card tick of a meeting re-read consent at once.
    /// </summary>
    private DateTimeOffset _lastConsentCheck = DateTimeOffset.MinValue;
    private const int ConsentRecheckMs = 2000;
    /// <summary>
    /// The two counts are the index of the first finalized line not yet fed to the card trigger and
    /// to the calibration. _cardBusy is a 0/1 flag flipped with Interlocked so only one card
    /// request runs.
    /// </summary>
    private int _cardFedCount, _calFedCount, _cardBusy;
    private PromptScenario _scenario;
    /// <summary>
    /// Polls the trigger driver and re-checks consent; it is stopped on meeting end or when consent
    /// is withdrawn.
    /// </summary>
    private readonly DispatcherTimer _cardTick = new() { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// Re-anchored to the wall clock at each start; both feeding and polling convert through it.
    /// </summary>
    private readonly TriggerClock _clock = new();
    /// <summary>
    /// Loaded once at construction. SettingsWindow edits this same object and calls back into
    /// ApplyLayout to show the result.
    /// </summary>
    private readonly LayoutSettings _layout = LayoutSettings.Load();
    /// <summary>
    /// Rendered from the stored profile at start; stays empty when no profile loads.
    /// </summary>
    private string _profileContext = "";
    private DateTimeOffset _startedAt;
    private MeetingMode _lastMode;
    /// <summary>
    /// The most recent Finalized snapshot. It outlives the session, so copy, full-text view and
    /// saving still work after a stop.
    /// </summary>
    private IReadOnlyList<SubtitleLine> _lastTranscript = Array.Empty<SubtitleLine>();
    /// <summary>
    /// Set before the first write of a meeting, so a stop followed by a close writes the file only
    /// once.
    /// </summary>
    private bool _transcriptSaved;
    private readonly List<TranscriptExporter.CardRecord> _cardRecords = new();
    /// <summary>
    /// Null whenever a placeholder is shown; OnCopyCard then does nothing.
    /// </summary>
    private string? _cardCopyText;
    /// <summary>
    /// Grace passed to the calibration progress check in RebuildSingleMicRows.
    /// </summary>
    private const int FinalizationGraceMs = 2000;
    /// <summary>
    /// Selects the history entry colours and advances once per card, so consecutive cards get
    /// consecutive palette slots.
    /// </summary>
    private int _historyAppendCount;
    private bool _fullTextMode;
    private AppConfig? _config;
    private MeetingSession? _session;
    private RelayClient? _relay;
    private RelayEndpointRotation? _endpoints;
    /// <summary>
    /// Stays false until RestoreScenario has run. Before that, a scenario selection (including the
    /// one restoring causes) is not written back.
    /// </summary>
    private bool _uiReady;

    public MainWindow()
    {
        // Runs first because every line below touches named controls from the XAML.
        InitializeComponent();
        // _consent is typed as the interface and goes to MeetingSession; pointing it at _userGate
        // keeps one source of consent state.
        _consent = _userGate;
        LinesList.ItemsSource = _lines;
        LinesMe.ItemsSource = _linesMe;
        LinesThem.ItemsSource = _linesThem;
        HistoryList.ItemsSource = _history;
        LinesUnattr.ItemsSource = _linesUnattr;
        _diagTimer.Tick += (_, _) => RefreshDiagnostics();
        _cardTick.Tick  += (_, _) => OnCardTick();
        Loaded += (_, _) =>
        {
            // The first-run guide comes first: on a first launch, or to resume a guide closed half way.
            if (FirstRunHost.Flow.Step is not null)
                new OnboardingWindow(_userGate, scenario => new ProfileWindow(scenario) { Owner = this }) { Owner = this }.ShowDialog();
            // Runs after the modal onboarding guide returns, so an invite code or consent given
            // there already counts.
            EvaluateReadiness();
            // OBVITIA_AUTO_START: live-run driver only — starts a meeting without anyone clicking Start.
            if (Environment.GetEnvironmentVariable("OBVITIA_AUTO_START") == "1")
            {
                // One-shot: the timer stops itself before calling the same handler a click would.
                var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
                t.Tick += (_, _) => { t.Stop(); AutoLog("AUTO_STARTING"); OnStartStop(StartStopButton,
                    new RoutedEventArgs()); };
                t.Start();
            }

            // Fills both pickers before RestoreScenario, so a start can never read an empty
            // language box.
            PopulateLanguageBoxes();
            // The finally still sets _uiReady if restoring throws, so later user choices keep
            // being saved.
            try { RestoreScenario(); }
            finally { _uiReady = true; }    // `_uiReady` gates MeetingPrefs.Save()
            ProfileStatus.Text = ProfileStore.SummaryLine();
            // Fire-and-forget. EvaluateReadiness above has set _config when a code exists;
            // otherwise the probe returns at once.
            _ = ProbeInviteAsync();
        };
        // Runs in the constructor, before any session exists, so Topmost is off and Opacity is 1.0
        // until a meeting starts.
        ApplyLayout();
    }

    /// Shows what is still missing before a meeting can start (invite code, consent).
    private void EvaluateReadiness()
    {
        // Reads the config from disk on each call, so a code just entered in any dialog is picked
        // up.
        var cfg = AppConfig.Load();
        if (cfg is AppConfig.Missing)
        {
            // 邀请码：同一次进程内只主动弹一次，免得每次判定都弹一遍。
            if (!_invitePrompted)
            {
                // Set before the dialog opens, so the recursive call after an accepted code cannot
                // prompt a second time.
                _invitePrompted = true;
                var ic = new InviteCodeWindow(null) { Owner = this };
                ic.ShowDialog();
                // An accepted code re-runs the whole check, which now finds a config and goes on
                // to consent. The return skips the missing-code banner.
                if (ic.Accepted) { EvaluateReadiness(); return; }
            }
            ShowBanner("还没有邀请码，暂时不能连接服务端。点右上角「设置」旁的「邀请码」输入。");
            InviteButton.Visibility = Visibility.Visible;
            // No config means no relay client can be built, so start stays off until a code is
            // entered.
            StartStopButton.IsEnabled = false;
            return;
        }
        InviteButton.Visibility = Visibility.Collapsed;
        // Only a config that loaded is kept; OnStartStop re-enters this method while _config is
        // null.
        _config = cfg;

        var services = new[] { CloudService.ObvitiaRelay, CloudService.Soniox };
        // The same two services are checked in OnStartStop and polled in OnCardTick; all three
        // must agree for a start to proceed.
        if (!_userGate.IsConsentGiven(services))
        {
            ShowBanner("开始之前需要你的同意：「线上会议」模式采的是系统正在播放的声音 —— 也就是会议里其他参会者的声音。点「开始会议」查看同意书。");
            StartStopButton.IsEnabled = true;   // turning it on opens the dialog
            return;
        }
        HideBanner();
        StartStopButton.IsEnabled = true;
    }

    // ---- 邀请码 ----
    private bool _invitePrompted;

    /// <summary>
    /// Passing no reason means that cancelling this manual prompt shows no banner.
    /// </summary>
    private void OnEnterInvite(object sender, RoutedEventArgs e) => PromptForInvite(null);

    /// <summary>
    /// Shared by the manual button, the background probe and an Unauthorized start. Only a non-null
    /// reason leaves a banner and the invite button behind after a cancel.
    /// </summary>
    private void PromptForInvite(string? reason)
    {
        var w = new InviteCodeWindow(reason) { Owner = this };
        w.ShowDialog();
        // Clearing _config forces start to stay blocked unless the re-check reloads a valid
        // config.
        if (w.Accepted) { _config = null; EvaluateReadiness(); return; }
        if (reason != null)
        {
            ShowBanner(reason + " 点右上角「邀请码」重新输入。");
            InviteButton.Visibility = Visibility.Visible;
        }
    }

    /// 静默探测邀请码是否已被撤销。
    private async Task ProbeInviteAsync()
    {
        // No config, no code to probe.
        if (_config == null) return;
        try
        {
            // Uses the configured base URL directly, not the failover rotation, and is discarded
            // after the call.
            var client = new RelayClient(_config.RelayBaseUrl, _config.SubscriptionToken);
            await client.GetEntitlementAsync();
        }
        catch (RelayException ex) when (ex.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            // Only an HTTP 401 counts as a revoked code; every other failure falls to the silent
            // catch below.
            PromptForInvite("邀请码已失效或被撤销 —— 请输入新的邀请码。");
        }
        catch { /* 网络问题不是码失效 */ }
    }

    /// Environment-gated diagnostic log for the automated GUI run driver.
    /// A no-op without OBVITIA_AUTO_LOG, so it never touches a real user's machine.
    private static void AutoLog(string marker)
    {
        // The variable is read on every call, so setting or clearing it takes effect without a
        // restart.
        var path = Environment.GetEnvironmentVariable("OBVITIA_AUTO_LOG");
        if (string.IsNullOrWhiteSpace(path)) return;
        // One line per marker, prefixed by a UTC round-trip ("O") timestamp, appended to the file.
        try { File.AppendAllText(path, $"{DateTimeOffset.UtcNow:O} {marker}\n"); }
        catch { /* diagnostics must never break the app */ }
    }

    /// <summary>
    /// Public entry for callers outside this window; it shows the ordinary banner.
    /// </summary>
    public void ShowCrashBanner(string text) => ShowBanner(text);

    private void ShowBanner(string text)
    {
        BannerText.Text = text;
        Banner.Visibility = Visibility.Visible;
    }

    private void HideBanner()
    {
        Banner.Visibility = Visibility.Collapsed;
    }

    private void PopulateLanguageBoxes()
    {
        // Sourced from the provider's supported-language table, so the pickers cannot offer a
        // language the provider would reject.
        var items = SonioxLanguage.All
            .Select(l => new LanguageChoice(l.Code, SonioxLanguage.DisplayName(l.Code, "zh"))).ToList();
        // Names are shown in the zh locale. LangBBox gets its own list instance rather than the
        // same one as LangABox.
        LangABox.ItemsSource = items;
        LangBBox.ItemsSource = new List<LanguageChoice>(items);
        // The defaults form the pair en/zh, so a start with untouched pickers translates two-way.
        LangABox.SelectedValue = "en";
        LangBBox.SelectedValue = "zh";
    }

    /// <summary>
    /// Falls back to "en" when nothing is selected.
    /// </summary>
    private static string LangOf(ComboBox box)
        => (box.SelectedItem as LanguageChoice)?.Code ?? "en";

    private void OnTopoChanged(object sender, RoutedEventArgs e)
    {
        // Controls may not exist yet while InitializeComponent is still running.
        if (TopoHint is null) return;
        // Only the hint text changes here; the capture mode is read from TopoDual at start.
        TopoHint.Text = TopoDual.IsChecked == true
            ? "我的声音走麦克风，对方的声音由系统音频单独抽出来 —— 谁说的由采集本身决定，不会认错。"
            : "两个人都进同一支麦克风，靠说话人分离来分 —— 会认错。先讲几句话定位你自己。";
    }

    private void OnCopyRow(object sender, RoutedEventArgs e)
    {
        // Each row template's DataContext is its LineView, so the clicked button finds its row
        // directly.
        if ((sender as FrameworkElement)?.DataContext is not LineView line) return;
        try { Clipboard.SetText(line.CopyText); } catch { /* clipboard can be momentarily busy */ }
    }

    private void OnCopyCard(object sender, RoutedEventArgs e)
    {
        if (_cardCopyText is null) return;
        try
        {
            Clipboard.SetText(_cardCopyText);
            // The confirmation label is restored by a one-shot 1.5 s timer below.
            CopyCardButton.Content = "已复制 ✓";
            var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1500) };
            t.Tick += (_, _) => { t.Stop(); CopyCardButton.Content = "复制整张卡"; };
            t.Start();
        }
        catch { /* clipboard can be momentarily busy */ }
    }

    private void OnToggleFullText(object sender, RoutedEventArgs e)
    {
        _fullTextMode = !_fullTextMode;
        ApplyFullTextMode();
    }

    private void ApplyFullTextMode()
    {
        // Pre-start the toggle doesn't matter — always show the setup view's single column.
        FullTextBox.Visibility   = _startedOnce && _fullTextMode ? Visibility.Visible : Visibility.Collapsed;
        // Dual columns appear once a meeting has started and full-text is off. The setup column
        // appears only before the first start.
        DualColumns.Visibility   = _startedOnce && !_fullTextMode ? Visibility.Visible : Visibility.Collapsed;
        SingleColumn.Visibility  = _startedOnce ? Visibility.Collapsed : Visibility.Visible;
        FullTextToggle.Content   = _fullTextMode ? "分栏" : "全文";
        SubtitleFooterHint.Text  = _fullTextMode ? "可跨行拖选 · Ctrl-A 全选" : "分栏实时视图";
        // Text is regenerated on switching to full-text; OnTranscriptChanged keeps it current
        // while the mode stays on.
        if (_fullTextMode)
            FullTextBox.Text = TranscriptExporter.RowsText(_lastTranscript, _lastMode);
    }

    /// <summary>Re-derives the single-mic columns from the finalized lines; every calibration
    /// change reflows them.</summary>
    private void RebuildSingleMicRows(IReadOnlyList<SubtitleLine> finalized)
    {
        // Without attribution there is nothing to sort by, so dual-mode calls leave the columns as
        // they are.
        if (_attr == null) return;
        // Calibration learns from whatever is newly final; length counts grapheme clusters.
        var cal = _attr.Calibration;
        for (int i = _calFedCount; i < finalized.Count; i++)
        {
            var f = finalized[i];
            // Length is in text elements, so a character built from several code points counts
            // once; a missing StartMs is fed as 0.
            cal.Ingest(f.Speaker, new System.Globalization.StringInfo(f.Text).LengthInTextElements,
                       f.StartMs ?? 0);
        }
        _calFedCount = finalized.Count;
        // Auto-finish is tried only while no self speaker is known. Progress is measured at the
        // last line's start plus the grace, so an earlier manual drag assignment suppresses it.
        if (cal.SelfSpeaker == null && finalized.Count > 0 &&
            cal.Progress(finalized[^1].StartMs ?? 0, FinalizationGraceMs)
                == SpeakerCalibration.ProgressState.Ready)
            cal.Finish();

        // The three columns are rebuilt in full rather than patched, so any calibration change
        // reflows every past row.
        _linesMe.Clear(); _linesThem.Clear(); _linesUnattr.Clear();
        foreach (var f in finalized)
        {
            // Undetermined rows go to neither track; a later calibration change reflows them.
            bool? remote = _attr.IsRemote(false, f.Speaker);
            // IsRemote is tri-state. Null rows are passed with the last flag true and go to the
            // unattributed strip; true goes to the other party, false to the user.
            var row = new LineView(f.Text, f.Translation, f.Speaker,
                                   null, remote == null);
            if (remote == null) _linesUnattr.Add(row);
            else if (remote == true) _linesThem.Add(row);
            else _linesMe.Add(row);
        }
        // The strip also stays up while shared draft text is showing, even with no undetermined
        // rows.
        UnattrStrip.Visibility = _linesUnattr.Count > 0 || DraftShared.Text.Length > 0
                                    ? Visibility.Visible : Visibility.Collapsed;
    }

    private Point _dragStart;
    private void OnRowPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Recorded on every press; the move handler measures drag distance from here.
        _dragStart = e.GetPosition(null);
    }

    private void OnRowPreviewMouseMove(object sender, MouseEventArgs e)
    {
        // Speaker dragging only means something in single-mic mode, where columns come from
        // calibration.
        if (_dual || _attr is null || e.LeftButton != MouseButtonState.Pressed) return;
        var p = e.GetPosition(null);
        if (Math.Abs(p.X - _dragStart.X) < 4 && Math.Abs(p.Y - _dragStart.Y) < 4) return;
        // Dual-mode rows carry a null speaker and can never be dragged.
        if ((sender as FrameworkElement)?.DataContext is not LineView line || line.Speaker is null) return;
        // The payload is the bare speaker string, which HandleDrop reads back as StringFormat.
        DragDrop.DoDragDrop((DependencyObject)sender, line.Speaker, DragDropEffects.Move);
    }

    private void OnDropToMe(object sender, DragEventArgs e)   => HandleDrop(e, toRemote: false);
    private void OnDropToThem(object sender, DragEventArgs e) => HandleDrop(e, toRemote: true);

    private void HandleDrop(DragEventArgs e, bool toRemote)
    {
        if (_dual || _attr is null) return;
        if (e.Data.GetData(DataFormats.StringFormat) is not string speaker) return;
        var cal = _attr.Calibration;
        // The early return below (&& binds before ||) skips drops onto the side the speaker
        // already belongs to, avoiding a needless reflow.
        bool? current = cal.IsRemote(speaker);
        if (toRemote && current == true || !toRemote && current == false) return;
        if (toRemote) cal.AssignRemote(speaker); else cal.AssignSelf(speaker);
        // _calFedCount already equals the count, so nothing is re-ingested; only the columns
        // reflow under the new assignment.
        RebuildSingleMicRows(_lastTranscript);
    }

    /// Selects the ScenarioBox item of the stored scenario: at start and after a main-use change.
    private void RestoreScenario()
    {
        // Reads the stored choice each time, so a change saved by SettingsWindow is picked up when
        // it calls back here.
        var prefs = MeetingPrefs.Load();
        // SelectedItem, not SelectedValue: the items are ComboBoxItems matched by their Tag.
        foreach (ComboBoxItem item in ScenarioBox.Items)
            if (item.Tag as string == PromptScenarioText.Wire(prefs.ScenarioValue)) { ScenarioBox.SelectedItem = item; break; }
        // Called directly so the hint and button text match the restored item; the null event args
        // are never read.
        OnScenarioChanged(ScenarioBox, null);        // refresh hint + button text to match
    }

    private void OnOpenSettings(object sender, RoutedEventArgs e)
    {
        // Passes the shared layout plus two callbacks, so changes apply live while the modal
        // window is open.
        new SettingsWindow(_layout, ApplyLayout, RestoreScenario) { Owner = this }.ShowDialog();
        // 邀请码在这个弹窗里输完后，别让启动横幅干等下一次会话事件。
        EvaluateReadiness();
    }

    private void ApplyLayout()
    {
        // Each font is a base plus one shared step; a FontStep of 2 gives 17, 15, 24, 17 and 19.
        Resources["FontSubtitle"] = 15.0 + _layout.FontStep;
        Resources["FontTranslation"] = 13.0 + _layout.FontStep;
        Resources["FontKeySentence"] = 22.0 + _layout.FontStep;
        Resources["FontPoint"] = 15.0 + _layout.FontStep;
        Resources["FontHistorySentence"] = 17.0 + _layout.FontStep;
        // The card panel moves between the two split columns rather than being refactored into
        // a shared host — it still lives in XAML as one <Border>.
        Grid.SetColumn(CardPane, _layout.PromptFirst ? 0 : 2);
        // Only columns 0 and 2 hold panes; the two swap whole when PromptFirst flips.
        Grid.SetColumn(SubtitlePane, _layout.PromptFirst ? 2 : 0);
        // The star weights are position-bound, so they swap with the panels: the subtitles
        // keep 45% in both orders.
        SplitArea.ColumnDefinitions[0].Width = new GridLength(_layout.PromptFirst ? 55 : 45, GridUnitType.Star);
        SplitArea.ColumnDefinitions[2].Width = new GridLength(_layout.PromptFirst ? 45 : 55, GridUnitType.Star);
        // Topmost and opacity apply only while a meeting is running.
        var inMeeting = _session is not null;
        // Depends on _session, so callers must set or clear _session before calling; every stop
        // and failure path nulls it first.
        Topmost = inMeeting && _layout.AlwaysOnTopDuringMeeting;
        Opacity = inMeeting ? _layout.Opacity : 1.0;
    }

    private void OnOpenProfile(object sender, RoutedEventArgs e)
    {
        new ProfileWindow { Owner = this }.ShowDialog();
        ProfileStatus.Text = ProfileStore.SummaryLine();
    }

    /// <summary>Collapses the setup section and brands recording mode (mockup: dot red, title shrinks).</summary>
    private void SetMeetingUi(bool inMeeting)
    {
        // Swaps the setup and recording looks in one place for start, stop and start failure.
        PrepSection.Visibility      = inMeeting ? Visibility.Collapsed : Visibility.Visible;
        // The disclaimer is setup-only, so it collapses with the setup section.
        Disclaimer.Visibility = PrepSection.Visibility;
        // The title shrinks to 15 in a meeting and returns to 26 after.
        TitleText.FontSize          = inMeeting ? 15 : 26;
        RecDot.Foreground           = inMeeting ? ObvitiaTheme.Stop : ObvitiaTheme.Secondary;
        RecLabel.Foreground         = RecDot.Foreground;
        RecLabel.Text               = inMeeting ? "录音中" : "未录音";
        StartStopButton.Content     = inMeeting ? "结束会议" : "开始会议";
        StartStopButton.Background  = inMeeting ? ObvitiaTheme.Stop : ObvitiaTheme.Brand;
        // The split area starts collapsed and is revealed on the first meeting.
        if (inMeeting) SplitArea.Visibility = Visibility.Visible;
        // Re-applied so Topmost and Opacity follow the meeting state that _session now has.
        ApplyLayout();
    }

    /// <summary>
    /// async void because it is a click handler; each exception path below is caught and turned
    /// into a banner.
    /// </summary>
    private async void OnStartStop(object sender, RoutedEventArgs e)
    {
        // The same button stops a running meeting.
        if (_session is not null)
        {
            await StopMeetingAsync();
            return;
        }

        // No config yet: re-run the readiness check, which may open the invite prompt, instead of
        // starting.
        if (_config is null)
        {
            EvaluateReadiness();
            return;
        }
        // Without persisted consent for the services this mode streams to, the dialog is where
        // consent is granted.
        var services = new[] { CloudService.ObvitiaRelay, CloudService.Soniox };
        // Consent is checked at every start, not only once.
        if (!_userGate.IsConsentGiven(services))
        {
            var dlg = new ConsentWindow(_userGate) { Owner = this };
            dlg.ShowDialog();
            EvaluateReadiness();                 // refresh the banner from the new consent state
            // The banner is refreshed even when the dialog is declined; only a grant continues to
            // the start.
            if (!dlg.Granted) return;
        }

        // `_session` is still null here: the await below yields with the button enabled, and a
        // second click in that window would double-start and orphan the first. Disabled from
        // here until we have landed in SetMeetingUi(true) or the start has failed — `finally`
        // covers both exits.
        StartStopButton.IsEnabled = false;
        // Any throw between here and SetMeetingUi(true) lands in one of the catches, which dispose
        // a half-built session and reset the UI.
        try
        {
            // A fresh rotation starts each meeting on the primary URL.
            _endpoints = new RelayEndpointRotation(_config.RelayBaseUrl, _config.RelayFallbackUrl);
            _endpointDecider = new EndpointFailoverDecider();
            // The relay is replaced by RequestCardAsync on failover.
            var relay = new RelayClient(_endpoints.Current, _config.SubscriptionToken);
            _relay = relay;

            // Fetched before any session exists, so a revoked code fails here and reaches the
            // Unauthorized catch with nothing to dispose.
            var entitlement = await relay.GetEntitlementAsync();
            // The card model comes from the entitlement, through the server-owned card model controls.
            // The field's initial value is only used until a start reaches this point.
            _cardModel = PromptCardModel.Resolve(entitlement.ChatUpstream, entitlement.SelectedModel) ?? entitlement.SelectedModel;

            // The two pickers form one two-way pair; an unsupported or identical pair means no translation.
            var a = LangOf(LangABox);
            // If the two codes are equal or either is unsupported, translation is off for the
            // whole meeting.
            var b = LangOf(LangBBox);
            SonioxTranslationMode translation;
            if (!SonioxLanguage.IsSupported(a) || !SonioxLanguage.IsSupported(b))
            {
                // Names a if a is the unsupported one, otherwise b.
                ShowBanner("语言 " + (SonioxLanguage.IsSupported(a) ? b : a) + " 不在厂商支持的清单里 —— 本场不翻译。");
                translation = new SonioxTranslationMode.None();
            }
            else if (a == b)
            {
                // Equal codes would give no useful pair, so translation is dropped with a warning.
                ShowBanner("互译两侧选了同一种语言 —— 本场不翻译。要译文请把其中一侧改掉。");
                translation = new SonioxTranslationMode.None();
            }
            else
                translation = new SonioxTranslationMode.TwoWay(a, b);
            // Fixed for the whole meeting; all later branching on _dual uses this value.
            _dual = TopoDual.IsChecked == true;
            var mode = _dual ? MeetingMode.OnlineMeeting : MeetingMode.FaceToFace;
            // A profile that fails to load leaves the context empty and puts its error in the
            // profile line.
            _profileContext = ProfileStore.Load(out var profileErr) is { } prof
                ? TierAProfileRenderer.RenderProfile(prof) : "";
            if (profileErr is not null) ProfileStatus.Text = "⚠ " + profileErr;

            // The endpoint is given as a function, so the session reads it when it needs it rather
            // than once here.
            _session = new MeetingSession(
                relay,
                () => AppConfig.SonioxStreamingEndpoint,
                _consent);
            // Subscribed before StartAsync, so lines finalized during startup are not missed.
            _session.TranscriptChanged += OnTranscriptChanged;
            // The third argument asks for single-mic handling when not dual.
            await _session.StartAsync(mode, translation, !_dual);

            // This reset comes after StartAsync. The transcript handler is queued through
            // BeginInvoke and can run during that await; zeroing _placement and both fed counts
            // makes the next change re-derive all rows from the full Finalized list.
            _lines.Clear();
            _linesMe.Clear(); _linesThem.Clear(); _linesUnattr.Clear();
            _placement.Clear();
            _calFedCount = 0;
            var calibration = new SpeakerCalibration();
            calibration.Reset();
            // The first argument tells attribution whether it is single-mic. Dual mode still gets
            // an instance, but its rows never go through it.
            _attr = new SpeakerAttribution(!_dual, calibration);
            DragHintMe.Visibility = DragHintThem.Visibility =
                _dual ? Visibility.Collapsed : Visibility.Visible;
            UnattrStrip.Visibility = Visibility.Collapsed;
            _startedOnce = true;
            _history.Clear();
            _historyAppendCount = 0;
            _cardRecords.Clear();
            _transcriptSaved = false;
            _lastTranscript = Array.Empty<SubtitleLine>();
            // The scenario is read once at start; later picker changes apply to the next meeting.
            _scenario = PromptScenarioText.FromWire((ScenarioBox.SelectedItem as ComboBoxItem)?.Tag as string);
            _trigger.Reset();
            _cardFedCount = 0;
            // Trigger timing keys off a wall-clock anchored stream clock.
            _clock.Reset(DateTimeOffset.Now.ToUnixTimeMilliseconds());
            // Started only after the trigger and clock are reset, so the first poll sees clean
            // state.
            _cardTick.Start();
            HistoryEmpty.Visibility = Visibility.Visible;
            ShowCardPlaceholder("分析中…");
            _startedAt = DateTimeOffset.Now;
            _lastMode = mode;
            // Re-run now that _startedOnce is true, so the setup column gives way to the meeting
            // view.
            ApplyFullTextMode();
            EmptyHint.Visibility    = Visibility.Collapsed;
            // Any language warning shown above is kept visible while translation is off.
            if (translation is not SonioxTranslationMode.None) HideBanner();
            _diagTimer.Start();
            SetMeetingUi(true);
            // The session is running and the UI shows it, so a driver waiting on this marker can
            // start checking.
            AutoLog("AUTO_RECORDING");

            // OBVITIA_AUTO_STOP_SECONDS: live-run driver only; no effect when unset.
            if (int.TryParse(Environment.GetEnvironmentVariable("OBVITIA_AUTO_STOP_SECONDS"),
                             out var autoStop) && autoStop > 0)
            {
                // One-shot. It stops the meeting (SaveTranscript then skips its dialog because
                // this variable is set) and closes the window.
                var t = new DispatcherTimer
                { Interval = TimeSpan.FromSeconds(autoStop) };
                t.Tick += async (_, _) => { t.Stop(); AutoLog("AUTO_STOPPING"); await StopMeetingAsync(); AutoLog("AUTO_DONE"); Close(); };
                t.Start();
            }
        }
        catch (RelayException ex) when (ex.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            // 邀请码被拒 → 允许重输，而不是干瞪这条报错。
            if (_session != null)
            {
                // The session exists only if StartAsync itself raised the 401; otherwise nothing
                // was built yet.
                await _session.DisposeAsync(); _session = null;
            }
            // Back to setup view before the invite prompt opens, so the dialog does not sit over a
            // half-started meeting.
            SetMeetingUi(false);
            PromptForInvite("邀请码已失效或被撤销 —— 请输入新的邀请码。");
        }
        catch (Exception ex)
        {
            // Relay rejections show status and code, missing consent has its own text, and
            // anything else shows type and message.
            ShowBanner(ex switch
            {
                RelayException r =>
                    $"服务端拒绝了：HTTP {(int)r.StatusCode} {r.Code} —— {r.Message}",
                ConsentNotGivenException =>
                    "还没有取得同意，不能开始采集。",
                _ => $"启动失败：{ex.GetType().Name}: {ex.Message}",
            });
            if (_session != null)
            {
                await _session.DisposeAsync(); _session = null;
            }
            SetMeetingUi(false);
        }
        finally
        {
            // Re-enabled on every exit, including the returns inside the catches.
            StartStopButton.IsEnabled = true;
        }
    }

    private void OnTranscriptChanged()
    {
        // Queued to the UI thread with BeginInvoke because the session may raise this event from
        // another thread; queued callbacks run in order.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // A callback queued before a stop finds no session and does nothing.
            if (_session is null) return;

            var finalized = _session.Finalized;

            if (_dual)
            {
                // Append only rows that have no placement yet; existing rows are updated in place.
                while (_placement.Count < finalized.Count)
                {
                    var f = finalized[_placement.Count];
                    var col = f.Origin == "我" ? _linesMe : _linesThem;
                    col.Add(new LineView(f.Text, f.Translation, null, null, true));
                    _placement.Add((col, col.Count - 1));
                }
                // Rows are only patched after placement. Replacing the item with a "with" copy
                // makes the bound list redraw that row.
                for (int i = 0; i < _placement.Count && i < finalized.Count; i++)
                {
                    // A row's translation can arrive after its source.
                    var f = finalized[i];
                    var (col, j) = _placement[i];
                    if (col[j].Translation != f.Translation) col[j] = col[j] with { Translation = f.Translation };
                }
            }
            else
                RebuildSingleMicRows(finalized);

            // Feed new finalized lines into the card trigger queue, preserving order.
            for (int i = _cardFedCount; i < finalized.Count; i++)
            {
                // Feeding from _cardFedCount passes each line once, in order. The id "index@start"
                // keeps two lines with the same start apart.
                var f = finalized[i];
                // Attribution-undetermined rows are passed as unknown, not as the other party.
                bool? isRemote = _dual ? f.Origin == "对方" : _attr?.IsRemote(false, f.Speaker);
                // Dual mode takes the side from the track. Single-mic mode passes null for
                // undetermined speakers rather than guessing.
                _trigger.IngestFinal($"{i}@{f.StartMs}", f.Text, isRemote,
                    _clock.StreamTimeFor(f.StartMs, DateTimeOffset.Now.ToUnixTimeMilliseconds()));
            }
            // Given the line count and the last start, so the clock can track stream time against
            // the wall clock.
            _clock.OnTranscript(finalized.Count, finalized.Count > 0 ? finalized[^1].StartMs : null,
                                                 DateTimeOffset.Now.ToUnixTimeMilliseconds());
            _cardFedCount = finalized.Count;

            _lastTranscript = finalized;
            var hasLines = _lastTranscript.Count > 0;
            // Copy-all is enabled only while there is at least one final line.
            CopyButton.IsEnabled = hasLines;

            // Drafts are a raw window even in attributed mode — see RebuildSingleMicRows.
            if (_dual)
            {
                // Each track has its own draft line under its column.
                DraftMe.Text    = DraftOf("我");
                DraftThem.Text  = DraftOf("对方");
                ScrollMe.ScrollToEnd();
                ScrollThem.ScrollToEnd();
            }
            else
            {
                // Single-mic drafts are joined in one shared block, because a draft's speaker is
                // not yet attributed.
                DraftShared.Text = string.Join("\n",
                    _session.Drafts.Select(d => d.Draft.Text.Trim()));
                // Only shown here, never hidden; RebuildSingleMicRows decides hiding.
                if (DraftShared.Text.Length > 0)
                    UnattrStrip.Visibility = Visibility.Visible;

                ScrollMe.ScrollToEnd();
                ScrollThem.ScrollToEnd();
                ScrollUnattr.ScrollToEnd();
            }
            if (_fullTextMode)
                FullTextBox.Text = TranscriptExporter.RowsText(_lastTranscript, _lastMode);

        }));
    }

    /// <summary>The live draft text of one track ("我" / "对方"), or empty.</summary>
    private string DraftOf(string label)
        => _session?.Drafts.Where(d => d.Label == label)
                          .Select(d => d.Draft.Text.Trim()).FirstOrDefault() ?? "";


    /// <summary>
    /// Timer-driven at 500 ms while a meeting runs.
    /// </summary>
    private void RefreshDiagnostics()
    {
        if (_session is null) return;
        var diagnostics = _session.Diagnostics();
        // AudioBytesSent is divided as integers, so 524287 bytes shows as 511KB. The peak is
        // printed with three decimals in the invariant culture, regardless of the user's number
        // format.
        DiagText.Text = string.Join("  ｜  ",
                diagnostics.Tracks.Select(t =>
                    t.FailureReason is null
                        ? $"{t.Label}轨 帧{t.DeviceFrames} 发{t.AudioBytesSent/1024}KB "
                        + $"token{t.TokensReceived} 电平{t.SystemPeak.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)}"
                        : $"{t.Label}轨 ✗ {t.FailureReason}"))
            + $"  ｜  丢包 {diagnostics.DroppedFrames}";

        // A failed track must be visible — otherwise the user sees only one side's text
        // and thinks the app dropped the meeting.
        foreach (var t in diagnostics.Tracks)
        {
            // A track labelled "我" maps to BannerMe; any other label maps to BannerThem.
            var banner = t.Label == "我" ? BannerMe : BannerThem;
            if (t.FailureReason is not null)
            {
                banner.Text = $"转写中断：{t.FailureReason}";
                banner.Visibility = Visibility.Visible;
            }
            else
            {
                banner.Visibility = Visibility.Collapsed;
            }
        }
    }

    /// <summary>Clears the card to a placeholder text, dropping the previous card's content.</summary>
    private void ShowCardPlaceholder(string text)
    {
        CardPlaceholder.Text = text;
        CardPlaceholder.Visibility = Visibility.Visible;
        CardKeySentence.Visibility = Visibility.Collapsed;
        CardGloss.Visibility       = Visibility.Collapsed;
        CardPoints.ItemsSource     = null;
        // Clearing it here makes the copy button a no-op as well as hidden.
        _cardCopyText              = null;
        CopyCardButton.Visibility  = Visibility.Collapsed;
    }

    private void ShowCard(PromptCard card)
    {
        // Reading index 0 requires at least one key sentence; an empty card throws into
        // RequestCardAsync's generic catch.
        var ks = card.KeySentences[0];      // one candidate at a time
        CardPlaceholder.Visibility = Visibility.Collapsed;
        CardKeySentence.Text = ks.Text;
        CardKeySentence.Visibility = Visibility.Visible;
        CardGloss.Text = ks.Gloss ?? "";
        CardGloss.Visibility = string.IsNullOrEmpty(ks.Gloss) ? Visibility.Collapsed : Visibility.Visible;
        CardPoints.ItemsSource = card.Points.Select(p => "• " + p).ToList();
        var sb = new StringBuilder();
        sb.AppendLine(ks.Text);
        if (!string.IsNullOrEmpty(ks.Gloss)) sb.AppendLine(ks.Gloss);
        foreach (var p in card.Points) sb.AppendLine("• " + p);
        // The copy text is the key sentence, then the gloss if any, then the bullet points; the
        // final line break is trimmed.
        _cardCopyText = sb.ToString().TrimEnd('\n', '\r');
        CopyCardButton.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Handed to MeetingSession at start; the constructor points it at _userGate.
    /// </summary>
    private IConsentGate _consent;

    private void OnCardTick()
    {
        if (_session is null) return;
        // Consent revocation is polled while the meeting runs: a revoked-mid-meeting state ends generation.
        if ((DateTimeOffset.Now - _lastConsentCheck).TotalMilliseconds >= ConsentRecheckMs)
        {
            // The timestamp is taken before reading, so a slow read does not trigger back-to-back
            // checks.
            _lastConsentCheck = DateTimeOffset.Now;
            // Only an explicit false stops generation; an undetermined state lets the meeting
            // continue.
            var state = _userGate.ReadConsentState(
                new[] { CloudService.ObvitiaRelay, CloudService.Soniox });
            if (state == false)
            {
                ShowCardPlaceholder("同意已撤回 —— 不再生成提示卡");
                // The session keeps transcribing; only card generation ends for the rest of this
                // meeting.
                _cardTick.Stop();
                return;
            }
        }
        // Polled in stream time from the same clock used when feeding lines.
        var outcome = _trigger.Poll(_clock.Now(DateTimeOffset.Now.ToUnixTimeMilliseconds()));
        switch (outcome)
        {
            case TriggerOutcome.Fire:
                // Fire-and-forget; if a card is already in flight, the busy flag drops this one.
                _ = RequestCardAsync();
                break;
            case TriggerOutcome.Waiting:
            case TriggerOutcome.FilteredAsNoise:
            case TriggerOutcome.RateLimited:
                break;
        }
    }

    /// Updates the scenario hint and materials button, and persists the choice once the UI is ready.
    private void OnScenarioChanged(object sender, SelectionChangedEventArgs e)
    {
        // Null-conditional because this handler can fire during InitializeComponent, before every
        // control exists.
        if (ScenarioBox?.SelectedItem is not ComboBoxItem item) return;
        var scenario = PromptScenarioText.FromWire(item.Tag as string);
        if (ScenarioHint != null)
            ScenarioHint.Text = PromptScenarioText.Hint(scenario);
        // Sales and Support have their own labels; any other scenario gets the third.
        if (MaterialsButton != null)
            MaterialsButton.Content = scenario switch
            {
                PromptScenario.Sales          => "产品资料（介绍 / 价格 / 案例）",
                PromptScenario.Support        => "知识库（操作 / 政策 / 限制）",
                _                             => "面试资料 (CV / JD)",
            };
        // Persist only after startup has restored the saved choice, so it is not overwritten.
        if (_uiReady)
            MeetingPrefs.Update(p => p.Scenario = PromptScenarioText.Wire(scenario));
    }

    /// <summary>
    /// Called only from the card tick on the UI thread, so its awaits resume there and can touch
    /// controls.
    /// </summary>
    private async Task RequestCardAsync()
    {
        if (_session is null || _relay is null) return;
        // Exchange returns the old value; 1 means another request holds the flag, and this call
        // leaves without touching it.
        if (Interlocked.Exchange(ref _cardBusy, 1) == 1) return;   // one card in flight at a time
        // Every exit path must release the flag, hence try/finally.
        try {
            // The return below, taken when there is no question, still passes through finally and
            // releases the flag.
            var finalized = _session.Finalized;
            var window = finalized.Skip(Math.Max(0, finalized.Count - 40)).ToList();
            if (!_dual && _attr is not null)
                window = window.Select(l => l with { Origin = _attr.EffectiveIsRemote(false, l.Speaker) == true ? "对方" : "我" }).ToList();
            var allTurns = PromptCardRequestBuilder.ToWireSegments(window);
            var question = PromptCardRequestBuilder.TrailingRemoteRun(allTurns);
            if (question is null) return;
            // The spinner is shown only once a question exists, and finally hides it.
            CardUpdating.Visibility = Visibility.Visible;
            CardStatus.Text = "";
            var userTurn = PromptCardRequestBuilder.BuildUserTurn(allTurns, "auto", "", PromptCardRequestBuilder.NewNonce());
            var body = PromptCardRequestBuilder.BuildChatCompletionsBody(_cardModel, userTurn, _profileContext,
                _scenario,
                PromptCardLanguages.Points(LangOf(LangABox), LangOf(LangBBox)),
                PromptCardLanguages.KeySentences(LangOf(LangABox), LangOf(LangBBox)));
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Any failure, from transport, server, parsing or ShowCard, falls to one of the
            // catches below.
            var card = PromptCardParser.ParseChatCompletion(await _relay.ChatCompletionsAsync(body));
            ShowCard(card);
            // The question's start is the start of the trailing run of the other party's lines.
            int? qStart = null;
            // Walks back from the end. Origins [对方@1000, 我@2000, 对方@3000, 对方@4000] give 4000, then
            // 3000, then stop at 我, so qStart is 3000. Trailing "我" rows are passed over until the
            // first "对方" row.
            for (int i = window.Count - 1; i >= 0; i--)
            {
                if (window[i].Origin == "对方") qStart = window[i].StartMs;
                else if (qStart is not null) break;
            }
            // Kept per meeting for the annotated export in SaveTranscript.
            _cardRecords.Add(new TranscriptExporter.CardRecord(qStart,
                card.KeySentences.Select(k => (k.Text, k.Gloss)).ToList(),
                card.Points.ToList()));
            // Post-increment means bar and background both use the pre-increment count, so the
            // pair always matches.
            _history.Insert(0, new CardHistoryView(question,
                card.KeySentences.Select(k => new KeySentenceView(k.Text, k.Gloss)).ToList(),
                ObvitiaTheme.HistoryBar(_historyAppendCount),
                ObvitiaTheme.HistoryBg(_historyAppendCount++)));
            HistoryEmpty.Visibility = Visibility.Collapsed;
            HistoryScroller.ScrollToTop();
            // Shows elapsed time across request and parse, plus the model used.
            CardStatus.Text = $"{sw.ElapsedMilliseconds}ms · {_cardModel}";
            // A success goes to the decider so it can judge later network errors.
            _endpointDecider.NoteSuccess();
        }
        catch (RelayException ex)
        {
            // A server rejection shows its status but never triggers failover.
            ShowCardPlaceholder($"发不出去\n[http-{(int)ex.StatusCode}]");
            CardStatus.Text = $"服务端拒绝：{(int)ex.StatusCode} {ex.Code}";
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            ShowCardPlaceholder("发不出去\n[net-offline]");
            CardStatus.Text = $"网络错误：{ex.GetType().Name}";
            // The decider chooses whether this error warrants failover. Advance reports whether
            // another endpoint exists, and the client is rebuilt only if both hold.
            if (_endpointDecider.Note(ex)
                && _endpoints is { } eps && eps.Advance())
            {
                // _config is non-null here because a meeting could only start with it.
                _relay = new RelayClient(eps.Current, _config!.SubscriptionToken);
                // Re-resolves the model on the new endpoint; if that fails, the previous model is
                // kept.
                try { var entitlement = await _relay.GetEntitlementAsync(); _cardModel = PromptCardModel.Resolve(entitlement.ChatUpstream, entitlement.SelectedModel) ?? entitlement.SelectedModel; }
                catch { /* model list from fallback may differ */ }
                CardStatus.Text = $"已切换备用服务端 · {eps.Current.Host}";
                AutoLog($"ENDPOINT_FAILOVER {eps.Current}");
            }
        }
        catch (PromptCardParseException ex)
        {
            // The reply arrived but did not parse into a card.
            ShowCardPlaceholder("暂无建议");
            CardStatus.Text = "卡片形状不对：" + ex.Message;
        }
        catch (Exception ex)
        {
            ShowCardPlaceholder("暂无建议");
            CardStatus.Text = "出卡失败：" + ex.GetType().Name;
        }
        finally
        {
            CardUpdating.Visibility = Visibility.Collapsed;
            // Released on every path, so the next Fire can send.
            Interlocked.Exchange(ref _cardBusy, 0);
        }
    }

    private async Task StopMeetingAsync()
    {
        // Kept disabled while the session disposes, so a second click cannot re-enter.
        StartStopButton.IsEnabled = false;
        // Timers stop first, so no tick runs against a session being torn down.
        _diagTimer.Stop();
        _cardTick.Stop();
        try
        {
            if (_session is not null)
            {
                // Unsubscribed before disposal; callbacks already queued find _session null and
                // return.
                _session.TranscriptChanged -= OnTranscriptChanged;
                await _session.DisposeAsync();
            }
        }
        catch (Exception ex)
        {
            ShowBanner("结束会议时出了错（转录仍会保存）：" + ex.GetType().Name + ": " + ex.Message); // keep going: the transcript still belongs to the user
        }
        finally
        {
            // Cleared in finally, so even a failed disposal leaves the window stopped and able to
            // start again.
            _session = null;
            SetMeetingUi(false);
            StartStopButton.IsEnabled = true;
            // Saved after the UI reset; the once-per-meeting flag keeps a later close from saving
            // again.
            SaveTranscript(showDialog: true);
        }
    }

    /// <summary>
    /// Called on stop and on close; _transcriptSaved makes the second call a no-op.
    /// </summary>
    private void SaveTranscript(bool showDialog)
    {
        // An automated stop must never put a modal on screen.
        if (Environment.GetEnvironmentVariable("OBVITIA_AUTO_STOP_SECONDS") != null)
            showDialog = false;
        // The flag is set before writing, so a failed save is not retried on close either.
        if (_transcriptSaved || _lastTranscript.Count == 0) return;
        _transcriptSaved = true;

        try
        {
            // Saved under Documents\OBVITIA; CreateDirectory does nothing if the folder already
            // exists.
            var folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "OBVITIA");
            Directory.CreateDirectory(folder);

            // The file name uses local start time. A meeting started 2024-03-05 09:07:02 gives
            // "Obvitia-会议-20240305-090702.txt".
            var stamp = $"{_startedAt:yyyyMMdd-HHmmss}";
            var file = $"Obvitia-会议-{stamp}.txt";
            var path = Path.Combine(folder, file);

            // Never silently overwrite an earlier save
            int n = 2;
            // If the base name exists, -2 is tried, then -3, and so on until a free name is found.
            while (File.Exists(path))
                path = Path.Combine(folder, $"Obvitia-会议-{stamp}-{n++}.txt");
            // UTF-8 with a byte-order mark.
            var utf8WithBom = new UTF8Encoding(true);

            // The plain text is written first, so a failure while annotating still leaves the
            // transcript on disk.
            File.WriteAllText(path, TranscriptExporter.Text(_lastTranscript, _startedAt, _lastMode), utf8WithBom);

            // Rewrite with the cards annotated; the plain transcript is already on disk.
            try
            {
                var full = TranscriptExporter.Text(_lastTranscript, _startedAt, _lastMode, _cardRecords);
                File.WriteAllText(path, full, utf8WithBom);
            }
            catch { /* text is saved; card annotation is best-effort */ }

            if (showDialog) ShowSavedDialog(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors are caught; a banner appears only when a dialog was
            // allowed.
            if (showDialog) ShowBanner($"保存失败：{ex.GetType().Name}: {ex.Message}");
        }
    }

    private void ShowSavedDialog(string path)
    {
        // Built in code and shown modally over the main window.
        var win = new Window
        {
            Title = "转写已保存",
            Width = 520,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = this,
            ResizeMode = ResizeMode.NoResize,
            Background = ObvitiaTheme.WindowBackground,
        };

        var panel = new StackPanel { Margin = new Thickness(24) };

        panel.Children.Add(new TextBlock
        {
            Text = "✓ 转写已保存",
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            Foreground = ObvitiaTheme.Ready,
            Margin = new Thickness(0, 0, 0, 8),
        });

        panel.Children.Add(new TextBlock
        {
            Text = "已保存到：",
            FontSize = 13,
            Foreground = ObvitiaTheme.Secondary,
            Margin = new Thickness(0, 0, 0, 4),
        });

        // Read-only, but a TextBox, so the path can be selected and copied.
        panel.Children.Add(new TextBox
        {
            Text = path,
            IsReadOnly = true,
            FontFamily = new System.Windows.Media.FontFamily("Consolas"),
            FontSize = 12,
            Background = ObvitiaTheme.Card,
            Foreground = ObvitiaTheme.Primary,
            BorderBrush = ObvitiaTheme.CardBorder,
            Padding = new Thickness(8),
            TextWrapping = TextWrapping.Wrap,
        });

        // Both buttons share one Grid cell and sit at opposite edges through their alignment.
        var buttonPanel = new Grid { Margin = new Thickness(0, 16, 0, 0) };

        var openFolderBtn = new Button
        {
            Content = "在资源管理器中显示",
            Padding = new Thickness(12, 4, 12, 4),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        openFolderBtn.Click += (_, _) =>
        {
            // /select opens the folder with the saved file highlighted.
            System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{path}\"");
        };

        var okBtn = new Button
        {
            Content = "好",
            Width = 80,
            Padding = new Thickness(0, 4, 0, 4),
            HorizontalAlignment = HorizontalAlignment.Right,
            Foreground = Brushes.White,
            Background = ObvitiaTheme.Brand,
            BorderThickness = new Thickness(0),
        };
        okBtn.Click += (_, _) => win.Close();

        buttonPanel.Children.Add(openFolderBtn);
        buttonPanel.Children.Add(okBtn);
        panel.Children.Add(buttonPanel);

        win.Content = panel;
        win.ShowDialog();
    }

    private void OnCopyAll(object sender, RoutedEventArgs e)
    {
        // Built from the last snapshot, so this also works after a meeting ends.
        var text = TranscriptExporter.RowsText(_lastTranscript, _lastMode);
        if (text.Length == 0) return;
        try
        {
            Clipboard.SetText(text);
            // Reports the number of finalized lines copied.
            ShowBanner($"已复制 {_lastTranscript.Count} 行到剪贴板。");
        }
        catch (Exception ex)
        {
            ShowBanner($"复制失败：{ex.GetType().Name}: {ex.Message}");
        }
    }

    /// Design-check only: fills the dual view with fixed sample content. Never call in production.
    public void PopulateSnapshotFixture()
    {
        // Sets the dual flags directly and bypasses the session, so the views can render with no
        // meeting running.
        _dual = true;
        _startedOnce = true;
        SetMeetingUi(inMeeting: true);
        ApplyFullTextMode();

        _linesThem.Add(new LineView(
            "Tell me about a time you disagreed with a technical decision on your team.",
            "讲一个你不同意团队技术决策的经历。",
            null, null, true));
        _linesMe.Add(new LineView(
            "Sure — this was during our storage migration last year.",
            "好的 —— 那是在去年我们做存储迁移的时候。",
            null, null, true));
        _linesThem.Add(new LineView(
            "What was the outcome?", "结果怎么样？",
            null, null, true));
        _linesThem.Add(new LineView(
            "And how did you bring the team along?", "你是怎么把团队带上车的？",
            null, null, true));
        _linesThem.Add(new LineView(
            "Got it. Let's move to the next topic.", "明白。我们进入下一个话题。",
            null, null, true));
        DraftThem.Text = "And how did you measure the...";

        ShowCard(new PromptCard
        {
            KeySentences = { new KeySentence
            {
                Text  = "I pushed back with a written rollback plan, and we shipped it two weeks later with zero data loss.",
                Gloss = "我用一份书面回滚方案顶住了压力，两周后零数据丢失上线。",
            } },
            Points =
            {
                "先说结论：数据完整性优先",
                "STAR：迁移分歧那一段",
                "量化：回滚窗口从 4h 降到 20min",
            },
        });
        // Two history entries, inserted oldest first so the newest ends up on top.
        for (int i = 1; ; i--)
        {
            // The loop runs i = 1, then i = 0. Inserting each at index 0 leaves the i = 0 entry on
            // top, with colour slots 1 and 0.
            _history.Insert(0, new CardHistoryView(
                i == 0 ? "Tell me about yourself" : "Why did you leave your last role?",
                new[]
                {
                    new KeySentenceView(
                        i == 0 ? "I'm a systems engineer who likes owning problems end to end."
                               : "I wanted a team where reliability is the product, not overhead.",
                        i == 0 ? "我是一个喜欢端到端负责问题的系统工程师。"
                               : "我想去一个把可靠性当产品的团队。"),
                },
                ObvitiaTheme.HistoryBar(i), ObvitiaTheme.HistoryBg(i)));
            if (i == 0) break;
        }
        HistoryEmpty.Visibility = Visibility.Collapsed;
        // Fixed status and diagnostics text shaped like live output.
        CardStatus.Text = "3047ms · deepseek-v4-flash";
        DiagText.Text =
            "对方轨 帧48000 发512KB token321 电平0.213  ｜  我轨 帧48000 发498KB token204 电平0.146  ｜  丢包 0";
    }

    /// Design-check only: single-microphone mode with one self speaker, one remote speaker,
    /// and one still-undetermined row. Never call in production.
    public void PopulateSnapshotFixtureSingleMic()
    {
        _dual = false;
        _startedOnce = true;
        var cal = new SpeakerCalibration();
        // Speaker "1" is fixed as the user, so attribution has a self speaker without any ingested
        // lines.
        cal.AssignSelf("1");           // the user's speaker
        // True marks single-mic. Rows below go straight into the columns rather than through
        // RebuildSingleMicRows.
        _attr = new SpeakerAttribution(true, cal);
        SetMeetingUi(inMeeting: true);
        ApplyFullTextMode();
        DragHintMe.Visibility      = Visibility.Visible;   // each column is itself a drop target
        DragHintThem.Visibility    = Visibility.Visible;
        // Rows are placed by hand to show one row in each column; only the unattributed row has
        // the last flag true.
        _linesMe.Add(new LineView("我先自我介绍一下，我做了八年后端。", null, "1", null, false));
        _linesThem.Add(new LineView("好的，那你讲一个你处理过最难的线上事故。", null, "2", null, false));
        _linesUnattr.Add(new LineView("（画外）这个会议室今天有点吵。", null, "3", null, true));
        UnattrStrip.Visibility = Visibility.Visible;
        DraftShared.Text = "然后我们当时的第一反应是先……";
        DiagText.Text = "我轨 帧48000 发498KB token204 电平0.146  ｜  丢包 0";
    }

    protected override async void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        // An abrupt close still saves the transcript, without a dialog. It is saved before the
        // await below, since shutdown can go on while the disposal is awaited.
        SaveTranscript(showDialog: false);
        // Disposal is awaited only after the save above; any error here is dropped because the
        // window is already closed.
        try { if (_session is not null) { await _session.DisposeAsync(); _session = null; } }
        catch { /* closing: in-memory work only */ }
    }
}
