// Stand-in for the host renderer's render targets and render target buffers: canvases of unmanaged pixel memory.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Daldarix.Common.Base.Types;
using Daldarix.Common.Interfaces.Framework;
using Daldarix.Common.Interfaces.Raytrace;

namespace Daldarix.Raytrace.RendererApi.Mapper.Render
{
    internal static class PixelFormatInfo
    {
        public static int ComponentsPerPixel(PixelFormats format)
        {
            switch (format)
            {
                case PixelFormats.Scalar_32:
                case PixelFormats.Depth32:
                    return 1;
                case PixelFormats.Vector3_32:
                    return 3;
                default:
                    return 4;
            }
        }

        public static int BytesPerComponent(PixelFormats format)
        {
            switch (format)
            {
                case PixelFormats.Rgba8:
                    return 1;
                case PixelFormats.Rgba16:
                    return 2;
                default:
                    return 4;
            }
        }

        public static int BytesPerPixel(PixelFormats format)
        {
            return ComponentsPerPixel(format) * BytesPerComponent(format);
        }
    }

    // One canvas: a render layer, its pixel format and one block of memory per layer (two when stereo).
    internal class RenderCanvas
    {
        public RenderCanvas(RenderLayers renderLayer, PixelFormats format)
        {
            RenderLayer = renderLayer;
            Format = format;
        }

        public RenderLayers RenderLayer { get; }
        public PixelFormats Format { get; }
        public List<IntPtr> Layers { get; } = new List<IntPtr>();

        public int Size { get; private set; }

        public unsafe void Allocate(int layerCount, int width, int height)
        {
            Free();
            Size = width * height * PixelFormatInfo.BytesPerPixel(Format);
            for (int i = 0; i < layerCount; i++)
            {
                IntPtr data = Marshal.AllocHGlobal(Math.Max(Size, 1));
                byte* bytes = (byte*)data.ToPointer();
                for (int offset = 0; offset < Size; offset++)
                {
                    bytes[offset] = 0;
                }
                Layers.Add(data);
            }
        }

        public unsafe void CopyFrom(int layerIndex, IntPtr source)
        {
            Buffer.MemoryCopy(source.ToPointer(), Layers[layerIndex].ToPointer(), Size, Size);
        }

        public void Free()
        {
            foreach (var data in Layers)
            {
                Marshal.FreeHGlobal(data);
            }
            Layers.Clear();
        }
    }

    public class SoftwareRenderTarget : IRenderTarget
    {
        private readonly List<RenderCanvas> canvases = new List<RenderCanvas>();
        private bool stereo;
        private bool toonEnabled;
        private RenderLayers activeCanvas = RenderLayers.Beauty;

        public SoftwareRenderTarget(bool isHdr)
        {
            IsHdr = isHdr;
            foreach (var layer in new[] { RenderLayers.Beauty, RenderLayers.Irradiance, RenderLayers.AmbientOcclusion, RenderLayers.Depth })
            {
                canvases.Add(new RenderCanvas(layer, FormatOf(layer)));
            }
            Reallocate();
        }

        public int Width { get; private set; }
        public int Height { get; private set; }
        public int Descaling { get; set; } = 1;
        public int DescaledWidth => Width / Descaling;
        public int DescaledHeight => Height / Descaling;
        public bool IsHdr { get; }

        // A toon target also renders the edge (Hilt) canvas, right after Beauty.
        public bool ToonEnabled
        {
            get
            {
                return toonEnabled;
            }
            set
            {
                lock (this)
                {
                    toonEnabled = value;
                    canvases.RemoveAll(c => c.RenderLayer == RenderLayers.Hilt);
                    if (value)
                    {
                        canvases.Insert(1, new RenderCanvas(RenderLayers.Hilt, FormatOf(RenderLayers.Hilt)));
                    }
                    Reallocate();
                }
            }
        }

        public RenderLayers ToonBaseCanvas { get; set; }
        public Color4 ToonEdgeColor { get; set; }
        public float ToonDetailLevel { get; set; }

        public bool Stereo
        {
            get
            {
                return stereo;
            }
            set
            {
                lock (this)
                {
                    stereo = value;
                    Reallocate();
                }
            }
        }

        public int CanvasCount => canvases.Count;

        public int ActiveCanvasIndex => canvases.FindIndex(c => c.RenderLayer == activeCanvas);

