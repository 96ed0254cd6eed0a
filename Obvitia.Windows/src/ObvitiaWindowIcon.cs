/*
 * Gives every WPF window the application icon from a pack resource once it loads, unless the
 * window already set its own. The image is created on first use and cached; load failures leave
 * the window without it.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
namespace Obvitia.Windows;

public static class ObvitiaWindowIcon
{
    public const string PackUri = "pack://application:,,,/Obvitia;component/Assets/Obvitia.ico";
    private static ImageSource? _image;
    public static ImageSource Image => _image ??= BitmapFrame.Create(new Uri(PackUri, UriKind.Absolute));

    public static void Register()
    {
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) => Apply(sender as Window)));
    }

    public static void Apply(Window? window)
    {
        if (window is null || window.Icon is not null)
        {
            return;
        }
        try { window.Icon = Image; } catch (Exception) { }
    }
}
