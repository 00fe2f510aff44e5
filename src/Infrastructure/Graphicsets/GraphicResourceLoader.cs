using System;
using System.IO;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace WerWirdMillionaer.Infrastructure.Graphicsets
{
    /// <summary>
    /// Turns downloaded image bytes (a bitmap, or for kind xaml_drawing a XAML Drawing or image
    /// source) into a frozen WPF image; null when the bytes are empty or cannot be decoded.
    /// </summary>
    public static class GraphicResourceLoader
    {
        public static ImageSource? CreateImageSource(byte[] data, string? extension, string? kind)
        {
            if (data == null || data.Length == 0)
                return null;

            try
            {
                using var ms = new MemoryStream(data, writable: false);
                if (string.Equals(kind, "xaml_drawing", StringComparison.OrdinalIgnoreCase))
                {
                    var loaded = XamlReader.Load(ms);
                    var drawingImage = loaded as ImageSource ?? (loaded is Drawing drawing ? new DrawingImage(drawing) : null);
                    if (drawingImage?.CanFreeze == true)
                        drawingImage.Freeze();
                    return drawingImage;
                }

                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.StreamSource = ms;
                bmp.EndInit();
                bmp.Freeze();
                return bmp;
            }
            catch
            {
                return null;
            }
        }
    }
}
