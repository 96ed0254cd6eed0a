/*
 * Displays a markdown summary in a WPF window, turning each parsed line into a spacer, a heading,
 * a bulleted row or a paragraph inside the Body panel. The constructor keeps the folder and the
 * raw markdown, which the Show Folder and Copy handlers use later. Copying puts the unrendered
 * markdown on the clipboard and briefly swaps the button caption before restoring its binding.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.IO;
using Obvitia.Session.Archive;

namespace Obvitia.Windows;

/// <summary>
/// Shows a generated summary so the host learns its pipeline worked — the file landing
/// on disk alone looks identical to the feature broken. The content is read from the
/// very same markdown that was written, so the window cannot disagree with the file.
/// </summary>
public partial class SummaryWindow : Window
{
    readonly string _folder, _markdown;

    public SummaryWindow(string title, string markdown, string folder)
    {
        InitializeComponent();
        _folder = folder;
        _markdown = markdown;
        TitleText.Text = title;
        FolderText.Text = folder;
        // Render runs after InitializeComponent because it adds children to Body, which that call
        // creates.
        Render(markdown);
    }

    void Render(string markdown)
    {
        foreach (var line in SummaryLine.Parse(markdown))
        {
            switch (line)
            {
                case SummaryLine.Blank:
                    // A blank line becomes a fixed 6-pixel spacer rather than an empty text block.
                    Body.Children.Add(new Border { Height = 6 });
                    break;
                case SummaryLine.Heading h:
                    // Level 1 headings get size 16 and every other level gets 14.
                    Body.Children.Add(new TextBlock
                    {
                        Text = h.Text, TextWrapping = TextWrapping.Wrap,
                        FontSize = h.Level == 1 ? 16 : 14, FontWeight = FontWeights.SemiBold,
                        Margin = new Thickness(0, 8, 0, 4), Foreground = ObvitiaTheme.Primary,
                    });
                    break;
                case SummaryLine.Bullet b:
                {
                    var row = new TextBlock
                    {
                        TextWrapping = TextWrapping.Wrap, FontSize = 13,
                        Margin = new Thickness(0, 2, 0, 2), Foreground = ObvitiaTheme.Primary,
                    };
                    // The bullet glyph is its own run so it can take the secondary colour while
                    // the text stays primary.
                    row.Inlines.Add(new Run("• ") { Foreground = ObvitiaTheme.Secondary });
                    row.Inlines.Add(new Run(b.Text));
                    Body.Children.Add(row);
                    break;
                }
                case SummaryLine.Paragraph p:
                    Body.Children.Add(new TextBlock
                    {
                        Text = p.Text, TextWrapping = TextWrapping.Wrap, FontSize = 13,
                        Margin = new Thickness(0, 2, 0, 2), Foreground = ObvitiaTheme.Primary,
                    });
                    break;
            }
        }
    }

    void OnShowFolder(object sender, RoutedEventArgs e)
    {
        // A folder that does not exist makes this a no-op, so Explorer is not launched.
        if (!Directory.Exists(_folder)) return;
        // The quotes keep a path containing spaces as a single argument.
        Process.Start(new ProcessStartInfo("explorer.exe", $"\"{_folder}\"") { UseShellExecute = true });
    }

    void OnCopy(object sender, RoutedEventArgs e)
    {
        try
        {
            Clipboard.SetText(_markdown);
            // Assigning Content directly replaces its binding, which is why the timer rebinds
            // instead of setting text back.
            CopyButton.Content = Loc.T(Strings.CopiedFeedback);
            var revert = new System.Windows.Threading.DispatcherTimer
                { Interval = TimeSpan.FromMilliseconds(1500) };
            // Stopping the timer inside Tick makes it fire only once, 1500 ms after the copy.
            revert.Tick += (_, _) => { revert.Stop(); RebindCopyCaption(); };
            revert.Start();
        }
        catch
        {
            // Clipboard can be held by another process; the file is already on disk.
        }
    }

    /// <summary>
    /// Restores the caption as a binding to the CopyAll indexer entry of Loc.I rather than as a
    /// fixed string.
    /// </summary>
    void RebindCopyCaption() =>
        BindingOperations.SetBinding(CopyButton, ContentProperty,
            new Binding("[CopyAll]") { Source = Loc.I });

    void OnClose(object sender, RoutedEventArgs e) => Close();
}
