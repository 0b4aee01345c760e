// Stand-in for the host renderer mapper's services: API manager, statistics, delayed batch operator, scene contents, document manager.
using System;
using System.Collections.Generic;
using System.Linq;
using Daldarix.Common.Base.Renderer;
using Daldarix.Common.DataModel.Currents;
using Daldarix.Common.DataModel.DataModels;
using Daldarix.Common.Interfaces.Raytrace;
using Daldarix.Raytrace.RendererApi.Mapper.Interfaces;
using Daldarix.Raytrace.RendererApi.Mapper.Render;

namespace Daldarix.Raytrace.RendererApi.Mapper
{
    public class RendererApiManager : IRendererApiManager
    {
        public IRendererApi RendererApi { get; private set; }

        public bool IsInitialized { get; private set; }

        public bool EnableProRender => false;

        public void InitializeRenderer(bool enableAdminHttp)
        {
            RendererApi = new SoftwareRendererApi();
            IsInitialized = true;
        }
    }

    public class RenderStatistics : IStatistics
    {
        public string Status { get; set; }
        public float Progress { get; set; }
        public RendererException Exception { get; set; }
        public ConnectionStatus ConnectionStatus { get; set; }
        public RenderProgressEventArgs.BridgeUploadStateEnum BridgeUploadState { get; set; }
        public int BridgeUploadTotalBytesToSend { get; set; }
        public int BridgeUploadTotalBytesSent { get; set; }
        public int FrameSinceLastRestart { get; private set; }
        public DateTime TimeOfLastRestart { get; private set; } = DateTime.Now;
        public int Iterations { get; private set; }
        public bool ImageUnchanged { get; private set; }
        public DateTime TimeOfLastFrameStart { get; private set; }
        public int RasterFramesDrawn { get; private set; }
        public List<LogEventArgs> Messages { get; } = new List<LogEventArgs>();

        public void FrameStarted()
        {
            TimeOfLastFrameStart = DateTime.Now;
        }

        public void FrameUpdate(int iterations, bool imageUnchanged)
        {
            Iterations = iterations;
            ImageUnchanged = imageUnchanged;
            FrameSinceLastRestart++;
        }

        // A restart also clears the last error, so rendering can resume.
        public void Restart()
        {
            FrameSinceLastRestart = 0;
            TimeOfLastRestart = DateTime.Now;
            Exception = null;
        }

        public void Message(LogEventArgs message)
        {
            Messages.Add(message);
        }

        public void RasterFrameDrawn()
        {
            RasterFramesDrawn++;
        }
    }

    // Keeps one pending action per key, in the order the keys were first added.
    public class DelayedBatchOperator : IDelayedBatchOperator
    {
        private readonly List<KeyValuePair<string, Action>> pending = new List<KeyValuePair<string, Action>>();

        public event EventHandler InvocationAdded;

        public void Invoke(string key, Action action)
        {
            lock (pending)
            {
                int index = pending.FindIndex(p => p.Key == key);
                if (index >= 0)
                {
                    pending[index] = new KeyValuePair<string, Action>(key, action);
                }
                else
                {
                    pending.Add(new KeyValuePair<string, Action>(key, action));
                }
            }
            InvocationAdded?.Invoke(this, EventArgs.Empty);
        }

        public void ExecuteInvocations()
        {
            List<KeyValuePair<string, Action>> toRun;
            lock (pending)
            {
                toRun = pending.ToList();
                pending.Clear();
            }
            foreach (var invocation in toRun)
            {
                invocation.Value();
            }
        }
    }

    // Holds the instance and decal names the host has placed in each container.
    public class SceneContents : ISceneContents
    {
        private readonly Dictionary<IBaseDataModel, List<string>> instances = new Dictionary<IBaseDataModel, List<string>>();
        private readonly Dictionary<IBaseDataModel, List<string>> decals = new Dictionary<IBaseDataModel, List<string>>();

        public event EventHandler<InstanceListChangedEventArgs> ObjectInserted;

        public event EventHandler<InstanceListChangedEventArgs> ObjectDeleted;

        public IEnumerable<string> GetInstancesOf(IBaseDataModel container)
        {
            return ListOf(instances, container).ToList();
        }

        public IEnumerable<string> GetDecalsOf(IBaseDataModel container)
        {
            return ListOf(decals, container).ToList();
        }

