/*
 * Shows a bitmap in a modal dialog owned by the desktop main window, shrunk uniformly to fit
 * within 1000 by 750, with an optional highlight rectangle given in bitmap pixels. The static
 * entry point finds the owner and builds the window. The constructor computes one scale factor and
 * applies it to both the image and the overlay's position and size, so the two stay aligned.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace TalvaTor.Studio.Views;

/// <summary>
/// Modal window showing a screenshot, scaled down to fit a maximum size.
///
/// If an overlay rectangle is supplied, it is rendered on top of the image
/// at the corresponding scaled position.
/// </summary>
public class ImagePreviewWindow : Window
{
    private const double MaxWidth = 1000d;
    private const double MaxHeight = 750d;

    public ImagePreviewWindow(Bitmap bitmap, Rect? overlayPx, string title)
    {
        Title = title;
        CanResize = true;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.Parse("#0D1117"));
        SizeToContent = SizeToContent.WidthAndHeight;

        // The scale is capped at 1, so small images are never enlarged. For example, a 2000x1000
        // bitmap gives min(1, min(0.5, 0.75)) = 0.5 and is displayed at 1000x500.
        double scale = System.Math.Min(
            1.0,
            System.Math.Min(MaxWidth / bitmap.PixelSize.Width, MaxHeight / bitmap.PixelSize.Height));

        double displayWidth = bitmap.PixelSize.Width * scale;
        double displayHeight = bitmap.PixelSize.Height * scale;

        var layer = new Grid { Width = displayWidth, Height = displayHeight };
        layer.Children.Add(new Image
        {
            Source = bitmap,
            Stretch = Stretch.Fill,
            Width = displayWidth,
            Height = displayHeight,
        });

        if (overlayPx.HasValue)
        {
            Rect rect = overlayPx.Value;
            var overlayLayer = new Canvas { Width = displayWidth, Height = displayHeight };
            // Width and height are clamped to at least 4, so a tiny or zero-size rectangle still
            // shows as a visible box.
            var box = new Border
            {
                BorderBrush = new SolidColorBrush(Color.Parse("#FF3B82F6")),
                BorderThickness = new Thickness(3),
                Background = new SolidColorBrush(Color.Parse("#223B82F6")),
                CornerRadius = new CornerRadius(3),
                Width = System.Math.Max(4, rect.Width * scale),
                Height = System.Math.Max(4, rect.Height * scale),
            };
            Canvas.SetLeft(box, rect.X * scale);
            Canvas.SetTop(box, rect.Y * scale);
            overlayLayer.Children.Add(box);
            // The canvas is added after the image, so it draws on top of it in the same grid cell.
            layer.Children.Add(overlayLayer);
        }

        Content = new Border
        {
            Padding = new Thickness(16),
            Child = layer,
        };
    }

    public static async Task ShowAsync(
        Bitmap? bitmap,
        Rect? overlayPx = null,
        string title = "Screenshot")
    {
        // Nothing is shown when there is no bitmap or no classic desktop main window to own the
        // dialog.
        if (bitmap is null) return;

        var owner = (Avalonia.Application.Current?.ApplicationLifetime
            as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        if (owner is null) return;

        var window = new ImagePreviewWindow(bitmap, overlayPx, title);
        // This completes only when the dialog is closed.
        await window.ShowDialog(owner);
    }
}
