/*
 * Builds a settings row whose combo box lists the main uses the organisation policy allows and
 * mirrors FirstRunHost.MainUse. A user pick flows through OnSelectionChanged to Choose, which
 * applies it via FirstRunHost, redraws with Refresh and calls the owner's callback only on a real
 * change. The _loading flag mutes SelectionChanged while code sets the selection, so those writes
 * never re-enter Choose.
 */
using System.Windows;
using System.Windows.Controls;
using Obvitia.Cards.Onboarding;
using Obvitia.Session.Localization;
namespace Obvitia.Windows;

/// <summary>Settings row for choosing the main use.</summary>
public sealed class MainUseSettingsRow
{
    private readonly Action _onChanged;
    private readonly ComboBox _box;
    private readonly TextBlock _value;
    private readonly IReadOnlyList<MainUse> _options;
    private readonly string _language;
    public StackPanel Root { get; }
    private bool _loading = true;

    public MainUseSettingsRow(Action onChanged)
    {
        _onChanged = onChanged;
        _language = Loc.I.Language.Wire();
        _options = MainUseRow.Options(FirstRunHost.OrgPolicy.AllowedCallTypes);
        var label = new TextBlock
        {
            Name = "MainUseLabel",
            Text = MainUseRow.Label(_language),
            FontSize = 13,
            Width = 150,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = ObvitiaTheme.Primary,
        };
        _box = new ComboBox { Name = "MainUseBox", MinWidth = 260 };
        foreach (var use in _options)
            _box.Items.Add(new ComboBoxItem
            {
                Content = MainUseRow.OptionText(use, _language), Tag = use,
            });
        System.Windows.Automation.AutomationProperties.SetName(_box, MainUseRow.Label(_language));
        _box.SelectionChanged += OnSelectionChanged;
        _value = new TextBlock
        {
            Name = "MainUseValue",
            IsHitTestVisible = false,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(8, 3, 28, 3),
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap,
        };
        // The grid stacks _value over _box in one cell; with hit testing off on _value, clicks
        // fall through to the box.
        var chooser = new Grid();
        chooser.Children.Add(_box);
        chooser.Children.Add(_value);
        Root = new StackPanel { Name = "MainUseRow", Orientation = Orientation.Horizontal };
        Root.Children.Add(label);
        Root.Children.Add(chooser);
        Refresh();
        _loading = false;
    }

    internal IReadOnlyList<ComboBoxItem> Items => _box.Items.Cast<ComboBoxItem>().ToList();
    internal MainUse? SelectedUse => (_box.SelectedItem as ComboBoxItem)?.Tag as MainUse?;

    internal void ChooseForTest(MainUse use)
    {
        // Single throws if no item carries this use. Setting SelectedItem raises
        // OnSelectionChanged and so Choose.
        _box.SelectedItem = _box.Items.Cast<ComboBoxItem>().Single(i => (MainUse)i.Tag! == use);
    }

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading)
        {
            return;
        }
        // Refresh may clear the selection to null; that event reaches here and is ignored.
        if ((_box.SelectedItem as ComboBoxItem)?.Tag is not MainUse use)
        {
            return;
        }
        Choose(use);
    }

    internal void Choose(MainUse chosen)
    {
        // && short-circuits: when ShouldApply is false, ChooseMainUse is not called and changed
        // stays false. Refresh still runs, so the box snaps back to whatever FirstRunHost holds if
        // the choice was not taken.
        var changed = MainUseRow.ShouldApply(FirstRunHost.MainUse, chosen) && FirstRunHost.ChooseMainUse(chosen);
        Refresh();
        if (changed)
        {
            _onChanged();
        }
    }

    private void Refresh()
    {
        var current = FirstRunHost.MainUse;
        var selectedOption = MainUseRow.SelectedOption(current, _options);
        // Restoring the old value instead of writing false keeps the flag true when Refresh runs
        // from the constructor.
        var previous = _loading;
        _loading = true;
        try
        {
            _box.SelectedItem = selectedOption is { } use
                ? _box.Items.Cast<ComboBoxItem>().Single(i => (MainUse)i.Tag! == use)
                : null;
        }
        finally
        {
            _loading = previous;
        }
        _value.Text = MainUseRow.ValueText(current, _language);
        _value.Foreground = current is null ? ObvitiaTheme.Secondary : ObvitiaTheme.Primary;
        // The overlay text shows only when the current use matches no option, including when none
        // is set, so the empty box still displays a value; it is dimmed when no use is set.
        _value.Visibility = selectedOption is null ? Visibility.Visible : Visibility.Collapsed;
    }
}
