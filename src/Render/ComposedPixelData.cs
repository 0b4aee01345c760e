using System.Collections.Generic;
using Daldarix.Exchange.Imaging.Types;
using IImage = Daldarix.Exchange.Imaging.Types.Interfaces.IImage;
using Daldarix.Raytrace.Drawing.Viewer.Interfaces;
using Image = Daldarix.Exchange.Imaging.Types.Image;
using Daldarix.Common.Interfaces.Framework;
namespace Daldarix.Raytrace.Drawing.Viewer.Render
{

    /// <summary>
    /// Groups the images that make up one render layer for compositing.
    /// </summary>
    public class ComposedPixelData : IComposedPixelData
    {
        public RenderLayers RenderLayer { get; }

        /// <summary>
        /// The images that comprise the composition for each render layer. No order dependency.
        /// Adjustments to layers are sampled from this list, flattened with any other same-named layers,
        /// and written into the initialized composition canvas
        /// </summary>
        public List<Image> Layers { get; }

        public ComposedPixelData(RenderLayers renderLayer)
        {
            RenderLayer = renderLayer;
            Layers = new List<Image>();
        }
    }
}
