/*
 * Two floating pane styles with explicit values; default(FloatingPaneStyle) is Window, value 0.
 */
namespace Obvitia.Session;

public enum FloatingPaneStyle
{
    Window = 0,
    Off = 1,
}
