using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Xaml;
using Obvitia.Session.Archive;

namespace Obvitia.Windows;

//
// Read-only MindMap rendering of a meeting summary: parse it into a tree, lay it
// out left-to-right (SummaryMapLayout), and draw each node as a rounded box with a
// bezier connector to its parent. Purely a view — the markdown stays the only
// persisted form. Branches are collapsible: a node with children gets a chevron,
// and collapsing it hides its whole subtree until it is expanded again.
//
// Children are real UIElements: the panel measures them, hands their desired
// sizes to SummaryMapLayout, and arranges them at the rects it returns.
//
public sealed class SummaryMapPanel : Panel {
    public const double MinColumnWidth = 140;
    public const double MaxColumnWidth = 320;
    public const double NodeCornerRadius = 6;

    // Icon glyphs from Segoe Fluent Icons, falling back to Segoe MDL2 Assets.
    private static readonly FontFamily Icons = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    public SummaryMapPanel() {
        Margin = new Thickness(4);
        HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        // Theme changes are app-global, so the brushes are re-read per map rather
        // than captured once; the map is rebuilt only while it is loaded.
        Loaded += (_, _) => ObvitiaTheme.SchemeChanged += Rebuild;
        Unloaded += (_, _) => ObvitiaTheme.SchemeChanged -= Rebuild;
    }

    public string Title { get; private set; } = "";
    // The markdown the map was built from, exactly as passed to Show.
    public string Markdown { get; private set; } = "";

    private SummaryTree.Node? _root;
    private SummaryMapLayout.Result? _layout;
    private double _fitWidth;

    // Branches the user has folded away, by node identity. The tree is built once
    // per Show, so identity is stable until the next Show.
    private readonly HashSet<SummaryTree.Node> _collapsed = [];
    // Every built element, keyed by its node, so layout's rects go back to the
    // right box and keyboard focus can survive a rebuild by node identity.
    private readonly Dictionary<SummaryTree.Node, FrameworkElement> _views = [];

    public bool Show(string title, string markdown) {
        var tree = SummaryTree.Parse(markdown);
        if (tree == null) return false;
        Title = title;
        Markdown = markdown;
        _root = SummaryMapLayout.Root(title, tree);
        _collapsed.Clear();
        Rebuild();
        return true;
    }

    // Fit mode: lay the map out to this total pixel width instead of the nodes'
    // natural widths. 0 and negative values mean natural widths.
    public double FitWidth {
        get => _fitWidth;
        set {
            // Changes under half a pixel are ignored, so jitter in a host's width during layout
            // does not trigger a fresh measure of every box.
            if (Math.Abs(value - _fitWidth) < 0.5) return;
            _fitWidth = value;
            InvalidateMeasure();
        }
    }

    // The folded branches, and the boxes currently on screen.
    internal IReadOnlyCollection<SummaryTree.Node> Collapsed => _collapsed;
    internal IReadOnlyCollection<SummaryTree.Node> VisibleNodes => _views.Keys;

    // Folds or unfolds `node`'s branch. A rebuild discards the focusable boxes, so
    // if the toggled box had keyboard focus, its fresh box is focused again.
    internal void Toggle(SummaryTree.Node node) {
        // HashSet.Remove returns false when the node was not folded, so one call either unfolds or
        // folds it.
        if (!_collapsed.Remove(node)) _collapsed.Add(node);
        // The focus check must come before Rebuild, which throws the old boxes away.
        var wasFocused = _views.TryGetValue(node, out var view) && view.IsKeyboardFocusWithin;
        Rebuild();
        if (wasFocused && _views.TryGetValue(node, out var fresh)) fresh.Focus();
    }

    private void Rebuild() {
        Children.Clear();
        _views.Clear();
        _layout = null;
        if (_root == null) return;
        // Children of a folded node get no box at all, so a collapsed subtree costs no measure or
        // arrange work.
        void Visit(SummaryTree.Node n, int depth) {
            var view = NodeView(n, depth);
            _views[n] = view;
            Children.Add(view);
            if (_collapsed.Contains(n)) return;
            foreach (var c in n.Children) Visit(c, depth + 1);
        }
        Visit(_root, 0);
        InvalidateMeasure();
        InvalidateVisual();
    }

