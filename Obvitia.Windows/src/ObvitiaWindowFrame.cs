/*
 * Colours the title bar of every WPF window to match ObvitiaTheme through DWM attributes, or hands
 * it back to system defaults under high contrast. Register hooks each window's Loaded event once
 * and re-applies to all open windows on the dispatcher whenever the high-contrast setting changes;
 * Apply makes the native calls.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace Obvitia.Windows;

public static class ObvitiaWindowFrame
{
    private const int ImmersiveDarkMode = 20;
    private const int CaptionColor = 35;
    private const int TextColor = 36;
    private const int DefaultColor = -1;
    /// <summary>
    /// Guards Register so repeated calls add the handlers only once.
    /// </summary>
    private static bool _registered;

    [DllImport("dwmapi.dll", SetLastError = false)]
    private static extern int DwmSetWindowAttribute(nint window, int attribute,
        ref int value, int size);

    public static void Register()
    {
        if (_registered)
        {
            return;
        }
        _registered = true;
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) => Apply(sender as Window)));
        SystemParameters.StaticPropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(SystemParameters.HighContrast) ||
                Application.Current is not { } application)
            {
                return;
            }
            _ = application.Dispatcher.InvokeAsync(() =>
            {
                foreach (Window window in application.Windows)
                {
                    Apply(window);
                }
            });
        };
    }

    private static void Apply(Window? window)
    {
        // Windows builds below 10.0.22000 are skipped and keep the stock frame.
        if (window is null || !OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000))
        {
            return;
        }
        var handle = new WindowInteropHelper(window).Handle;
        // No native handle yet means there is nothing to colour.
        if (handle == IntPtr.Zero)
        {
            return;
        }
        var highContrast = SystemParameters.HighContrast;
        var darkFrame = highContrast ? 0 : 1;
        var caption = highContrast ? DefaultColor : ColorRef(ObvitiaTheme.WindowBackground);
        var text = highContrast ? DefaultColor : ColorRef(ObvitiaTheme.Primary);
        // Return codes are discarded, so a rejected attribute does not stop the remaining calls.
        _ = DwmSetWindowAttribute(handle, ImmersiveDarkMode, ref darkFrame, sizeof(int));
        _ = DwmSetWindowAttribute(handle, CaptionColor, ref caption, sizeof(int));
        _ = DwmSetWindowAttribute(handle, TextColor, ref text, sizeof(int));
    }

    private static int ColorRef(Brush brush)
    {
        if (brush is not SolidColorBrush { Color: { } color })
        {
            return DefaultColor;
        }
        // Packs into the Win32 COLORREF layout 0x00BBGGRR: R=0x20, G=0x40, B=0x60 gives 0x604020.
        // Alpha is dropped.
        return color.R | (color.G << 8) | (color.B << 16);
    }
}