        // Selecting a layer the target does not render yet adds a canvas for it.
        public RenderLayers ActiveCanvas
        {
            get
            {
                return activeCanvas;
            }
            set
            {
                lock (this)
                {
                    activeCanvas = value;
                    if (ActiveCanvasIndex < 0)
                    {
                        canvases.Add(new RenderCanvas(value, FormatOf(value)));
                        Reallocate();
                    }
                }
            }
        }

        public void SetSize(int width, int height)
        {
            lock (this)
            {
                Width = width;
                Height = height;
                Reallocate();
            }
        }

        public RenderLayers Canvas(int canvasIndex)
        {
            return canvases[canvasIndex].RenderLayer;
        }

        public int GetLayerCount(int canvasIndex)
        {
            return stereo ? 2 : 1;
        }

        public PixelFormats GetPixelFormat(int canvasIndex)
        {
            return canvases[canvasIndex].Format;
        }

        public IntPtr GetData(int canvasIndex, int layerIndex)
        {
            return canvases[canvasIndex].Layers[layerIndex];
        }

        public void Dispose()
        {
            lock (this)
            {
                foreach (var canvas in canvases)
                {
                    canvas.Free();
                }
                Width = 0;
                Height = 0;
            }
        }

        private PixelFormats FormatOf(RenderLayers layer)
        {
            switch (layer)
            {
                case RenderLayers.Irradiance:
                    return PixelFormats.Vector3_32;
                case RenderLayers.Depth:
                    return PixelFormats.Depth32;
                case RenderLayers.AmbientOcclusion:
                case RenderLayers.Shadow:
                    return PixelFormats.Scalar_32;
                default:
                    return IsHdr ? PixelFormats.Rgba32 : PixelFormats.Rgba8;
            }
        }

        private void Reallocate()
        {
            foreach (var canvas in canvases)
            {
                canvas.Allocate(GetLayerCount(0), Width, Height);
            }
        }
    }

    public class RenderTargetBuffer : IRenderTargetBuffer
    {
        private readonly List<RenderCanvas> canvases = new List<RenderCanvas>();

        public int Width { get; private set; }
        public int Height { get; private set; }

        public void StoreFromRenderTarget(IRenderTarget target)
        {
            lock (this)
            {
                lock (target)
                {
                    if (!HasLayoutOf(target))
                    {
                        Free();
                        Width = target.Width;
                        Height = target.Height;
                        for (int canvasIndex = 0; canvasIndex < target.CanvasCount; canvasIndex++)
                        {
                            var canvas = new RenderCanvas(target.Canvas(canvasIndex), target.GetPixelFormat(canvasIndex));
                            canvas.Allocate(target.GetLayerCount(canvasIndex), Width, Height);
                            canvases.Add(canvas);
                        }
                    }
                    for (int canvasIndex = 0; canvasIndex < canvases.Count && Width * Height > 0; canvasIndex++)
                    {
                        for (int layerIndex = 0; layerIndex < canvases[canvasIndex].Layers.Count; layerIndex++)
                        {
                            canvases[canvasIndex].CopyFrom(layerIndex, target.GetData(canvasIndex, layerIndex));
                        }
                    }
                }
            }
        }

        public IntPtr GetData(int canvasIndex, int layerIndex)
        {
            return canvases[canvasIndex].Layers[layerIndex];
        }

        public PixelFormats GetPixelFormat(int canvasIndex)
        {
            return canvases[canvasIndex].Format;
        }

        public int GetComponentsPerPixel(int canvasIndex)
        {
            return PixelFormatInfo.ComponentsPerPixel(canvases[canvasIndex].Format);
        }

        public int GetBytesPerComponent(int canvasIndex)
        {
            return PixelFormatInfo.BytesPerComponent(canvases[canvasIndex].Format);
        }

        public void Dispose()
        {
            lock (this)
            {
                Free();
                Width = 0;
                Height = 0;
            }
        }

        private bool HasLayoutOf(IRenderTarget target)
        {
            if (Width != target.Width || Height != target.Height || canvases.Count != target.CanvasCount)
            {
                return false;
            }
            for (int canvasIndex = 0; canvasIndex < canvases.Count; canvasIndex++)
            {
                if (canvases[canvasIndex].RenderLayer != target.Canvas(canvasIndex)
                    || canvases[canvasIndex].Format != target.GetPixelFormat(canvasIndex)
                    || canvases[canvasIndex].Layers.Count != target.GetLayerCount(canvasIndex))
                {
                    return false;
                }
            }
            return true;
        }

        private void Free()
        {
            foreach (var canvas in canvases)
            {
                canvas.Free();
            }
            canvases.Clear();
        }
    }
}
