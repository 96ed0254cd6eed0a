using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;

namespace Obvitia.Windows;

/// <summary>
/// A focused in-window confirmation rather than <see cref="MessageBox"/>: a
/// Chinese message must be wrapped by our typography tokens so native button
/// captions cannot choose an unreadable or typographically wrong font first.
/// </summary>
public partial class DestructiveConfirmWindow : Window
{
    public DestructiveConfirmWindow(DestructiveConfirm request)
    {
        InitializeComponent();
        Title = request.Title;
        HeadingText.Text = request.Title;
        MessageText.Text = request.Message;
        ConfirmButton.Content = request.ConfirmLabel;
        CancelButton.Content = request.CancelLabel;
        // Only the non-destructive variant replaces the confirm button's background with the brand
        // brush.
        if (!request.Destructive)
            ConfirmButton.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "ObvitiaBrandBrush");
    }

    /// <summary>
    /// Closing through the title bar leaves DialogResult null, which counts as cancel.
    /// </summary>
    public static bool Ask(Window owner, DestructiveConfirm request) =>
        new DestructiveConfirmWindow(request) { Owner = owner }.ShowDialog() == true;

    private void OnConfirm(object sender, RoutedEventArgs e) => DialogResult = true;
    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        // Handled first so Escape is not routed further once it has cancelled the dialog.
        e.Handled = true;
        // Setting DialogResult closes the modal window.
        DialogResult = false;
    }
}
