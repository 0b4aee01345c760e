// Stand-in for the host imaging types: Image, ImageBuffer and ImageBufferFormat.
using Daldarix.Exchange.Imaging.Types.Interfaces;

namespace Daldarix.Exchange.Imaging.Types.Interfaces
{
    public interface IImage
    {
        ImageBuffer PrimaryImageBuffer { get; }
        int Width { get; }
        int Height { get; }
    }
}

namespace Daldarix.Exchange.Imaging.Types
{
    // Single: 8-bit B, G, R, A bytes. R8G8B8A8: 8-bit R, G, B, A bytes.
    // Float and R16G16B16A16_HALF: R, G, B, A as IEEE half floats (2 bytes each).
    public enum ImageBufferFormat
    {
        Single,
        Float,
        R8G8B8A8,
        R16G16B16A16_HALF
    }

    public class ImageBuffer
    {
        public ImageBuffer()
        {
        }

        public ImageBuffer(ImageBufferFormat format, int width, int height)
        {
            Format = format;
            Width = width;
            Height = height;
            PixelData = new byte[width * height * BytesPerPixel];
        }

        public ImageBufferFormat Format { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public byte[] PixelData { get; set; }

        public int BytesPerPixel
        {
            get { return Format == ImageBufferFormat.Float || Format == ImageBufferFormat.R16G16B16A16_HALF ? 8 : 4; }
        }
    }

    public class Image : IImage
    {
        public ImageBuffer PrimaryImageBuffer { get; set; }

        public int Width
        {
            get { return PrimaryImageBuffer.Width; }
        }

        public int Height
        {
            get { return PrimaryImageBuffer.Height; }
        }
    }
}
