// Stand-in for the host image library: per-pixel transformers, blending, resizing and the watermark image.
using System;
using Daldarix.Common.Base.Maths;
using Daldarix.Common.Base.Types;
using Daldarix.Exchange.Imaging.Types;

namespace Daldarix.Common.Image
{
    using Image = Daldarix.Exchange.Imaging.Types.Image;

    // Reads and writes one pixel of any buffer format as a Color4.
    internal static class PixelAccess
    {
        public static Color4 Get(ImageBuffer buffer, int x, int y)
        {
            var p = buffer.PixelData;
            var i = (y * buffer.Width + x) * buffer.BytesPerPixel;
            switch (buffer.Format)
            {
                case ImageBufferFormat.Single:
                    return new Color4(p[i + 2] / 255f, p[i + 1] / 255f, p[i] / 255f, p[i + 3] / 255f);
                case ImageBufferFormat.R8G8B8A8:
                    return new Color4(p[i] / 255f, p[i + 1] / 255f, p[i + 2] / 255f, p[i + 3] / 255f);
                default:
                    return new Color4(BitConverterHalf.ToSingle(p, i), BitConverterHalf.ToSingle(p, i + 2),
                        BitConverterHalf.ToSingle(p, i + 4), BitConverterHalf.ToSingle(p, i + 6));
            }
        }

        public static void Set(ImageBuffer buffer, int x, int y, Color4 color)
        {
            var p = buffer.PixelData;
            var i = (y * buffer.Width + x) * buffer.BytesPerPixel;
            switch (buffer.Format)
            {
                case ImageBufferFormat.Single:
                    p[i] = ToByte(color.b);
                    p[i + 1] = ToByte(color.g);
                    p[i + 2] = ToByte(color.r);
                    p[i + 3] = ToByte(color.a);
                    break;
                case ImageBufferFormat.R8G8B8A8:
                    p[i] = ToByte(color.r);
                    p[i + 1] = ToByte(color.g);
                    p[i + 2] = ToByte(color.b);
                    p[i + 3] = ToByte(color.a);
                    break;
                default:
                    BitConverterHalf.GetBytes(color.r).CopyTo(p, i);
                    BitConverterHalf.GetBytes(color.g).CopyTo(p, i + 2);
                    BitConverterHalf.GetBytes(color.b).CopyTo(p, i + 4);
                    BitConverterHalf.GetBytes(color.a).CopyTo(p, i + 6);
                    break;
            }
        }

        // Rounds, so that a byte read as a float writes back unchanged.
        private static byte ToByte(float value)
        {
            return (byte)(MathHelpers.Clamp(value, 0f, 1f) * 255f + 0.5f);
        }
    }

    public static class ImageTransformerFlipRB
    {
        // Swaps the red and blue channels in the columns topLeft.x..bottomRight.x and rows topLeft.y..bottomRight.y (ends excluded).
        public static void FlipRB(Image image, Int2 topLeft, Int2 bottomRight)
        {
            var buffer = image.PrimaryImageBuffer;
            var p = buffer.PixelData;
            var channel = buffer.BytesPerPixel / 4;
            for (var y = Math.Max(0, topLeft.y); y < Math.Min(buffer.Height, bottomRight.y); y++)
            {
                for (var x = Math.Max(0, topLeft.x); x < Math.Min(buffer.Width, bottomRight.x); x++)
                {
                    var i = (y * buffer.Width + x) * buffer.BytesPerPixel;
                    for (var k = 0; k < channel; k++)
                    {
                        var swap = p[i + k];
                        p[i + k] = p[i + 2 * channel + k];
                        p[i + 2 * channel + k] = swap;
                    }
                }
            }
        }
    }

    public static class ImageTransformerPerColor
    {
        public delegate Color4 PixelOperatorDelegate(Color4 color);

        // Replaces each pixel of the region (ends excluded) by the operation's result.
        public static void ModifyPixels(ImageBuffer buffer, Int2 topLeft, Int2 bottomRight, PixelOperatorDelegate operation)
        {
            for (var y = Math.Max(0, topLeft.y); y < Math.Min(buffer.Height, bottomRight.y); y++)
            {
                for (var x = Math.Max(0, topLeft.x); x < Math.Min(buffer.Width, bottomRight.x); x++)
                {
                    PixelAccess.Set(buffer, x, y, operation(PixelAccess.Get(buffer, x, y)));
                }
            }
        }
    }

