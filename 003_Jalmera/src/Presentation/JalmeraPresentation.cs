using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Jalmera.Platform;

namespace Jalmera.Presentation;

/// <summary>
/// The demonstration face of the architecture: a picture of how Jalmera works,
/// centred on the screen, with a close control.
/// </summary>
public sealed class JalmeraPresentation : Window
{
    readonly PixelBounds _area;

    public static System.Windows.Media.Imaging.BitmapImage Image(string name)
    {
        var bitmap = new System.Windows.Media.Imaging.BitmapImage();
        bitmap.BeginInit();
        // The pack URI resolves inside the Jalmera assembly's resources, so the name must match a
        // file embedded under Assets.
        bitmap.UriSource = new Uri("pack://application:,,,/Jalmera;component/Assets/" + name);
        // OnLoad decodes the whole image during EndInit, so the stream is not held open once the
        // bitmap is returned.
        bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        bitmap.EndInit();
        // Frozen, the bitmap can be shared across threads and windows without copying.
        bitmap.Freeze();
        return bitmap;
    }

    public JalmeraPresentation(PixelBounds area)
    {
        _area = area;
        Title = Presentation.Language.T("Jalmera · presentación", "Jalmera · presentation");
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Background = System.Windows.Media.Brushes.Black;
        Foreground = System.Windows.Media.Brushes.WhiteSmoke;
        FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
        AutomationProperties.SetAutomationId(this, "JalmeraPresentation");

        var close = new Button
        {
            Content = "×",
            FontSize = 22,
            Width = 40,
            Height = 40,
            Margin = new Thickness(12),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            ToolTip = Presentation.Language.T("Cerrar presentación (Jalmera sigue abierto)", "Close presentation (Jalmera stays open)"),
        };
        AutomationProperties.SetAutomationId(close, "PresentationCloseButton");
        // The accessible name repeats the tooltip, so screen readers announce the same language as
        // the hover text.
        AutomationProperties.SetName(close, close.ToolTip!.ToString());
        close.Click += (_, _) => Close();

        var root = new Grid();
        root.Children.Add(
            new Image
            {
                Source = Image("jalmera-presentacion.png"),
                Stretch = System.Windows.Media.Stretch.Uniform,
            }
        );
        root.Children.Add(close);
        Content = root;

        // Escape and the close button both close the window.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                Close();
                e.Handled = true;
            }
        };
        // Placement waits for SourceInitialized because a window handle must exist before its
        // pixel bounds can be set.
        SourceInitialized += (_, _) =>
        {
            // The picture keeps its aspect over most of the work area so on a
            // wide display it floats with black margins instead of stretching
            // the text out of proportion.
            var ratio = 1.1820330969267139;
            // Example: a 1000-pixel-high area gives height 800 and width 945; if the area is only
            // 1000 wide the cap of 800 applies and the height falls to 676.
            var height = (int)(_area.Height * 0.80);
            var width = (int)(height * ratio);
            // The width cap keeps a narrow or portrait area from pushing the window past 80% of
            // its width.
            if (width > _area.Width * 0.8)
            {
                width = (int)(_area.Width * 0.8);
                height = (int)(width / ratio);
            }
            DesktopScreens.Place(
                this,
                new PixelBounds(
                    _area.X + (_area.Width - width) / 2,
                    _area.Y + (_area.Height - height) / 2,
                    width,
                    height
                ),
                false
            );
        };
    }
}
