namespace Obvitia.Windows;

/// <summary>The axis a docked pane is laid along; horizontal is the default.</summary>
public enum LayoutAxis { Horizontal = 0, Vertical = 1 }
