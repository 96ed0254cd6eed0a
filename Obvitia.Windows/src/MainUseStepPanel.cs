/*
 * Builds the onboarding step as one radio button per main use offered by MainUsePage, preselecting
 * the stored use, and records each pick in FirstRunHost and in _selected, which CanContinue reads.
 * Show writes the radio states under _loading so the Checked events it causes are ignored by
 * Choose.
 */
using System.Windows;
using System.Windows.Controls;
using Obvitia.Cards.Onboarding;
using Obvitia.Session.Localization;
namespace Obvitia.Windows;

/// <summary>Onboarding step for choosing the main use.</summary>
public sealed class MainUseStepPanel
{
    private readonly Action _onChanged;
    public StackPanel Root { get; }

    private readonly List<RadioButton> _radios = new();
    private MainUse? _selected;
    private bool _loading = true;

    public MainUseStepPanel(Action onChanged)
    {
        _onChanged = onChanged;
        Root = new StackPanel { Name = "MainUseOptions" };
        var state = MainUsePage.Read(FirstRunHost.MainUse, FirstRunHost.OrgPolicy.AllowedCallTypes);
        foreach (var use in state.Options)
        {
            var radio = new RadioButton
            {
                Content = FirstRunHost.T(MainUseText.CopyKey(use)),
                GroupName = "OnboardingMainUse",
                Tag = use,
                FontSize = 14,
                Foreground = ObvitiaTheme.Primary,
                Margin = new Thickness(0, 6, 0, 6),
            };
            // Both events route to Choose; inside the constructor and Show they are ignored
            // through _loading.
            radio.Click += (_, _) => Choose(use);
            radio.Checked += (_, _) => Choose(use);
            _radios.Add(radio);
            Root.Children.Add(radio);
        }
        _selected = state.Selected;
        Show();
        _loading = false;
    }

    public bool CanContinue => MainUseText.CanContinue(_selected);

    internal void Choose(MainUse chosen)
    {
        if (_loading)
        {
            return;
        }
        if (MainUsePage.ShouldApply(FirstRunHost.MainUse, chosen))
        {
            FirstRunHost.ChooseMainUse(chosen);
        }
        // _selected takes the pick even when ShouldApply declines the write, and the callback runs
        // on every call that gets past the _loading check.
        _selected = chosen;
        Show();
        _onChanged();
    }

    private void Show()
    {
        var selected = _selected;
        var previous = _loading;
        _loading = true;
        try
        {
            foreach (var radio in _radios)
            {
                // A null selection unchecks every radio.
                radio.IsChecked = selected is { } use && (MainUse)radio.Tag! == use;
            }
        }
        finally
        {
            _loading = previous;
        }
    }
}