    protected override Size MeasureOverride(Size availableSize) {
        // An empty _views with a non-null root happens only before the first Rebuild has run.
        if (_root == null || _views.Count == 0) return new Size(0, 0);
        // The width we have to fit into: in fit mode the explicit FitWidth minus
        // our own margin, otherwise what the parent gives us. Positive only when
        // there is a finite width to respect.
        var avail = FitWidth > 0 ? Math.Max(0, FitWidth - Margin.Left - Margin.Right)
                                 : double.IsInfinity(availableSize.Width) ? 0 : availableSize.Width;
        // Per-depth column widths: measure each box up to MaxColumnWidth and take
        // the widest per column. When the columns don't fit, scale them down, but
        // never below min(MinColumnWidth, the column's natural width), and measure
        // again so the text re-wraps to the narrower width.
        var depthOf = new Dictionary<FrameworkElement, int>();
        // Depth is recomputed here rather than stored on the element, and it skips folded subtrees
        // exactly as Rebuild does, so every key in _views gets a depth.
        void Tag(SummaryTree.Node n, int depth) {
            depthOf[_views[n]] = depth;
            if (_collapsed.Contains(n)) return;
            foreach (var c in n.Children) Tag(c, depth + 1);
        }
        Tag(_root, 0);
        // Depth 0 always exists, so cols is at least 1 and Max never sees an empty set.
        var cols = depthOf.Values.Max() + 1;
        var natural = new double[cols];
        foreach (var (el, d) in depthOf) {
            el.Measure(new Size(MaxColumnWidth, double.PositiveInfinity));
            natural[d] = Math.Max(natural[d], el.DesiredSize.Width);
        }
        // The gap between columns is the one SummaryMapLayout puts between depths, so fit mode
        // judges the total as the layout will space it.
        var gaps = SummaryMapLayout.ColumnGap * (cols - 1);
        var total = natural.Sum();
        // Only shrink to fit when there is a horizontal budget to respect;
        // unbounded hosts keep natural widths.
        if (avail > 0 && total > 0 && total + gaps > avail) {
            // For example, natural widths 300 and 300 with a 40 gap and avail 440 give factor
            // 400/600, so both columns become 200.
            var factor = Math.Max(0, avail - gaps) / total;
            // A column already narrower than MinColumnWidth keeps its natural width; wider ones
            // never shrink below MinColumnWidth, so the result can still exceed avail.
            var widths = natural.Select(n => Math.Max(Math.Min(MinColumnWidth, n), n * factor)).ToArray();
            foreach (var (el, d) in depthOf)
                el.Measure(new Size(widths[d], double.PositiveInfinity));
        }
        // The layout reads DesiredSize from the last Measure, so in fit mode it sees the
        // re-wrapped, narrower heights.
        _layout = SummaryMapLayout.Arrange(
            _root, _collapsed, (n, _) => (_views[n].DesiredSize.Width, _views[n].DesiredSize.Height));
        return new Size(_layout.Width, _layout.Height);
    }

    protected override Size ArrangeOverride(Size finalSize) {
        if (_layout == null) return finalSize;
        foreach (var p in _layout.Nodes) {
            _views[p.Node].Arrange(new Rect(p.X, p.Y, p.Width, p.Height));
        }
        return finalSize;
    }

    protected override void OnRender(DrawingContext dc) {
        base.OnRender(dc);
        if (_layout == null) return;
        foreach (var p in _layout.Nodes) {
            // The root has no parent and draws no connector.
            if (p.Parent is not { } par) continue;
            var start = new Point(par.X + par.Width, par.Y + par.Height / 2);
            var end = new Point(p.X, p.Y + p.Height / 2);
            // Both control points sit at the horizontal midpoint, so the curve leaves and enters
            // each box horizontally.
            var mid = (start.X + end.X) / 2;
            // A smooth, thin connector from the parent's right edge at mid-height
            // to the child's left edge at mid-height.
            var figure = new PathFigure { StartPoint = start, IsClosed = false, IsFilled = false };
            figure.Segments.Add(new BezierSegment(new Point(mid, start.Y), new Point(mid, end.Y), end, true));
            var geometry = new PathGeometry([figure]);
            // Freezing lets WPF reuse the geometry without change tracking; it is rebuilt on every
            // render anyway.
            geometry.Freeze();
            dc.DrawGeometry(null, Connector, geometry);
        }
    }

    // A frozen, round-capped connector pen in the theme's secondary colour.
    private static Pen FrozenPen() {
        var p = new Pen(ObvitiaTheme.Secondary, 1.25) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        p.Freeze();
        return p;
    }
    /// <summary>
    /// The pen is captured once per process, so the connector colour does not follow a later scheme
    /// change the way node brushes do.
    /// </summary>
    private static readonly Pen Connector = FrozenPen();

