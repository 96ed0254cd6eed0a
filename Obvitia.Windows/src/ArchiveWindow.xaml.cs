/*
 * Shows the meetings found under the archive root, lets the user filter them by whether they have
 * a summary, and displays the selected meeting's summary markdown or a transcript rendered from
 * its meeting file. ReloadAsync scans the root off the UI thread, stores the results in fields,
 * and then calls RenderList and RenderDetail, which rebuild the list and the detail pane from
 * those fields. Summarizing goes through the Summarize delegate set by the creator of the window.
 * While it runs, _busy disables refresh and summarize, and an existing archive is overwritten only
 * after the user confirms.
 */
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Obvitia.Session.Archive;
using Obvitia.Session.Localization;


namespace Obvitia.Windows;

/// <summary>归档窗：浏览、AI 整理、打开「会议」文件夹。</summary>
public partial class ArchiveWindow : Window
{
    /// <summary>
    ///     Runs AI on one entry and archives the result.
    /// </summary>
    public required Func<MeetingArchiveIndex.Entry, ArchiveSummarizeRequest, Task<ArchiveSummarizeOutcome?>> Summarize
    {
        get;
        init;
    }

    /// <summary>
    /// The latest scan result; Filtered works on this list, so changing the filter does not rescan.
    /// </summary>
    private List<MeetingArchiveIndex.Entry> _entries = [];
    private int _skipped;
    private bool _rootUnreadable;
    /// <summary>
    /// _scanning covers the awaited scan in ReloadAsync, and _busy covers a summarize run; either
    /// one disables the refresh button.
    /// </summary>
    private bool _scanning;
    private bool _busy;

    /// <summary>Folder to reselect after the next reload.</summary>
    private string? _wantedFolder;

    public ArchiveWindow()
    {
        InitializeComponent();
    }

    protected override async void OnContentRendered(EventArgs e)
    {
        base.OnContentRendered(e);
        await ReloadAsync();
    }

    private async Task ReloadAsync(string? select = null)
    {
        // The folder to reselect is taken before RenderList rebuilds the rows. An explicit folder
        // wins over the current selection.
        _wantedFolder = select ?? SelectedEntry?.Folder;
        _scanning = true;
        RenderList();
        var root = ArchiveRoot.Resolve(MeetingPrefs.Load().ArchiveRoot);
        // The scan runs on a thread-pool thread, and the await resumes on the UI thread, so the
        // fields and controls below are updated there.
        var result = await Task.Run(() => MeetingArchiveIndex.Scan(root.Path));
        _entries = result.Entries.ToList();
        _skipped = result.Skipped;
        // When the default root cannot be read, no unreadable message appears, and the list falls
        // back to the scanning or empty text.
        _rootUnreadable = result.RootUnreadable && !root.IsDefault;
        _scanning = false;
        RenderList();
        RenderDetail();
    }

    private ArchiveRow? SelectedRow => EntryList.SelectedItem as ArchiveRow;
    private MeetingArchiveIndex.Entry? SelectedEntry => SelectedRow?.Entry;

    // ---------- list ----------

    private IEnumerable<MeetingArchiveIndex.Entry> Filtered() => FilterRecords.IsChecked == true
        ? _entries.Where(e => !e.HasSummary)
        : FilterArchived.IsChecked == true
            ? _entries.Where(e => e.HasSummary)
            : (IEnumerable<MeetingArchiveIndex.Entry>)_entries;

    private void RenderList()
    {
        // Rows are new objects on every render, so the selection is restored by matching the
        // folder path rather than the row.
        var rows = Filtered().Select(e => new ArchiveRow(e)).ToList();
        EntryList.ItemsSource = rows;
        if (_wantedFolder != null)
        {
            // If the wanted folder is filtered out or gone, no row matches and the selection
            // becomes null.
            EntryList.SelectedItem = rows.FirstOrDefault(r => r.Entry.Folder == _wantedFolder);
        }

        RefreshButton.IsEnabled = !_scanning && !_busy;
        SkippedLabel.Visibility = _skipped > 0 ? Visibility.Visible : Visibility.Collapsed;

        SkippedLabel.Text = string.Format(Loc.T(Strings.SkippedFormat), _skipped);

        // Precedence: unreadable root, then scanning, then an empty list. For example, a readable
        // root that yields zero rows after the scan shows NoMeetingsYet.
        var reason = _rootUnreadable ? Loc.T(Strings.ArchiveRootUnreadable) :
            _scanning ? Loc.T(Strings.ReadingArchives) :
            rows.Count == 0 ? Loc.T(Strings.NoMeetingsYet) : null;
        EmptyLabel.Text = reason ?? "";
        EmptyLabel.Visibility = reason == null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OnFilterChanged(object sender, RoutedEventArgs e)
    {
        // Filter events can arrive before the window has loaded; rendering waits until then.
        if (!IsLoaded)
        {
            return;
        }

        RenderList();
        RenderDetail();
    }

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        RenderDetail();
    }

    // ---------- detail ----------

