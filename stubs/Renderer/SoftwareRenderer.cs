// Stand-in for the host renderer API and its renderers: passes fill every canvas with values computed from the iteration.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Daldarix.Common.Base.Renderer;
using Daldarix.Common.Interfaces.Iray;
using Daldarix.Common.Interfaces.Raytrace;
using Daldarix.Common.Interfaces.Raytrace.Data;
using Daldarix.Raytrace.RendererApi.Mapper.Nodes;

namespace Daldarix.Raytrace.RendererApi.Mapper.Render
{
    public class SoftwareRendererApi : IRendererApi
    {
        private readonly List<SoftwareRenderer> renderers = new List<SoftwareRenderer>();
        private readonly ClusterManager clusterManager = new ClusterManager();

        public string Name => "software";

        public RendererApiDetails Details { get; } = new RendererApiDetails { SupportsClusterRendering = true };

        public IClusterManager ClusterManager => clusterManager;

        public SceneStore Store { get; } = new SceneStore();

        public IRenderTarget CreateRenderTarget(RenderTargetOptions options, string scopeName = null)
        {
            return new SoftwareRenderTarget(options == RenderTargetOptions.Hdr);
        }

        public IRenderTargetBuffer CreateRenderTargetBuffer(string scopeName)
        {
            return new RenderTargetBuffer();
        }

        public IRenderer CreateRenderer(string sceneName, string rendererName, bool offline, string scopeName = null)
        {
            var renderer = new SoftwareRenderer(Store, clusterManager, sceneName, rendererName);
            lock (renderers)
            {
                renderers.Add(renderer);
            }
            renderer.Disposed += (s, e) =>
            {
                lock (renderers)
                {
                    renderers.Remove(renderer);
                }
            };
            return renderer;
        }

        public ITransactionApi CreateTransaction(string scopeName = null)
        {
            return new SceneTransaction(Store);
        }

        public void CancelAllRenders(bool immediate)
        {
            lock (renderers)
            {
                foreach (var renderer in renderers)
                {
                    renderer.Cancel(immediate);
                }
            }
        }
    }

    public class SoftwareRenderer : IRenderer
    {
        // The raw upload state codes a bridge upload reports.
        private const int UploadPreparing = 0;
        private const int UploadComplete = 5;

        private readonly SceneStore store;
        private readonly ClusterManager clusterManager;
        private readonly object passLock = new object();
        private readonly Dictionary<string, object> options = new Dictionary<string, object>();
        private int activePasses;
        private int lastStoreVersion = -1;
        private int uploadedStoreVersion = -1;
        private volatile int cancelCount;
        private bool disposed;

        public SoftwareRenderer(SceneStore store, ClusterManager clusterManager, string sceneName, string rendererName)
        {
            this.store = store;
            this.clusterManager = clusterManager;
            SceneName = sceneName;
            RendererName = rendererName;
        }

        public event EventHandler<FrameReadyEventArgs> FrameReady;

        public event EventHandler RenderEvent;

        public event EventHandler Disposed;

        public string SceneName { get; }

        public string RendererName { get; }

        public int Iterations { get; private set; }

        public bool IsRendering => activePasses > 0;

        public RendererException LastError { get; private set; }

        public void BeginRender(IRenderTarget target, bool restart)
        {
            int cancelsAtStart = cancelCount;
            Interlocked.Increment(ref activePasses);
            Task.Run(() =>
            {
                FrameReadyEventArgs result;
                lock (passLock)
                {
                    result = Pass(target, restart, cancelsAtStart);
                }
                Interlocked.Decrement(ref activePasses);
                FrameReady?.Invoke(this, result);
            });
        }

        public void Render(IRenderTarget target, bool restart, int maxIterations)
        {
            int cancelsAtStart = cancelCount;
            Interlocked.Increment(ref activePasses);
            lock (passLock)
            {
                for (int i = 0; i < maxIterations; i++)
                {
                    var result = Pass(target, restart && i == 0, cancelsAtStart);
                    if (result.Result != RenderResult.Success)
                    {
                        break;
                    }
                }
            }
            Interlocked.Decrement(ref activePasses);
        }

        // Interrupts the running pass and every pass begun before this call.
        public void Cancel(bool immediate)
        {
            cancelCount++;
        }

        public void SetOption(string name, object value)
        {
            lock (options)
            {
                options[name] = value;
            }
        }

        public object GetOption(string name)
        {
            lock (options)
            {
                object value;
                return options.TryGetValue(name, out value) ? value : null;
            }
        }

        public void Dispose()
        {
            cancelCount++;
            lock (passLock)
            {
                disposed = true;
            }
            Disposed?.Invoke(this, EventArgs.Empty);
        }

