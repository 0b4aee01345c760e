/*
 * Copies rendered tiles from a render target's native canvas and layer buffers into cached display
 * images, one Image per canvas and layer, kept in PixelDataList. Compose locks the target and
 * makes sure each Image exists with the target's size and the buffer format chosen by
 * PixelToBufferFormat. It then picks a copy routine by source and buffer format and runs it on the
 * tile rectangle. Every copy routine mirrors rows, so source row r lands in buffer row height - r
 * - 1; the watermark, FlipRB and ModifyPixels all convert rectangles the same way. When a
 * watermark is present, it is blended over the copied tile afterwards.
 */
using Daldarix.Common.Base.Maths;
using Daldarix.Common.Base.Types;
using Daldarix.Common.Image;
using Daldarix.Exchange.Imaging.Types;
using Daldarix.Raytrace.Drawing.Viewer.Interfaces;
using Daldarix.Raytrace.RendererApi.Mapper.Interfaces;
using System;
using System.Runtime.InteropServices;
using WinImages = System.Drawing.Image;
using Daldarix.Common.Interfaces.Raytrace;

namespace Daldarix.Raytrace.Drawing.Viewer.Render
{
    /// <summary>
    /// PixelDataList lives across calls, so images are reused across tiles and frames and replaced
    /// only when size or format changes.
    /// </summary>
    public class RenderOutputComposer : IRenderOutputComposer
    {
        public IComposedPixelDataList PixelDataList { get; } = new ComposedPixelDataList();
        private readonly IWatermarkImage WatermarkImage;
        /// <summary>
        /// Cached downscaled copy of the watermark, rebuilt by AddWatermark only when the needed
        /// size changes.
        /// </summary>
        private Image scaledWatermarkImage;

        public RenderOutputComposer(IWatermarkImage watermarkImage)
        {
            WatermarkImage = watermarkImage;
        }

        /// <summary>
        /// Half-float bytes of 1.0, written as the alpha channel by the 16-bit float routines;
        /// computed once and shared by all instances.
        /// </summary>
        private static readonly byte[] Opaque = BitConverterHalf.GetBytes(1f);

