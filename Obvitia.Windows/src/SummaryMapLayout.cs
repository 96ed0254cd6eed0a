using Obvitia.Session.Archive;

namespace Obvitia.Windows;

/// Right mind-map layout (design U6.5): the title card at the left centre; children one
/// column to the right of their parent; every node box vertically placed in its subtree's
/// height band (the band = the children's summed heights + RowGap, at least the node's own
/// height). Collapsed nodes are childless in the layout. Pure arithmetic — no WPF types — so
/// it runs headlessly; the panel measures node boxes and consumes this.
public static class SummaryMapLayout
{
    public const double ColumnGap = 40;
    public const double RowGap = 10;

    /// One node's box: its natural size lands in Width/Height at its column offset,
    /// vertically placed in its band.
    public sealed record Placed(SummaryTree.Node Node, int Depth, double X, double Y,
        double Width, double Height, Placed? Parent, bool Collapsed)
    {
        /// Whether the model node has children, collapsed or not.
        public bool HasChildren => Node.Children.Count > 0;
    }

    /// Width = the right edge of the deepest column used; Height = the root's band.
    public sealed record Result(IReadOnlyList<Placed> Nodes, double Width, double Height);

    /// The panel's natural node sizes (point units), injected so geometry stays pure: the
    /// panel measures TextBlocks.
    public delegate (double Width, double Height) Measure(SummaryTree.Node node, int depth);

    /// The synthetic root: the mind map's title card over the tree's topics. Its children
    /// are the tree's own topic nodes.
    public static SummaryTree.Node Root(string title, SummaryTree tree)
    {
        // The title node is built fresh on every call, so a collapsed set can never refer to it.
        SummaryTree.Node root = new(title, SummaryTree.Kind.Point);
        // The topic nodes are shared, not copied, so collapsed-set lookups keyed on tree nodes
        // still match.
        root.Children.AddRange(tree.Topics);
        return root;
    }

    public static Result Arrange(SummaryTree.Node root,
        IReadOnlySet<SummaryTree.Node> collapsed, Measure measure)
    {
        // Pass 1: natural sizes and column widths. A collapsed node is measured, but its
        // children are not visited.
        Dictionary<SummaryTree.Node, (double Width, double Height)> sizes = new();
        List<double> columnWidth = [];
        void Measured(SummaryTree.Node n, int depth)
        {
            (double w, double h) = measure(n, depth);
            sizes[n] = (w, h);
            while (columnWidth.Count <= depth) columnWidth.Add(0);
            // A column is as wide as its widest node, so every node at one depth shares the same
            // X.
            columnWidth[depth] = Math.Max(columnWidth[depth], w);
            if (collapsed.Contains(n)) return;
            foreach (SummaryTree.Node c in n.Children) Measured(c, depth + 1);
        }
        Measured(root, 0);
        double[] columnX = new double[columnWidth.Count];
        // Column 0 sits at X 0. With widths 120 and 80, column 1 starts at 160 and column 2 at
        // 280.
        for (int i = 1; i < columnX.Length; i++) columnX[i] = columnX[i - 1] + columnWidth[i - 1] + ColumnGap;

        // Pass 2: band heights, bottom-up.
        Dictionary<SummaryTree.Node, double> height = [];
        double Band(SummaryTree.Node n)
        {
            // Each band is computed once and cached, because Place and the parent's Sum read it
            // again.
            if (height.TryGetValue(n, out double cached)) return cached;
            double own = sizes[n].Height;
            double band = collapsed.Contains(n) || n.Children.Count == 0
                ? own
                : Math.Max(own, n.Children.Sum(Band) + RowGap * (n.Children.Count - 1));
            height[n] = band;
            return band;
        }
        Band(root);

        // Pass 3: vertical positions — children stack in their parent's band in child order,
        // and a parent is centred on its first and last child, clamped to its own band.
        Dictionary<SummaryTree.Node, double> y0 = []; // top edge of each node's box
        void Place(SummaryTree.Node n, double top)
        {
            double band = height[n], own = sizes[n].Height;
            if (collapsed.Contains(n) || n.Children.Count == 0)
            {
                y0[n] = top + (band - own) / 2;
                return;
            }
            double childrenHeight = n.Children.Sum(c => height[c]) + RowGap * (n.Children.Count - 1);
            // If the node is taller than its children's stack, the stack is centred in the band.
            double row = top + Math.Max(0, (band - childrenHeight) / 2);
            foreach (SummaryTree.Node c in n.Children)
            {
                Place(c, row);
                row += height[c] + RowGap;
            }
            // When the children fit beside the node's own height, the band equals that height, so
            // the node's top is the band's top.
            if (childrenHeight < own) { y0[n] = top; return; }
            // Centre on the first and last child's *nodes* (their y0 centres), not on the
            // band midpoints — a child with children of its own has a band taller than its box.
            SummaryTree.Node first = n.Children[0];
            SummaryTree.Node last = n.Children[^1];
            double mid = (y0[first] + sizes[first].Height / 2 + y0[last] + sizes[last].Height / 2) / 2;
            // The clamp keeps the box inside its band when the first and last children sit
            // off-centre.
            y0[n] = Math.Clamp(mid - own / 2, top, top + band - own);
        }
        Place(root, 0);

        List<Placed> placed = [];
        void Emit(SummaryTree.Node n, int depth, Placed? parent)
        {
            (double w, double h) = sizes[n];
            bool isCollapsed = collapsed.Contains(n);
            Placed p = new(n, depth, columnX[depth], y0[n], w, h, parent, isCollapsed);
            placed.Add(p);
            if (isCollapsed) return;
            foreach (SummaryTree.Node c in n.Children) Emit(c, depth + 1, p);
        }
        Emit(root, 0, null);
        // Arrange always visits the root, so there is at least one column and [^1] is safe.
        return new Result(placed, columnX[^1] + columnWidth[^1], height[root]);
    }
}
