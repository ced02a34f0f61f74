using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Media;
using System.Windows.Media.Imaging;
namespace Acars.Utils;

/// <summary>
/// Sizing and conversion of the airline's images for WPF image controls.
/// </summary>
public static class Images
{
    /// <summary>
    /// The largest size within maxWidth by maxHeight with the source's aspect ratio; without
    /// enlarge, an image smaller than the box keeps its size.
    /// </summary>
    public static System.Drawing.Size ResizeKeepAspect(System.Drawing.Size source, int maxWidth, int maxHeight, bool enlarge)
    {
        if (!enlarge)
        {
            maxWidth = Math.Min(maxWidth, source.Width);
            maxHeight = Math.Min(maxHeight, source.Height);
        }

        var scale = Math.Min(maxWidth / (double)source.Width, maxHeight / (double)source.Height);
        return new System.Drawing.Size((int)Math.Round(source.Width * scale), (int)Math.Round(source.Height * scale));
    }

    /// <summary>
    /// A frozen copy of the bitmap's pixels, so the bitmap can be disposed afterwards.
    /// </summary>
    public static BitmapSource CreateBitmapSourceFromGdiBitmap(Bitmap bitmap)
    {
        var data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadOnly,
            System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        try
        {
            var source = BitmapSource.Create(bitmap.Width, bitmap.Height, bitmap.HorizontalResolution,
                bitmap.VerticalResolution, PixelFormats.Bgra32, null, data.Scan0, data.Stride * bitmap.Height, data.Stride);
            source.Freeze();
            return source;
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
    }
}