        public void Compose(IRenderTarget target, Int2 blpixel, Int2 trpixel)
        {
            // A null or empty target leaves PixelDataList as it was.
            if (target == null || target.Width == 0 || target.Height == 0)
            {
                return;
            }

            
            // The lock is on the target object itself, so other code locking the same target waits
            // while its buffers are read.
            lock(target)
            {
                for (int canvasIdx = 0, canvases = target.CanvasCount; canvasIdx < canvases; canvasIdx++)
                {
                    var layerInfo = target.Canvas(canvasIdx);

                    // Canvases are visited from index 0 upward, so when the index reaches Count
                    // the Add puts the new entry exactly at canvasIdx. Entries are never removed,
                    // so a later target with fewer canvases leaves the extra ones in place.
                    if (canvasIdx >= PixelDataList.Count)
                    {
                        PixelDataList.Add(new ComposedPixelData(layerInfo));
                    }

                    for (int layerIdx = 0, layers = target.GetLayerCount(canvasIdx); layerIdx < layers; layerIdx++)
                    {
                        var fmt = PixelToBufferFormat(target.GetPixelFormat(canvasIdx), target.IsHdr);

                        // Layers grow by the same rule: a null slot is added here and filled by
                        // the allocation below in the same pass.
                        if (layerIdx >= PixelDataList[canvasIdx].Layers.Count)
                        {
                            PixelDataList[canvasIdx].Layers.Add(null);
                        }
                        var image = PixelDataList[canvasIdx].Layers[layerIdx];

                        // A new buffer replaces the old one whenever size or format differs, so
                        // pixels from earlier tiles are not carried over. Only this tile is filled
                        // now; the rest is filled as later tiles arrive.
                        if (image == null || image.PrimaryImageBuffer.Width != target.Width || image.PrimaryImageBuffer.Height != target.Height || image.PrimaryImageBuffer.Format != fmt)
                        {
                            image = new Image
                            {
                                PrimaryImageBuffer = new ImageBuffer(fmt, target.Width, target.Height)
                            };
                            PixelDataList[canvasIdx].Layers[layerIdx] = image;
                        }

                        // Throws NotSupportedException for a pixel format and buffer format pair
                        // that has no routine. Layers already copied in this call keep their new
                        // pixels.
                        var copyImagePart = GetCopyImagePartDelegate(target.GetPixelFormat(canvasIdx), fmt);
                        copyImagePart(blpixel, trpixel, target.GetData(canvasIdx, layerIdx), target.Width, target.Height, image);

                        // The watermark is blended after every tile into every layer, over the
                        // tile's region only, in the same mirrored rows as the copy.
                        if (WatermarkImage.Watermark != null)
                        {
                            // Example with height 100, blpixel (0,10) and trpixel (64,30): source
                            // rows 10 to 29 went to buffer rows 89 down to 70, and the rectangle
                            // is X 0, Y 70, 64 wide and 20 high, covering exactly those rows.
                            AddWatermark(image, new System.Drawing.Rectangle(blpixel.x, target.Height - trpixel.y, trpixel.x - blpixel.x, trpixel.y - blpixel.y));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rgba16 and Rgba32 always get Float buffers. Scalar_32, Depth32 and Vector3_32 get Float
        /// only when isHdr is set, and Rgba8 and every other format get Single. The copy routines
        /// index Single buffers at four bytes per pixel and Float buffers at eight, two bytes of
        /// half float per channel.
        /// </summary>
        public static ImageBufferFormat PixelToBufferFormat(PixelFormats pixelFormat, bool isHdr)
        {
            switch (pixelFormat)
            {
                case PixelFormats.Rgba16:
                case PixelFormats.Rgba32:
                    return ImageBufferFormat.Float;
                case PixelFormats.Scalar_32:
                case PixelFormats.Depth32:
                case PixelFormats.Vector3_32:
                    return isHdr ? ImageBufferFormat.Float : ImageBufferFormat.Single;
                default:
                    return ImageBufferFormat.Single;
            }
        }

        /// <summary>
        /// Copies the tile from blpixel inclusive to trpixel exclusive out of src, whose rows are
        /// width pixels long, into tgt, mirroring rows against height.
        /// </summary>
        public delegate void CopyImagePartDelegate(Int2 blpixel, Int2 trpixel, IntPtr src, int width, int height, Image tgt);

        /// <summary>
        /// Pairs follow PixelToBufferFormat: each result it gives for the listed formats has a
        /// routine here. The throw is therefore reached only by formats it sends to Single by
        /// default, other than Rgba8.
        /// </summary>
        private CopyImagePartDelegate GetCopyImagePartDelegate(PixelFormats src, ImageBufferFormat tgt)
        {
            if (src == PixelFormats.Rgba8 && tgt == ImageBufferFormat.Single)
            {
                return CopyRgba_8ToARGB8;
            }
            else if (src == PixelFormats.Scalar_32 && tgt == ImageBufferFormat.Single)
            {
                return CopyScalar_32FToARGB8;
            }
            else if (src == PixelFormats.Depth32 && tgt == ImageBufferFormat.Single)
            {
                return CopyDepth_32FToARGB8;
            }
            else if (src == PixelFormats.Vector3_32 && tgt == ImageBufferFormat.Single)
            {
                return CopyVector3_32FToARGB8;
            }
            else if (src == PixelFormats.Scalar_32 && tgt == ImageBufferFormat.Float)
            {
                return CopyScalar_32FToARGB16F;
            }
            else if (src == PixelFormats.Depth32 && tgt == ImageBufferFormat.Float)
            {
                return CopyDepth_32FToARGB16F;
            }
            else if (src == PixelFormats.Vector3_32 && tgt == ImageBufferFormat.Float)
            {
                return CopyVector3_32FToARGB16F;
            }
            else if (src == PixelFormats.Rgba32 && tgt == ImageBufferFormat.Float)
            {
                return CopyRgba_32FToARGB16F;
            }
            else if (src == PixelFormats.Rgba16 && tgt == ImageBufferFormat.Float)
            {
                return CopyRgba_16FToARGB16F;
            }
            else
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Source and buffer both use four bytes per pixel, so each tile row is a single block copy
        /// at byte offset 4 * (row * width + blpixel.x) on both sides.
        /// </summary>
        public static void CopyRgba_8ToARGB8(Int2 blpixel, Int2 trpixel, IntPtr src, int width, int height, Image tgt)
        {
            for (int r = blpixel.y; r < trpixel.y; r++)
            {
                var invertedRow = height - r - 1;
                Marshal.Copy(IntPtr.Add(src, 4 * (r * width + blpixel.x)), tgt.PrimaryImageBuffer.PixelData, 4 * (invertedRow * width + blpixel.x), 4 * (trpixel.x - blpixel.x));
            }

            // Converts the tile to buffer rows for FlipRB. Example: height 100 with rows 10 to 20
            // gives bl.y 80 and tr.y 90, the rows 80 to 89 the loop just wrote.
            var bl = new Int2(blpixel.x, height - trpixel.y);
            var tr = new Int2(trpixel.x, height - blpixel.y);
            ImageTransformerFlipRB.FlipRB(tgt, bl, tr);
        }
        /// <summary>
        /// One float per pixel, written as grey through ToARGB8 with no rescaling, unlike the depth
        /// path.
        /// </summary>
        public unsafe static void CopyScalar_32FToARGB8(Int2 blpixel, Int2 trpixel, IntPtr src, int width, int height, Image tgt)
        {
            for (int r = blpixel.y; r < trpixel.y; r++)
            {
                var invertedRow = height - r - 1;

                for (int c = blpixel.x; c < trpixel.x; c++)
                {
                    ToARGB8(*((float*)src.ToPointer() + r * width + c), invertedRow * width + c, tgt);
                }
            }
        }

        private static void CopyDepth_32FToARGB8(Int2 blpixel, Int2 trpixel, IntPtr src, int width, int height, Image tgt)
        {
            CopyDepth_32F(blpixel, trpixel, src, width, height, tgt, ToARGB8);
        }
        /// <summary>
        /// Rescales depth per tile. A first pass finds the smallest and largest values below
        /// veryhigh, and a second maps each value to (v - min) / (max - min). Example: min 2 and
        /// max 12 give idif 0.1, so depth 7 becomes 0.5. Because the range comes from this tile
        /// alone, the same depth can get different values in different tiles.
        /// </summary>
        private unsafe static void CopyDepth_32F(Int2 blpixel, Int2 trpixel, IntPtr src, int width, int height, Image tgt, ToDelegate toDelegate)
        {
            // Values at or above this threshold are left out of min and max but are still rescaled
            // in the second pass, so they come out above 1.
            const float veryhigh = 3.4028233e+33f;

            float min = veryhigh;
            float maxReal = -min;

            for (int r = blpixel.y; r < trpixel.y; r++)
            {
                for (int c = blpixel.x; c < trpixel.x; c++)
                {
                    var value = *((float*)src.ToPointer() + r * width + c);
                    if (value < veryhigh)
                    {
                        // Find min and maxReal in the data
                        if (value > maxReal)
                        {
                            maxReal = value;
                        }
                        if (value < min)
                        {
                            min = value;
                        }
                    }
                }
            }

            var dif = maxReal - min;
            // idif is infinite when dif is zero, but that case takes the epsilon branch below, so
            // it is never multiplied in.
            var idif = 1f / dif;
            const float uniformEpsilon = 1e-1f;

            for (int r = blpixel.y; r < trpixel.y; r++)
            {
                var invertedRow = height - r - 1;

                for (int c = blpixel.x; c < trpixel.x; c++)
                {
                    var v = *((float*)src.ToPointer() + r * width + c);
                    // A range of 0.1 or less is only shifted by min, not stretched; this includes
                    // the negative range left when no value is below veryhigh. Example: values
                    // 5.00 to 5.05 become 0 to 0.05.
                    if (dif <= uniformEpsilon)
                    {
                        v -= min; // No remapping needed
                    }
                    else
                    {
                        v = (v - min) * idif;
                    }

                    toDelegate(v, invertedRow * width + c, tgt);
                }
            }
        }

        /// <summary>
        /// tgtIdx is a pixel index, so the byte offset is tgtIdx * 4. The value goes into the first
        /// three bytes and 255 into the fourth.
        /// </summary>
        private unsafe static void ToARGB8(float src, int tgtIdx, Image tgt)
        {
            var value = Colors.FloatToByte(src);
            tgt.PrimaryImageBuffer.PixelData[tgtIdx * 4] = value;
            tgt.PrimaryImageBuffer.PixelData[tgtIdx * 4 + 1] = value;
            tgt.PrimaryImageBuffer.PixelData[tgtIdx * 4 + 2] = value;
            tgt.PrimaryImageBuffer.PixelData[tgtIdx * 4 + 3] = 255;
        }

        /// <summary>
        /// Three floats per pixel: the first goes to byte 2, the second to byte 1 and the third to
        /// byte 0, so channel order is reversed in the buffer. Byte 3 is set to 255.
        /// </summary>
        public unsafe static void CopyVector3_32FToARGB8(Int2 blpixel, Int2 trpixel, IntPtr src, int width, int height, Image tgt)
        {
            for (int r = blpixel.y; r < trpixel.y; r++)
            {
                var invertedRow = height - r - 1;

                for (int c = blpixel.x; c < trpixel.x; c++)
                {
                    var ptr = (float*)src.ToPointer() + r * width * 3 + c * 3;
                    tgt.PrimaryImageBuffer.PixelData[(invertedRow * width + c) * 4 + 2] = Colors.FloatToByte(*ptr++);
                    tgt.PrimaryImageBuffer.PixelData[(invertedRow * width + c) * 4 + 1] = Colors.FloatToByte(*ptr++);
                    tgt.PrimaryImageBuffer.PixelData[(invertedRow * width + c) * 4 + 0] = Colors.FloatToByte(*ptr);
                    tgt.PrimaryImageBuffer.PixelData[(invertedRow * width + c) * 4 + 3] = 255;
                }
            }
        }


        /// <summary>
        /// Four floats per pixel become four half floats in the same order, at byte offsets 0, 2, 4
        /// and 6 of the eight-byte pixel. The source alpha is kept rather than replaced by Opaque.
        /// </summary>
        public unsafe static void CopyRgba_32FToARGB16F(Int2 blpixel, Int2 trpixel, IntPtr src, int width, int height, Image tgt)
        {
            for (int r = blpixel.y; r < trpixel.y; r++)
            {
                var invertedRow = height - r - 1;

                for (int c = blpixel.x; c < trpixel.x; c++)
                {
                    var tgtIdx = (invertedRow * width + c) * 8;
                    var ptr = (float*)src.ToPointer() + r * width * 4 + c * 4;
                    BitConverterHalf.GetBytes(*ptr++).CopyTo(tgt.PrimaryImageBuffer.PixelData, tgtIdx);
                    BitConverterHalf.GetBytes(*ptr++).CopyTo(tgt.PrimaryImageBuffer.PixelData, tgtIdx + 2);
                    BitConverterHalf.GetBytes(*ptr++).CopyTo(tgt.PrimaryImageBuffer.PixelData, tgtIdx + 4);
                    BitConverterHalf.GetBytes(*ptr).CopyTo(tgt.PrimaryImageBuffer.PixelData, tgtIdx + 6);
                }
            }
        }

        public static void CopyRgba_16FToARGB16F(Int2 blpixel, Int2 trpixel, IntPtr src, int width, int height, Image tgt)
        {
            // The source is already four half floats per pixel in RGBA order, so each row is
            // copied as it is into its mirrored buffer row.
            for (int r = blpixel.y; r < trpixel.y; r++)
            {
                var invertedRow = height - r - 1;
                Marshal.Copy(IntPtr.Add(src, 8 * (r * width + blpixel.x)), tgt.PrimaryImageBuffer.PixelData, 8 * (invertedRow * width + blpixel.x), 8 * (trpixel.x - blpixel.x));
            }
        }

        /// <summary>
        /// One float per pixel, written through ToARGB16F, which clamps it to [0,1], without the
        /// per-tile rescaling of the depth path.
        /// </summary>
        public unsafe static void CopyScalar_32FToARGB16F(Int2 blpixel, Int2 trpixel, IntPtr src, int width, int height, Image tgt)
        {
            for (int r = blpixel.y; r < trpixel.y; r++)
            {
                var invertedRow = height - r - 1;

                for (int c = blpixel.x; c < trpixel.x; c++)
                {
                    ToARGB16F(*((float*)src.ToPointer() + r * width + c), invertedRow * width + c, tgt);
                }
            }
        }

        private static void CopyDepth_32FToARGB16F(Int2 blpixel, Int2 trpixel, IntPtr src, int width, int height, Image tgt)
        {
            CopyDepth_32F(blpixel, trpixel, src, width, height, tgt, ToARGB16F);
        }

        /// <summary>
        /// tgtIdx is a pixel index and each pixel takes eight bytes. The clamped half float fills
        /// the first three channel slots and Opaque fills the last.
        /// </summary>
        private unsafe static void ToARGB16F(float src, int tgtIdx, Image tgt)
        {
            // do clamping here, only valid for [0,1] intensity.
            var value = src;
            if (src < 0)
            {
                value = 0;
            }
            else if (src > 1)
            {
                value = 1;
            }
            var bytes = BitConverterHalf.GetBytes(value);

            bytes.CopyTo(tgt.PrimaryImageBuffer.PixelData, tgtIdx * 8);
            bytes.CopyTo(tgt.PrimaryImageBuffer.PixelData, tgtIdx * 8 + 2);
            bytes.CopyTo(tgt.PrimaryImageBuffer.PixelData, tgtIdx * 8 + 4);
            Opaque.CopyTo(tgt.PrimaryImageBuffer.PixelData, tgtIdx * 8 + 6);
        }

        /// <summary>
        /// Three floats become half floats at byte offsets 0, 2 and 4 in source order, unlike the
        /// eight-bit routine, and Opaque fills the alpha slot.
        /// </summary>
        public unsafe static void CopyVector3_32FToARGB16F(Int2 blpixel, Int2 trpixel, IntPtr src, int width, int height, Image tgt)
        {
            for (int r = blpixel.y; r < trpixel.y; r++)
            {
                var invertedRow = height - r - 1;

                for (int c = blpixel.x; c < trpixel.x; c++)
                {
                    var tgtIdx = (invertedRow * width + c) * 8;
                    var ptr = (float*)src.ToPointer() + r * width * 3 + c * 3;
                    BitConverterHalf.GetBytes(*ptr++).CopyTo(tgt.PrimaryImageBuffer.PixelData, tgtIdx);
                    BitConverterHalf.GetBytes(*ptr++).CopyTo(tgt.PrimaryImageBuffer.PixelData, tgtIdx+2);
                    BitConverterHalf.GetBytes(*ptr).CopyTo(tgt.PrimaryImageBuffer.PixelData, tgtIdx+4);
                    Opaque.CopyTo(tgt.PrimaryImageBuffer.PixelData, tgtIdx+6);
                }
            }
        }

        /// <summary>
        /// this method modify the pixel data directly(if the internal data is the target image then the display images are updated)
        /// in coordinates where top left is (0,0) and y is inverted in comparison to the rendered image, since that's how the renderer does it
        /// </summary>
        /// <param name="blpixel">bottom left pixel</param>
        /// <param name="trpixel">top right pixel</param>
        /// <param name="operation">operation to apply</param>
        public void ModifyPixels(Int2 blpixel, Int2 trpixel, ImageTransformerPerColor.PixelOperatorDelegate operation)
        {
            // Applies to every layer of every canvas, so all images must already exist, as they do
            // after Compose.
            foreach (var canvas in PixelDataList)
            {
                foreach (var layer in canvas.Layers)
                {
                    // Checked per layer before that layer changes. Layers earlier in the loop stay
                    // modified if a later one throws.
                    if (trpixel.X > layer.Width || trpixel.Y > layer.Height)
                    {
                        throw new ArgumentOutOfRangeException("trpixel");
                    }

                    // Example: layer height 100, blpixel (0,10) and trpixel (64,30) give top left
                    // (0,70) and bottom right (64,90), the same rows the copy routines write.
                    Int2 topleft = new Int2(blpixel.x, layer.Height - trpixel.y);
                    Int2 bottomright = new Int2(trpixel.x, layer.Height - blpixel.y);

                    ImageTransformerPerColor.ModifyPixels(layer.PrimaryImageBuffer, topleft, bottomright, operation);
                }
            }
        }

        /// <summary>
        /// Blends into target the part of the watermark that lies over tile, with the watermark
        /// anchored at the last column and last row of the buffer.
        /// </summary>
        private void AddWatermark(Image target, System.Drawing.Rectangle tile)
        {
            var watermarkToBlend = WatermarkImage.Watermark;
            if (watermarkToBlend != null)
            {
                // A watermark wider than the target is scaled so its width equals the target
                // width, keeping its aspect. Example: 400 by 100 on a 300-wide target gives 0.75
                // and a 300 by 75 image.
                if (watermarkToBlend.Width > target.Width)
                {
                    var downscale = (float)target.Width / watermarkToBlend.Width;
                    Int2 newSize = new Int2((int)(watermarkToBlend.Width * downscale), (int)(watermarkToBlend.Height * downscale));

                    // We don't want to recreate this frequently, store it in field
                    if (scaledWatermarkImage == null || scaledWatermarkImage.Width != newSize.x || scaledWatermarkImage.Height != newSize.y)
                    {
                        scaledWatermarkImage = ImageTransformerBlender.ResizeBilinear(watermarkToBlend, newSize);
                    }

                    watermarkToBlend = scaledWatermarkImage;
                }

                // The region ends at the buffer's right edge and last row. X and Y are set after
                // the size so they follow the watermark as possibly scaled.
                System.Drawing.Rectangle region = new System.Drawing.Rectangle(0, 0, watermarkToBlend.Width, watermarkToBlend.Height);
                region.X = target.Width - region.Width;
                region.Y = target.Height - region.Height;

                // Only the part of the watermark over this tile is blended. The rest of the region
                // kept its watermark from the tile that copied it, and blending it again would
                // build it up.
                var part = System.Drawing.Rectangle.Intersect(region, tile);
                var source = watermarkToBlend.PrimaryImageBuffer;
                // Derived from the buffer length, so it follows the watermark's format; a 300 by
                // 75 buffer of 90000 bytes gives 4.
                var bytesPerPixel = source.PixelData.Length / (source.Width * source.Height);
                var piece = new ImageBuffer(source.Format, part.Width, part.Height);
                // When the tile misses the region, Intersect gives an empty rectangle and no rows
                // are copied.
                for (int row = 0; row < part.Height; row++)
                {
                    // Each row is read from the piece's offset inside the watermark. With the
                    // region at Y 925 and the part at Y 930, row 0 comes from watermark row 5.
                    Buffer.BlockCopy(source.PixelData, ((part.Y - region.Y + row) * source.Width + part.X - region.X) * bytesPerPixel,
                        piece.PixelData, row * part.Width * bytesPerPixel, part.Width * bytesPerPixel);
                }

                ImageTransformerBlender.BlendImage(target, new Image { PrimaryImageBuffer = piece }, part, false);
            }
        }

        /// <summary>
        /// Writes one float to the pixel at tgtIdx, which lets CopyDepth_32F serve both buffer
        /// formats.
        /// </summary>
        private delegate void ToDelegate(float src, int tgtIdx, Image tgt);
    }

}