        public void Insert(IBaseDataModel container, string instance, string decal)
        {
            if (instance != null)
            {
                ListOf(instances, container).Add(instance);
            }
            if (decal != null)
            {
                ListOf(decals, container).Add(decal);
            }
            ObjectInserted?.Invoke(this, new InstanceListChangedEventArgs { Instance = instance, Decal = decal, Container = container });
        }

        public void Delete(IBaseDataModel container, string instance, string decal)
        {
            ListOf(instances, container).Remove(instance);
            ListOf(decals, container).Remove(decal);
            ObjectDeleted?.Invoke(this, new InstanceListChangedEventArgs { Instance = instance, Decal = decal, Container = container });
        }

        private static List<string> ListOf(Dictionary<IBaseDataModel, List<string>> lists, IBaseDataModel container)
        {
            List<string> list;
            if (!lists.TryGetValue(container, out list))
            {
                list = new List<string>();
                lists[container] = list;
            }
            return list;
        }
    }
}

namespace Daldarix.Raytrace.RendererInterface
{
    public interface IRendererDocumentManager
    {
        bool IsInitialized { get; }
        void Initialize(IAnimationCurrents currents);
        void Shutdown(bool releaseDocuments);
    }

    // Maps the current model set's models and the current scene's props to renderer instances,
    // listed in the scene contents under their container. A container is mapped when it first
    // becomes current.
    public class RendererDocumentManager : IRendererDocumentManager
    {
        private readonly ISceneContents sceneContents;
        private readonly IRendererApiProvider rendererApiProvider;
        private readonly List<Tuple<IBaseDataModel, string>> mapped = new List<Tuple<IBaseDataModel, string>>();

        public RendererDocumentManager(ISceneContents sceneContents, IRendererApiProvider rendererApiProvider)
        {
            this.sceneContents = sceneContents;
            this.rendererApiProvider = rendererApiProvider;
        }

        public bool IsInitialized { get; private set; }

        public IAnimationCurrents Currents { get; private set; }

        public void Initialize(IAnimationCurrents currents)
        {
            Currents = currents;
            IsInitialized = true;
            // Subscribed before the view manager's Initialize, so a new current container is
            // mapped before the view manager rebuilds its group from the scene contents.
            currents.CurrentsChanged += CurrentsChanged;
            MapCurrents();
        }

        public void Shutdown(bool releaseDocuments)
        {
            if (Currents != null)
            {
                Currents.CurrentsChanged -= CurrentsChanged;
            }
            using (var transaction = rendererApiProvider.RendererApi.CreateTransaction(null))
            {
                foreach (var entry in mapped)
                {
                    transaction.Delete(entry.Item2);
                    ((Daldarix.Raytrace.RendererApi.Mapper.SceneContents)sceneContents).Delete(entry.Item1, entry.Item2, null);
                }
            }
            mapped.Clear();
            if (releaseDocuments)
            {
                Currents = null;
            }
            IsInitialized = false;
        }

        private void CurrentsChanged(object sender, EventArgs e)
        {
            MapCurrents();
        }

        private void MapCurrents()
        {
            int first = mapped.Count;
            using (var transaction = rendererApiProvider.RendererApi.CreateTransaction(null))
            {
                Map(transaction, Currents.CurrentModelSet, Currents.CurrentModelSet?.Models);
                Map(transaction, Currents.CurrentScene, Currents.CurrentScene?.Props);
            }
            foreach (var entry in mapped.Skip(first).ToList())
            {
                ((Daldarix.Raytrace.RendererApi.Mapper.SceneContents)sceneContents).Insert(entry.Item1, entry.Item2, null);
            }
        }

        private void Map(ITransactionApi transaction, IBaseDataModel container, IEnumerable<IModelInstanceDataModel> models)
        {
            if (mapped.Any(entry => entry.Item1 == container))
            {
                return;
            }
            foreach (var model in models ?? Enumerable.Empty<IModelInstanceDataModel>())
            {
                var name = model.Name + "_" + model.Guid.ToString("N");
                transaction.DeclareInstance(name, new Daldarix.Common.Interfaces.Raytrace.Data.Instance());
                transaction.SetInstanceTransform(name, new Daldarix.Common.Interfaces.Raytrace.Data.InstanceTransform { Transform = model.Transform });
                mapped.Add(Tuple.Create(container, name));
            }
        }
    }
}