    // One node. Leaves are plain boxes; a node with children is a ToggleButton
    // with its own flat template so it looks like the other boxes.
    // depth: 0 = the meeting name (solid brand, white text), 1 = a top-level
    // section (accent wash), deeper = zebra fill. Decision and action items get a
    // leading glyph before their text.
    private FrameworkElement NodeView(SummaryTree.Node n, int depth) {
        var root = depth == 0;
        var textBrush = root ? Brushes.White : ObvitiaTheme.Primary;
        var label = new TextBlock {
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = root ? 14 : 13,
            FontWeight = depth <= 1 ? FontWeights.SemiBold : FontWeights.Normal,
            Foreground = textBrush };
        // The glyph is part of the label's text, so it wraps with it and adds to the measured
        // width.
        Run? glyph;
        switch (n.Kind) {
            case SummaryTree.Kind.Decided:
                glyph = new Run("\uE73E") {
                    FontFamily = Icons,
                    FontSize = 11,
                    Foreground = root ? Brushes.White : ObvitiaTheme.Brand };
                break;
            case SummaryTree.Kind.Action:
                glyph = new Run("→") {
                    Foreground = root ? Brushes.White : ObvitiaTheme.Brand,
                    FontWeight = FontWeights.SemiBold };
                break;
            default:
                glyph = null;
                break;
        }
        if (glyph != null) {
            label.Inlines.Add(glyph);
            // Two spaces separate the glyph from the text.
            label.Inlines.Add(new Run("  "));
        }
        label.Inlines.Add(new Run(n.Text));

        // The grid hosts the label and, for branches, the chevron column.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(label);
        var fill = depth switch { 0 => ObvitiaTheme.Brand, 1 => ObvitiaTheme.AccentSoft, _ => ObvitiaTheme.Zebra };
        var border = root ? ObvitiaTheme.Brand : ObvitiaTheme.CardBorder;
        var pad = new Thickness(10, 6, 10, 6);
        // The accessible name carries the kind as text, since screen readers cannot rely on the
        // glyph.
        var tip = n.Kind.Prefixed(n.Text);
        // Leaves are built from a plain Border, not a button, so they take no keyboard focus and
        // have no toggle.
        if (n.Children.Count == 0) {
            var leaf = new Border { Background = fill, BorderBrush = border,
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(NodeCornerRadius), Padding = pad, Child = grid };
            AutomationProperties.SetName(leaf, tip);
            return leaf;
        }
        // The chevron is just a glyph in the label's trailing column.
        var collapsed = _collapsed.Contains(n);
        var chevron = new TextBlock {
            Text = collapsed ? "\uE710" : "\uE738",
            FontFamily = Icons,
            FontSize = 9,
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = root ? Brushes.White : ObvitiaTheme.Secondary,
        };
        Grid.SetColumn(chevron, 1);
        grid.Children.Add(chevron);
        var button = new ToggleButton {
            Content = grid,
            IsChecked = !collapsed,
            Cursor = Cursors.Hand,
            Background = fill, BorderBrush = border, Foreground = textBrush, Padding = pad,
            Template = ToggleTemplate(),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
        };
        // Toggle rebuilds the whole panel from inside this button's Click; this button is
        // discarded and replaced.
        button.Click += (_, _) => Toggle(n);
        AutomationProperties.SetName(button, tip);
        return button;
    }

    // The box chrome for a ToggleButton: a rounded Border bound to the button's
    // background, border brush and padding around a vertically centred content
    // presenter, plus a thicker border while it has keyboard focus.
    private static ControlTemplate ToggleTemplate() {
        var chrome = new FrameworkElementFactory(typeof(Border), "Chrome");
        chrome.SetValue(Border.CornerRadiusProperty, new CornerRadius(NodeCornerRadius));
        chrome.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        chrome.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        chrome.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        chrome.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
        chrome.AppendChild(presenter);
        var template = new ControlTemplate(typeof(ToggleButton)) { VisualTree = chrome };
        // The trigger targets the named Chrome border, because the focus brush must replace the
        // template-bound border brush rather than the button's own.
        var focus = new Trigger { Property = UIElement.IsKeyboardFocusedProperty, Value = true };
        focus.Setters.Add(new Setter(Border.BorderBrushProperty, ObvitiaTheme.Primary, "Chrome"));
        focus.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(2), "Chrome"));
        template.Triggers.Add(focus);
        return template;
    }
}
