using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Daldarix.Common.Interfaces.Raytrace;
using Daldarix.Common.Base.General;

namespace Daldarix.Raytrace.Drawing.Viewer.Render
{
    public static class ImageOutputHelper
    {
        /// <summary>
        /// With no matching file the bare prefix is returned; otherwise the number is one more than
        /// the highest found, and at least 2.
        /// </summary>
        public static string GetNextAvailableOutputFilename(string imageFolder, string imageFilenamePrefix, string extension)
        {
            var filesInFolder = LongDirectory.GetFiles(imageFolder, imageFilenamePrefix + "*.*");
            if (filesInFolder.Length == 0)
                return Path.Combine(imageFolder, imageFilenamePrefix + extension);
            
            // enumerate the current directory to find out how many frames exist
            var max = 1;
            foreach (var filename in filesInFolder)
            {
                if (filename == null) continue;
            
                var justFilename = Path.GetFileNameWithoutExtension(filename);
                // Skips names with nothing after the prefix and its one-character separator.
                if (imageFilenamePrefix.Length + 1 >= justFilename.Length) continue;
            
                var afterFilename = justFilename.Substring(imageFilenamePrefix.Length + 1);
                // Only the digits before any underscore count, e.g. with prefix "img" the name
                // "img 7_beauty" yields 7, giving "img 8".
                var underscoreIndex = afterFilename.IndexOf('_');
                if (underscoreIndex != -1)
                    afterFilename = afterFilename.Substring(0, underscoreIndex);
            
                int currentNumber;
                if (int.TryParse(afterFilename, out currentNumber))
                    max = Math.Max(max, currentNumber);
            }

            return Path.Combine(imageFolder, imageFilenamePrefix + " " + (max + 1) + extension);
        }

        // Copy the bits from the renderer into an array of colors -- this array may be in the incorrect orientation (we are
        //  RB swapping)
        public static byte[] ConvertIntPtrToBytesAndFlipRB(IRenderTargetData target)
        {
            lock (target)
            {
                var totalSize = target.Width * target.Height * 4;
                var renderPixels = new byte[totalSize];

                Marshal.Copy(target.GetData(0, 0), renderPixels, 0, totalSize);

                // RB swap
                for (var i = 0; i < totalSize; i += 4)
                {
                    var firstChannel = renderPixels[i];
                    renderPixels[i] = renderPixels[i + 2];
                    renderPixels[i + 2] = firstChannel;
                }

                return renderPixels;
            }
        }


        /// <summary>
        /// Copy the bits from the renderer into an array of colors with the additional correction that the bits are going to
        /// be vertically flipped when read back in (if you have a renderTarget that is 3840x2160, it will read in at
        /// 0,2159 then 1,2159 then ... then the next line would be 0,2158)
        /// Converts from the rendererApi's BGRA -> C# byte BGRA.  
        /// </summary>
        /// <param name="target">Target containing the rendered pixel data.</param>
        /// <returns>The put pixel data as an array of bytes ready from System.Drawing.Bitmap.LockBits.</returns>
        public static byte[] ConvertIntPtrToBytesAndFlipVerticallyAndSwapRBAndMakeOpaque(IRenderTargetData target)
        {
            byte[] data;

            lock (target)
            {
                data = new byte[target.Width * target.Height * 4];
                // Only the copy is locked; the flip runs on the private array.
                Marshal.Copy(target.GetData(0, 0), data, 0, target.Width*target.Height*4);
            }
            // the middle row of an odd height is swapped with itself
            for (var row = 0; row < (target.Height + 1)/2; row++)
            {
                var topRowStart = row*target.Width*4;
                var bottomRowStart = (target.Height - 1 - row)*target.Width*4;

                // Each pair of rows is exchanged while swapping bytes 0 and 2 and forcing alpha to
                // 255; e.g. height 5 pairs rows 0-4, 1-3 and 2 with itself.
                for (var i = 0; i < target.Width*4; i += 4)
                {
                    // swap B <=> R channels
                    var b1 = data[topRowStart + i];
                    var g1 = data[topRowStart + i + 1];
                    var r1 = data[topRowStart + i + 2];
                    //  R G B A << convert to
                    //  B G R A (ie, B = R), (R = B)                
                    var b2 = data[bottomRowStart + i];
                    var g2 = data[bottomRowStart + i + 1];
                    var r2 = data[bottomRowStart + i + 2];

                    data[topRowStart+i] = r2;
                    data[topRowStart+i+1] = g2;
                    data[topRowStart+i+2] = b2;
                    data[topRowStart+i+3] = 255; // alpha

                    data[bottomRowStart+i] = r1;
                    data[bottomRowStart+i+1] = g1;
                    data[bottomRowStart+i+2] = b1;
                    data[bottomRowStart+i+3] = 255; // alpha
                }
            }
            return data;
        }
    }
}