        // One pass: uploads a changed store while a bridge is connected, restarts the count on request
        // or when the store changed, stops adding once converged, and otherwise writes every canvas
        // and layer of the target.
        private FrameReadyEventArgs Pass(IRenderTarget target, bool restart, int cancelsAtStart)
        {
            if (disposed || cancelCount != cancelsAtStart)
            {
                return new FrameReadyEventArgs(RenderResult.Interrupted);
            }
            var scene = store.Get<Scene>(SceneName);
            if (scene == null)
            {
                LastError = new RendererException("Scene '" + SceneName + "' is not declared.", RendererErrorCodeEnum.Unknown);
                return new FrameReadyEventArgs(RenderResult.Error) { Exception = LastError };
            }
            int storeVersion = store.Version;
            if (storeVersion != uploadedStoreVersion && clusterManager.BridgeConnected)
            {
                uploadedStoreVersion = storeVersion;
                Upload(store.Size);
            }
            if (restart || storeVersion != lastStoreVersion)
            {
                Iterations = 0;
                lastStoreVersion = storeVersion;
            }
            if (Converged(scene))
            {
                return new FrameReadyEventArgs(RenderResult.Complete) { ImageUnchanged = true };
            }
            lock (target)
            {
                for (int canvasIndex = 0; canvasIndex < target.CanvasCount && target.Width * target.Height > 0; canvasIndex++)
                {
                    for (int layerIndex = 0; layerIndex < target.GetLayerCount(canvasIndex); layerIndex++)
                    {
                        if (cancelCount != cancelsAtStart)
                        {
                            return new FrameReadyEventArgs(RenderResult.Interrupted);
                        }
                        Fill(target.GetData(canvasIndex, layerIndex), target.GetPixelFormat(canvasIndex), target.Width * target.Height, Iterations + 1);
                    }
                }
            }
            Iterations++;
            LastError = null;
            return new FrameReadyEventArgs(Converged(scene) ? RenderResult.Complete : RenderResult.Success);
        }

        // Converged once the scene's sample limit is reached, or once the error estimate, how far
        // the passes' value iteration / (iteration + 1) still is from 1, is below the scene's
        // error threshold. A limit or threshold of 0 is off.
        private bool Converged(Scene scene)
        {
            int maxSamples = (int)SceneOption(scene, "progressive_rendering_max_samples");
            double errorThreshold = SceneOption(scene, "iray_progressive_error_threshold");
            return (maxSamples > 0 && Iterations >= maxSamples) || (errorThreshold > 0 && 1.0 / (Iterations + 1) < errorThreshold);
        }

        private double SceneOption(Scene scene, string name)
        {
            var sceneOptions = scene.Options == null ? null : store.Get(scene.Options);
            object value;
            if (sceneOptions != null && sceneOptions.Attributes.TryGetValue(name, out value))
            {
                return Convert.ToDouble(value);
            }
            return 0;
        }

        // Reports the upload of the scene to the bridge: preparing, the bytes to send, the bytes
        // sent, then complete.
        private void Upload(long bytes)
        {
            RenderEvent?.Invoke(this, new RenderProgressEventArgs(RenderProgressEventArgs.ProgressEnum.BridgeUploadState, UploadPreparing));
            RenderEvent?.Invoke(this, new RenderProgressEventArgs(RenderProgressEventArgs.ProgressEnum.BridgeUploadTotalBytesToSend, bytes));
            RenderEvent?.Invoke(this, new RenderProgressEventArgs(RenderProgressEventArgs.ProgressEnum.BridgeUploadTotalBytesSent, bytes));
            RenderEvent?.Invoke(this, new RenderProgressEventArgs(RenderProgressEventArgs.ProgressEnum.BridgeUploadState, UploadComplete));
        }

        // The value converges towards 1 as iterations go up; channels get distinct fractions of it.
        private static unsafe void Fill(IntPtr data, PixelFormats format, int pixelCount, int iteration)
        {
            float value = iteration / (iteration + 1f);
            if (format == PixelFormats.Rgba8)
            {
                byte* bytes = (byte*)data.ToPointer();
                for (int i = 0; i < pixelCount; i++)
                {
                    bytes[i * 4] = (byte)(255 * value);
                    bytes[i * 4 + 1] = (byte)(255 * value / 2);
                    bytes[i * 4 + 2] = (byte)(255 * value / 4);
                    bytes[i * 4 + 3] = 255;
                }
                return;
            }
            if (PixelFormatInfo.BytesPerComponent(format) != 4)
            {
                return;
            }
            int components = PixelFormatInfo.ComponentsPerPixel(format);
            float* floats = (float*)data.ToPointer();
            for (int i = 0; i < pixelCount; i++)
            {
                for (int c = 0; c < components; c++)
                {
                    floats[i * components + c] = c == 3 ? 1f : value / (1 << c);
                }
            }
        }
    }
}
