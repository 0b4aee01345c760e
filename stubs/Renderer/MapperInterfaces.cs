// Stand-in for the host renderer mapper's interfaces: API provider, transactor, statistics, batching, scene contents and mappers.
using System;
using System.Collections.Generic;
using Daldarix.Common.Base.Renderer;
using Daldarix.Common.Base.Types;
using Daldarix.Common.DataModel.Currents;
using Daldarix.Common.DataModel.DataModels;
using Daldarix.Common.Interfaces.Raytrace;
using Daldarix.Raytrace.RendererApi.Mapper.Mappers;

namespace Daldarix.Raytrace.RendererApi.Mapper.Interfaces
{
    public interface IRendererApiProvider
    {
        IRendererApi RendererApi { get; }
        bool IsInitialized { get; }
        bool EnableProRender { get; }
    }

    public interface IRendererApiManager : IRendererApiProvider
    {
        void InitializeRenderer(bool enableAdminHttp);
    }

    public interface ITransactor
    {
        event EventHandler TransactionComplete;
        ITransactionApi PushTransaction();
        ITransactionApi PushNonBroadcastTransaction();
    }

    public interface ISceneSetupNamesSource
    {
        string SceneName { get; }
        string OptionsName { get; }
    }

    public interface IViewportInformation
    {
        Int2 CurrentSize { get; }
    }

    public interface IStatistics
    {
        string Status { get; set; }
        float Progress { get; set; }
        RendererException Exception { get; set; }
        ConnectionStatus ConnectionStatus { get; set; }
        RenderProgressEventArgs.BridgeUploadStateEnum BridgeUploadState { get; set; }
        int BridgeUploadTotalBytesToSend { get; set; }
        int BridgeUploadTotalBytesSent { get; set; }
        int FrameSinceLastRestart { get; }
        DateTime TimeOfLastRestart { get; }
        void FrameStarted();
        void FrameUpdate(int iterations, bool imageUnchanged);
        void Restart();
        void Message(LogEventArgs message);
        void RasterFrameDrawn();
    }

    public interface IDelayedBatchOperator
    {
        event EventHandler InvocationAdded;
        void Invoke(string key, Action action);
        void ExecuteInvocations();
    }

    public class InstanceListChangedEventArgs : EventArgs
    {
        public string Instance { get; set; }
        public string Decal { get; set; }
        public IBaseDataModel Container { get; set; }
    }

    public interface ISceneContents
    {
        event EventHandler<InstanceListChangedEventArgs> ObjectInserted;
        event EventHandler<InstanceListChangedEventArgs> ObjectDeleted;
        IEnumerable<string> GetInstancesOf(IBaseDataModel container);
        IEnumerable<string> GetDecalsOf(IBaseDataModel container);
    }

    public interface ICameraMapper
    {
        string CameraInstance { get; }
        void MapCurrentCamera(string cameraName, IAnimationCurrents currents, ITransactionApi transaction, bool mapOnce);
        void StartMapping();
        void CeaseMapping();
        void Destroy(ITransactionApi transaction);
    }

    public interface IEnvironmentMapper
    {
        string ActiveEnvironmentShader { get; }
        TextureMapper TextureMapper { get; }
        void MapCurrentBackground(string cameraName, string optionsName, IAnimationCurrents currents, ITransactionApi transaction);
        void StartMapping();
        void CeaseMapping();
        void Destroy(ITransactionApi transaction);
    }

    public interface ICuttingPlanesMapper
    {
        void MapCurrentModelSet(string optionsName, IAnimationCurrents currents, ITransactionApi transaction);
        void StartMapping();
        void CeaseMapping();
        void Destroy(ITransactionApi transaction);
    }

    public interface IMaterialMapUpdater
    {
        string MaterialName { get; }
        void Initialize(IInventoryMaterialDataModel material, string instanceName, bool mapTextures, ITransactionApi transaction, bool useDefaultMaterial, bool forceDeclare = false, string materialName = null);
        void Destroy(ITransactionApi transaction);
    }
}
