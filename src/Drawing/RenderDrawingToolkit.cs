using System;
using Daldarix.Common.Asset.Direct3DWrapper;
using Daldarix.Common.Base.Types;
using Daldarix.Common.Graphics.Geometry;
using Daldarix.Common.Image;

namespace Daldarix.Raytrace.Drawing.Viewer.Drawing
{
    /// <summary>
    /// Builds the overlay meshes once, on first use; the watermark texture follows the host's current watermark.
    /// </summary>
    public class RenderDrawingToolkit : IRenderDrawingToolkit
    {
        private const int CircleSegments = 64;
        private readonly IWatermarkImage watermarkImage;
        private MeshWrapper screenCircle1;
        private MeshWrapper screenCircle2;
        private MeshWrapper fullArc;
        private TextureWrapper watermarkWrapper;

        public RenderDrawingToolkit(IWatermarkImage watermarkImage)
        {
            this.watermarkImage = watermarkImage;
        }

        /// <summary>
        /// Closed line strip of radius 1 in the screen plane.
        /// </summary>
        public MeshWrapper ScreenCircle1
        {
            get { return screenCircle1 ?? (screenCircle1 = BuildCircle((x, y) => new Float3(x, y, 0))); }
        }

        /// <summary>
        /// Closed line strip of radius 2 in the screen plane.
        /// </summary>
        public MeshWrapper ScreenCircle2
        {
            get { return screenCircle2 ?? (screenCircle2 = BuildCircle((x, y) => new Float3(2 * x, 2 * y, 0))); }
        }

        /// <summary>
        /// Closed line strip of radius 1 around the vertical axis.
        /// </summary>
        public MeshWrapper FullArc
        {
            get { return fullArc ?? (fullArc = BuildCircle((x, y) => new Float3(x, 0, y))); }
        }

        /// <summary>
        /// Null when the host hands no watermark.
        /// </summary>
        public TextureWrapper WatermarkWrapper
        {
            get
            {
                if (watermarkWrapper?.AssetImage != watermarkImage.Watermark)
                {
                    watermarkWrapper = watermarkImage.Watermark == null ? null : new TextureWrapper(watermarkImage.Watermark);
                }
                return watermarkWrapper;
            }
        }

        private static MeshWrapper BuildCircle(Func<float, float, Float3> place)
        {
            var mesh = new Mesh();
            for (int i = 0; i < CircleSegments; i++)
            {
                var angle = 2 * Math.PI * i / CircleSegments;
                mesh.Vertices.Add(place((float)Math.Cos(angle), (float)Math.Sin(angle)));
                mesh.FacesStrip.Add(i);
            }
            mesh.FacesStrip.Add(0);
            return new MeshWrapper(mesh);
        }
    }
}
