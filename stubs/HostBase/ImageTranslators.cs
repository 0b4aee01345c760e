// Stand-in for the host raster format translators between host images, GDI+ bitmaps and WPF bitmap sources (Windows only).
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Daldarix.Common.Interfaces.Progress;

namespace Daldarix.Common.Image.RasterFormatExplorer
{
    using Image = Daldarix.Exchange.Imaging.Types.Image;

    public class ImageTranslatorBitmapSource
    {
        public BitmapSource Translate(Image image, IProgressState progressState, int dpi)
        {
            var buffer = image.PrimaryImageBuffer;
            var bgra = new byte[buffer.Width * buffer.Height * 4];
            for (var y = 0; y < buffer.Height; y++)
            {
                for (var x = 0; x < buffer.Width; x++)
                {
                    var color = PixelAccess.Get(buffer, x, y);
                    var i = (y * buffer.Width + x) * 4;
                    bgra[i] = Base.Types.Colors.FloatToByte(color.b);
                    bgra[i + 1] = Base.Types.Colors.FloatToByte(color.g);
                    bgra[i + 2] = Base.Types.Colors.FloatToByte(color.r);
                    bgra[i + 3] = Base.Types.Colors.FloatToByte(color.a);
                }
            }
            var result = BitmapSource.Create(buffer.Width, buffer.Height, dpi, dpi, PixelFormats.Bgra32, null, bgra, buffer.Width * 4);
            result.Freeze();
            return result;
        }
    }

    public class BitmapToBitmapSourceTranslator
    {
        public Bitmap Translate(BitmapSource source, IProgressState progressState, int dpi)
        {
            var converted = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
            var stride = converted.PixelWidth * 4;
            var bytes = new byte[stride * converted.PixelHeight];
            converted.CopyPixels(bytes, stride, 0);
            var bitmap = new Bitmap(converted.PixelWidth, converted.PixelHeight, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            bitmap.SetResolution(dpi, dpi);
            var data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.WriteOnly, bitmap.PixelFormat);
            for (var y = 0; y < bitmap.Height; y++)
            {
                Marshal.Copy(bytes, y * stride, data.Scan0 + y * data.Stride, stride);
            }
            bitmap.UnlockBits(data);
            return bitmap;
        }

        public BitmapSource Translate(Bitmap bitmap, IProgressState progressState, int dpi)
        {
            var data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            var stride = bitmap.Width * 4;
            var bytes = new byte[stride * bitmap.Height];
            for (var y = 0; y < bitmap.Height; y++)
            {
                Marshal.Copy(data.Scan0 + y * data.Stride, bytes, y * stride, stride);
            }
            bitmap.UnlockBits(data);
            var result = BitmapSource.Create(bitmap.Width, bitmap.Height, dpi, dpi, PixelFormats.Bgra32, null, bytes, stride);
            result.Freeze();
            return result;
        }
    }
}