    private void RenderDetail()
    {
        var entry = SelectedEntry;
        SummarizeButton.IsEnabled = entry != null && !_busy;
        ShowInExplorerButton.IsEnabled = entry != null;
        if (entry == null)
        {
            DetailTitle.Text = Loc.T(Strings.SelectAMeeting);
            DetailFolder.Text = "";
            DetailBody.Text = "";
            return;
        }

        // SelectedRow is non-null here because SelectedEntry was read from it.
        DetailTitle.Text = SelectedRow!.Title;
        DetailFolder.Text = Path.GetFileName(entry.Folder);

        var summaryFile = Path.Combine(entry.Folder, MeetingArchiveWriter.SummaryFileName);
        // A non-blank summary file is preferred. A blank file or an IOException falls through to
        // rendering the meeting file.
        if (File.Exists(summaryFile))
        {
            try
            {
                var markdown = File.ReadAllText(summaryFile);
                if (!string.IsNullOrWhiteSpace(markdown))
                {
                    DetailBody.Text = markdown;
                    return;
                }
            }
            catch (IOException)
            {
                // Fall through and try the archive file.
            }
        }

        try
        {
            // Any failure while reading or decoding the meeting file shows the unreadable message
            // instead.
            var archive = MeetingArchive.Decode(File.ReadAllText(Path.Combine(entry.Folder, MeetingArchiveWriter.MeetingFileName)));
            DetailBody.Text = archive.Lines.Count == 0
                ? Loc.T(Strings.MeetingHasNoLines)
                : MeetingSummaryTranscript.Render(archive, Loc.I.Language.Wire(), false);
        }
        catch (Exception)
        {
            DetailBody.Text = Loc.T(Strings.MeetingUnreadable);
        }
    }

    // ---------- actions ----------

    private async void OnRefresh(object sender, RoutedEventArgs e)
    {
        await ReloadAsync();
    }

    private void OnOpenFolder(object sender, RoutedEventArgs e)
    {
        var root = ArchiveRoot.Resolve(MeetingPrefs.Load().ArchiveRoot).Path;
        // The root is created so Explorer has a folder to open before anything has been archived.
        Directory.CreateDirectory(root);
        // The path is quoted so that a path with spaces reaches Explorer as one argument.
        Process.Start(new ProcessStartInfo("explorer.exe", $"\"{root}\"") { UseShellExecute = true });
    }

    private void OnShowInExplorer(object sender, RoutedEventArgs e)
    {
        var entry = SelectedEntry;
        if (entry == null)
        {
            return;
        }

        Process.Start(new ProcessStartInfo("explorer.exe", $"\"{entry.Folder}\"") { UseShellExecute = true });
    }

    private async void OnSummarize(object sender, RoutedEventArgs e)
    {
        var entry = SelectedEntry;
        // The _busy check ignores clicks while a run is already in progress.
        if (entry == null || _busy)
        {
            return;
        }

        await RunSummarizeAsync(entry, ArchiveSummarizeRequest.Fresh());
    }

    /// <summary>
    ///     One AI attempt. An archive that already exists is replaced only
    ///     after the user confirms.
    /// </summary>
    private async Task RunSummarizeAsync(MeetingArchiveIndex.Entry entry, ArchiveSummarizeRequest request)
    {
        _busy = true;
        SummarizeButton.IsEnabled = false;
        SummarizeButton.Content = Loc.T(Strings.Archiving);
        try
        {
            var outcome = await Summarize(entry, request);
            // A null outcome has no Kind and goes to the default branch.
            switch (outcome?.Kind)
            {
                case ArchiveSummarizeOutcome.Result.Done:
                    await ReloadAsync(outcome!.Folder);
                    break;
                case ArchiveSummarizeOutcome.Result.AlreadyArchived:
                    if (MessageBox.Show(
                            this,
                            Loc.T(Strings.ArchiveExistsBody),
                            Loc.T(Strings.ArchiveExists),
                            MessageBoxButton.OKCancel,
                            MessageBoxImage.Warning) == MessageBoxResult.OK)
                    {
                        // The nested call retries the same entry with an Overwrite request that
                        // carries the first attempt's title and markdown. Its finally block resets
                        // the UI, and then this call's finally block runs again.
                        _busy = false;
                        await RunSummarizeAsync(entry, ArchiveSummarizeRequest.Overwrite(outcome!.Title, outcome.Markdown));
                    }
                    else
                    {
                        await ReloadAsync(null);
                    }

                    break;
                // Covers every kind other than Done and AlreadyArchived, and a null outcome. The
                // outcome's own message is shown when it has one.
                default:
                    MessageBox.Show(
                        this,
                        outcome?.Message ?? Loc.T(Strings.SummarizeFailed),
                        Loc.T(Strings.SummarizeAndArchive),
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    await ReloadAsync(null);
                    break;
            }
        }
        finally
        {
            // The finally block runs on every path, including when Summarize throws, so the busy
            // state and the caption are always restored.
            _busy = false;
            RebindSummarizeCaption();
            RenderDetail();
            RenderList();
        }
    }

    /// <summary>
    ///     Put the caption binding back after the busy text replaced it.
    /// </summary>
    private void RebindSummarizeCaption()
    {
        // The indexer path reads Loc.I["SummarizeAndArchive"], so the caption follows Loc.I rather
        // than staying fixed text.
        var binding = new Binding("[SummarizeAndArchive]")
        {
            Source = Loc.I,
        };
        BindingOperations.SetBinding(SummarizeButton, ContentProperty, binding);
    }
}