    public static class ImageTransformerBlender
    {
        public static Image ResizeBilinear(Image source, Int2 size)
        {
            var src = source.PrimaryImageBuffer;
            var result = new ImageBuffer(src.Format, size.x, size.y);
            for (var y = 0; y < size.y; y++)
            {
                var sy = MathHelpers.Clamp((y + 0.5f) * src.Height / size.y - 0.5f, 0f, src.Height - 1);
                var y0 = (int)sy;
                var y1 = Math.Min(y0 + 1, src.Height - 1);
                var fy = sy - y0;
                for (var x = 0; x < size.x; x++)
                {
                    var sx = MathHelpers.Clamp((x + 0.5f) * src.Width / size.x - 0.5f, 0f, src.Width - 1);
                    var x0 = (int)sx;
                    var x1 = Math.Min(x0 + 1, src.Width - 1);
                    var fx = sx - x0;
                    var top = Lerp(PixelAccess.Get(src, x0, y0), PixelAccess.Get(src, x1, y0), fx);
                    var bottom = Lerp(PixelAccess.Get(src, x0, y1), PixelAccess.Get(src, x1, y1), fx);
                    PixelAccess.Set(result, x, y, Lerp(top, bottom, fy));
                }
            }
            return new Image { PrimaryImageBuffer = result };
        }

        // Alpha-blends source over target in region (top-left origin); source pixel (0, 0) lands on the region's corner.
        public static void BlendImage(Image target, Image source, System.Drawing.Rectangle region, bool premultipliedAlpha)
        {
            var dst = target.PrimaryImageBuffer;
            var src = source.PrimaryImageBuffer;
            for (var y = Math.Max(0, region.Top); y < Math.Min(dst.Height, region.Bottom); y++)
            {
                for (var x = Math.Max(0, region.Left); x < Math.Min(dst.Width, region.Right); x++)
                {
                    int sx = x - region.X, sy = y - region.Y;
                    if (sx >= src.Width || sy >= src.Height)
                    {
                        continue;
                    }
                    var over = PixelAccess.Get(src, sx, sy);
                    var under = PixelAccess.Get(dst, x, y);
                    var sourceWeight = premultipliedAlpha ? 1f : over.a;
                    var rest = 1f - over.a;
                    PixelAccess.Set(dst, x, y, new Color4(
                        over.r * sourceWeight + under.r * rest,
                        over.g * sourceWeight + under.g * rest,
                        over.b * sourceWeight + under.b * rest,
                        over.a + under.a * rest));
                }
            }
        }

        private static Color4 Lerp(Color4 from, Color4 to, float t)
        {
            return new Color4(from.r + (to.r - from.r) * t, from.g + (to.g - from.g) * t,
                from.b + (to.b - from.b) * t, from.a + (to.a - from.a) * t);
        }
    }

    public static class ImageBufferResizer
    {
        // Nearest-pixel sampling into a new buffer of the same format.
        public static ImageBuffer ResizeBySampling(ImageBuffer source, int width, int height, Daldarix.Common.Interfaces.Progress.IProgressState progressState)
        {
            var result = new ImageBuffer(source.Format, width, height);
            var bytes = source.BytesPerPixel;
            for (var y = 0; y < height; y++)
            {
                var sy = Math.Min(source.Height - 1, (int)((y + 0.5) * source.Height / height));
                for (var x = 0; x < width; x++)
                {
                    var sx = Math.Min(source.Width - 1, (int)((x + 0.5) * source.Width / width));
                    Buffer.BlockCopy(source.PixelData, (sy * source.Width + sx) * bytes, result.PixelData, (y * width + x) * bytes, bytes);
                }
            }
            return result;
        }
    }

    public interface IWatermarkImage
    {
        Image Watermark { get; }
    }

    // The basic edition's watermark: a blank (opaque white) 64x16 placeholder; a test may replace it.
    public class WatermarkImage : IWatermarkImage
    {
        public WatermarkImage()
        {
            var buffer = new ImageBuffer(ImageBufferFormat.Single, 64, 16);
            for (var i = 0; i < buffer.PixelData.Length; i++)
            {
                buffer.PixelData[i] = 255;
            }
            Watermark = new Image { PrimaryImageBuffer = buffer };
        }

        public Image Watermark { get; set; }
    }
}
