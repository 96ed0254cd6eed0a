using System.Windows;
using Obvitia.Session;

namespace Obvitia.Windows;

/// <summary>
/// Hosts a detached reader as an ordinary top-level window. Closing it asks
/// for the content to be docked again, unless the docking itself closes it.
/// </summary>
public partial class FloatingPaneWindow : Window
{
    bool _dockingInProgress;
    bool _closed;
    WindowPolicy _policy = WindowPolicy.None;

    public FloatingPaneWindow(string title, UIElement content)
    {
        InitializeComponent();
        Title = title;
        Host.Child = content;
        // A user close asks the owner to re-dock; a close started by ReleaseContentAndClose does
        // not.
        Closing += (_, _) => { if (!_dockingInProgress) DockRequested?.Invoke(); };
        Closed += (_, _) => _closed = true;
        // Capture affinity needs a window handle, so the stored policy is reapplied once the
        // handle exists.
        SourceInitialized += (_, _) => ApplyPolicy(_policy);
    }

    public event Action? DockRequested;
    public event Action? CaptureExclusionFailed;

    public void ApplyPolicy(WindowPolicy policy)
    {
        _policy = policy;
        Topmost = policy.Topmost;
        if (WindowCaptureAffinity.TryApply(this, policy.ExcludeFromCapture, out var applied)
            && policy.ExcludeFromCapture && !applied)
            CaptureExclusionFailed?.Invoke();
    }

    public UIElement? ReleaseContentAndClose()
    {
        // Set before Close so the Closing handler does not raise DockRequested again.
        _dockingInProgress = true;
        var content = Host.Child;
        // The child is detached so it can be parented elsewhere; a WPF element can have only one
        // parent.
        Host.Child = null;
        // Skipped when the window is already closed, since closing twice throws.
        if (!_closed) Close();
        return content;
    }

    private void OnDockClicked(object sender, RoutedEventArgs e) => Close();
}
