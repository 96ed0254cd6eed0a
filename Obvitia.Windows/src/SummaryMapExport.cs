using Microsoft.Win32;
using Obvitia.Session.Archive;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Obvitia.Windows;

/// The mind map's image export (the 思维导图 dialog's 保存图片… button, design U6.5):
/// a 2× PNG of the panel's laid-out tree on a full-frame window-background backdrop with a
/// 24-point margin. The panel is painted through a VisualBrush into one DrawingVisual, which
/// is then rendered into the bitmap.
public static class SummaryMapExport
{
    /// The export's pixel density (2× the point layout).
    public const double Scale = 2;
    /// The ink margin round the tree, in points.
    public const double Padding = 24;

    /// "{title}-mindmap.png", sanitized like _summary.md (MeetingArchiveNaming.Sanitize).
    public static string FileName(string title)
    {
        // Sanitize can leave nothing, for example a title of only illegal characters, so an empty
        // result falls back to the bare "mindmap.png".
        string safe = MeetingArchiveNaming.Sanitize(title);
        return safe.Length == 0 ? "mindmap.png" : safe + "-mindmap.png";
    }

    /// The tree at natural size, 2× DPI: measure to the unconstrained desired size, draw the
    /// ink backdrop and the tree into one DrawingVisual.
    public static RenderTargetBitmap Render(SummaryMapPanel panel)
    {
        // A panel that was never shown has zero actual size, and rendering it as it stands would
        // give an empty image.
        if (panel.ActualWidth <= 0 || panel.ActualHeight <= 0)
        {
            // not arranged yet (never shown): measure and arrange in place.
            panel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            panel.Arrange(new Rect(panel.DesiredSize));
        }
        double w = panel.ActualWidth;
        double h = panel.ActualHeight;
        double outW = w + 2 * Padding;
        double outH = h + 2 * Padding;
        // Ceiling so a fractional point size never crops the last pixel row; a 100.3-point output
        // width becomes 201 pixels.
        int pixW = (int)Math.Ceiling(outW * Scale);
        int pixH = (int)Math.Ceiling(outH * Scale);
        DrawingVisual visual = new();
        using (DrawingContext dc = visual.RenderOpen())
        {
            // The backdrop covers the whole pixel frame (pixW / Scale), not just outW, so the
            // pixels rounded up by Ceiling are filled too.
            dc.DrawRectangle(ObvitiaTheme.WindowBackground, null,
                new Rect(0, 0, pixW / Scale, pixH / Scale));
            // Build the panel brush explicitly with Left/Top alignment: VisualBrush's default
            // alignment on both axes is Center.
            VisualBrush canvasContent = new(panel)
            {
                Stretch = Stretch.None,
                AlignmentX = AlignmentX.Left,
                AlignmentY = AlignmentY.Top
            };
            dc.DrawRectangle(canvasContent, null, new Rect(Padding, Padding, w, h));
        }
        // A DPI of 96 × Scale lets the point-unit drawing fill the pixW × pixH bitmap, so no
        // transform is needed.
        RenderTargetBitmap bitmap = new(pixW, pixH, 96 * Scale, 96 * Scale, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        return bitmap;
    }

    public static void WritePng(BitmapSource bitmap, Stream stream)
    {
        PngBitmapEncoder encoder = new();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        encoder.Save(stream);
    }

    /// The 保存图片… flow: save dialog → PNG. null failureLabel = headless caller.
    public static bool Save(Window owner, SummaryMapPanel panel, TextBlock? failureLabel)
    {
        SaveFileDialog dialog = new()
        {
            FileName = FileName(panel.Title),
            DefaultExt = ".png",
            AddExtension = true,
            Filter = Loc.T(Strings.PngImageFilter) + " (*.png)|*.png",
        };
        // Cancel or close returns false without touching the failure label, so an earlier message
        // stays.
        if (dialog.ShowDialog(owner) != true) return false;
        bool ok;
        try
        {
            using FileStream stream = File.Create(dialog.FileName);
            WritePng(Render(panel), stream);
            ok = true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            ok = false;
        }
        if (failureLabel is not null)
        {
            // A success clears and collapses a message left by an earlier failed attempt.
            failureLabel.Text = ok ? "" : Loc.T(Strings.SummarySaveImageFailed);
            failureLabel.Visibility = ok ? Visibility.Collapsed : Visibility.Visible;
        }
        return ok;
    }
}
