/*
 * Holds the viewport's pixel size and gamma value and raises PropertyChanged with the matching
 * property name when either is set through its setter method. CurrentSize, CurrentPixelDimensions
 * and GetCurrentSize all return the same stored size. Tile bounds always span the full integer
 * range and cannot be changed.
 */
using Daldarix.Common.Base.General;
using Daldarix.Common.Base.Types;
using Daldarix.Raytrace.RendererApi.Mapper.Interfaces;
using System.ComponentModel;
using System.Reflection;

namespace Daldarix.Raytrace.Drawing.Viewer.Render
{
    [Obfuscation(Exclude = true)]
    public class RenderViewportInformation : IViewportInformation, INotifyPropertyChanged
    {
        /// <summary>
        /// Starts at 1 by 1 until SetCurrentSize is called.
        /// </summary>
        private Int2 size = new Int2(1, 1);

        public event PropertyChangedEventHandler PropertyChanged;

        public void SetCurrentSize(Int2 size)
        {
            this.size = size;
            PropertyChanged.RaisePropertyChanged(this, nameof(CurrentSize));
        }

        public void SetGamma(float correction)
        {
            GammaCorrection = correction;
            PropertyChanged.RaisePropertyChanged(this, nameof(GammaCorrection));
        }

        public Int2 GetCurrentSize()
        {
            return size;
        }

        public Int2 CurrentSize
        {
            get
            {
                return size;
            }
        }

        public Int2 CurrentPixelDimensions { get { return size; } }

        /// <summary>
        /// Fixed at (0,0), with TileBoundMax at (int.MaxValue, int.MaxValue). Both setters and
        /// SetTileBounds throw NotSupportedException.
        /// </summary>
        public Int2 TileBoundMin
        {
            get
            {
                return new Int2(0, 0);
            }

            set
            {
                throw new System.NotSupportedException();
            }
        }

        public Int2 TileBoundMax
        {
            get
            {
                return new Int2(int.MaxValue, int.MaxValue);
            }

            set
            {
                throw new System.NotSupportedException();
            }
        }

        public void SetTileBounds(Int2 min, Int2 max)
        {
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// Does nothing; the aspect ratio is not stored.
        /// </summary>
        public void SetCameraAspectRatio(Float2 aspectRatio)
        {
        }

        /// <summary>
        /// Stays 0 until SetGamma is called.
        /// </summary>
        public float GammaCorrection { get; private set; }
    }
}
