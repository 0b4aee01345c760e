// Stand-in for the host renderer API interfaces: the API, its transactions, renderers, render targets and their pixel formats.
using System;
using Daldarix.Common.Base.Renderer;
using Daldarix.Common.Interfaces.Framework;
using Daldarix.Common.Interfaces.Iray;
using Daldarix.Common.Interfaces.Raytrace.Data;

namespace Daldarix.Common.Interfaces.Raytrace
{
    public interface IRendererApi
    {
        string Name { get; }
        RendererApiDetails Details { get; }
        IClusterManager ClusterManager { get; }
        IRenderTarget CreateRenderTarget(RenderTargetOptions options, string scopeName = null);
        IRenderTargetBuffer CreateRenderTargetBuffer(string scopeName);
        IRenderer CreateRenderer(string sceneName, string rendererName, bool offline, string scopeName = null);
        ITransactionApi CreateTransaction(string scopeName = null);
        void CancelAllRenders(bool immediate);
    }

    public class RendererApiDetails
    {
        public bool SupportsClusterRendering { get; set; }
    }

    public interface ITransactionApi : IDisposable
    {
        void DeclareOptions(string name, Options options);
        void ModifyOptions(string name, Options options);
        void ModifyAttributes(string name, AttributeSet attributes);
        void DeclareGroup(string name, Group group);
        void ModifyGroup(string name, Group group);
        void GroupInstanceInsert(string groupName, string instanceName);
        void GroupInstanceDelete(string groupName, string instanceName);
        void DeclareScene(string name, Scene scene);
        void ModifyScene(string name, Scene scene);
        void DeclareInstance(string name, Instance instance);
        void ModifyInstance(string name, Instance instance);
        void SetInstanceTransform(string instanceName, InstanceTransform transform);
        void DeclareCamera(string name, Camera camera);
        void DeclareTriangleMesh(string name, TriangleMesh mesh);
        void DeclareImage(string name, Data.Image image);
        void DeclareTexture(string name, Texture texture);
        void DeclareShader(string name, Function shader);
        void ModifyShader(string name, Function shader);
        void DeclareShaderGraph(string name, ShaderGraph shaderGraph);
        void DeclareLight(string name, Light light);
        void CreateLightProfile(string profileName, string shaderName, string fileName);
        void Delete(string name);
        void DeleteAttribute(string name, string attributeName);
        void Commit();
    }

    public interface IRenderer : IDisposable
    {
        event EventHandler<FrameReadyEventArgs> FrameReady;
        event EventHandler RenderEvent;
        int Iterations { get; }
        bool IsRendering { get; }
        RendererException LastError { get; }
        void BeginRender(IRenderTarget target, bool restart);
        void Render(IRenderTarget target, bool restart, int maxIterations);
        void Cancel(bool immediate);
        void SetOption(string name, object value);
        object GetOption(string name);
    }

    public interface IRenderTargetData
    {
        int Width { get; }
        int Height { get; }
        IntPtr GetData(int canvasIndex, int layerIndex);
    }

    public interface IRenderTarget : IRenderTargetData, IDisposable
    {
        int Descaling { get; set; }
        int DescaledWidth { get; }
        int DescaledHeight { get; }
        bool Stereo { get; set; }
        bool IsHdr { get; }
        bool ToonEnabled { get; set; }
        RenderLayers ToonBaseCanvas { get; set; }
        Daldarix.Common.Base.Types.Color4 ToonEdgeColor { get; set; }
        float ToonDetailLevel { get; set; }
        int CanvasCount { get; }
        RenderLayers ActiveCanvas { get; set; }
        int ActiveCanvasIndex { get; }
        void SetSize(int width, int height);
        RenderLayers Canvas(int canvasIndex);
        int GetLayerCount(int canvasIndex);
        PixelFormats GetPixelFormat(int canvasIndex);
    }

    public interface IRenderTargetBuffer : IRenderTargetData, IDisposable
    {
        void StoreFromRenderTarget(IRenderTarget target);
        PixelFormats GetPixelFormat(int canvasIndex);
        int GetComponentsPerPixel(int canvasIndex);
        int GetBytesPerComponent(int canvasIndex);
    }

    public enum RenderTargetOptions
    {
        Default,
        Hdr
    }

    // The texture upload and the output composer name the same formats differently; each pair is one value.
    public enum PixelFormats
    {
        Rgba8,
        Rgb_8 = Rgba8,
        Scalar_32,
        Scalar_32F = Scalar_32,
        Depth32,
        Depth_32F = Depth32,
        Vector3_32,
        Vector3_32F = Vector3_32,
        Rgba16,
        Rgba32
    }

    public enum IrtRenderingModeEnum
    {
        Fast,
        Beauty
    }
}

namespace Daldarix.Common.Interfaces.Raytrace.Drawing
{
    public interface IRenderDriver
    {
        void Initialize(bool startPaused);
        void Shutdown();
        void Pause();
        void Unpause();
    }
}

namespace Daldarix.Common.Interfaces.Offline
{
    public enum RefineUntils
    {
        Time,
        Iteration,
        Error
    }
}
