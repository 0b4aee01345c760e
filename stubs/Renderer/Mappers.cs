// Stand-in for the host renderer mapper's transactors and mappers (camera, environment, texture, cutting planes, material).
using System;
using System.ComponentModel;
using System.Threading;
using Daldarix.Common.DataModel.Currents;
using Daldarix.Common.DataModel.DataModels;
using Daldarix.Common.Interfaces.Raytrace;
using Daldarix.Common.Interfaces.Raytrace.Data;
using Daldarix.Exchange.Imaging.Types.Interfaces;
using Daldarix.Raytrace.RendererApi.Mapper.Interfaces;
using Daldarix.Raytrace.RendererApi.Mapper.Render;

namespace Daldarix.Raytrace.RendererApi.Mapper.Mappers
{
    public class Transactor : ITransactor
    {
        private readonly IRendererApiProvider rendererApiProvider;

        public Transactor(IRendererApiProvider rendererApiProvider)
        {
            this.rendererApiProvider = rendererApiProvider;
        }

        public event EventHandler TransactionComplete;

        public ITransactionApi PushTransaction()
        {
            var transaction = (SceneTransaction)rendererApiProvider.RendererApi.CreateTransaction();
            transaction.Completed += (sender, e) => TransactionComplete?.Invoke(this, EventArgs.Empty);
            return transaction;
        }

        public ITransactionApi PushNonBroadcastTransaction()
        {
            return rendererApiProvider.RendererApi.CreateTransaction();
        }
    }

    public interface IDocumentTransactor : ITransactor
    {
    }

    public class DocumentTransactor : Transactor, IDocumentTransactor
    {
        public DocumentTransactor(IRendererApiProvider rendererApiProvider) : base(rendererApiProvider)
        {
        }
    }

    // While mapping, each change of the mapped camera's CameraMatrix is written to the camera
    // instance's transform through a document transaction.
    public class CameraMapper : ICameraMapper
    {
        private readonly IDocumentTransactor documentTransactor;
        private ICameraDataModel camera;

        public CameraMapper(IDocumentTransactor documentTransactor)
        {
            this.documentTransactor = documentTransactor;
        }

        public string CameraName { get; private set; }

        public string CameraInstance { get; private set; }

        public bool IsMapping { get; private set; }

        public void MapCurrentCamera(string cameraName, IAnimationCurrents currents, ITransactionApi transaction, bool mapOnce)
        {
            CameraName = cameraName;
            CameraInstance = cameraName + "_instance";
            camera = currents.CurrentCamera;
            transaction.DeclareCamera(CameraName, new Camera());
            transaction.DeclareInstance(CameraInstance, new Instance { Attached = CameraName });
            if (camera != null)
            {
                transaction.SetInstanceTransform(CameraInstance, new InstanceTransform { Transform = camera.CameraMatrix });
            }
        }

        public void StartMapping()
        {
            var notifying = camera as INotifyPropertyChanged;
            if (!IsMapping && notifying != null)
            {
                notifying.PropertyChanged += CameraPropertyChanged;
            }
            IsMapping = true;
        }

        public void CeaseMapping()
        {
            var notifying = camera as INotifyPropertyChanged;
            if (notifying != null)
            {
                notifying.PropertyChanged -= CameraPropertyChanged;
            }
            IsMapping = false;
        }

        private void CameraPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "CameraMatrix")
            {
                return;
            }
            using (var transaction = documentTransactor.PushTransaction())
            {
                transaction.SetInstanceTransform(CameraInstance, new InstanceTransform { Transform = camera.CameraMatrix });
            }
        }

        public void Destroy(ITransactionApi transaction)
        {
            transaction.Delete(CameraInstance);
            transaction.Delete(CameraName);
        }
    }

    public class EnvironmentMapper : IEnvironmentMapper
    {
        public string OptionsName { get; private set; }

        public string PhysicalSkyShader { get; private set; }

        public string ActiveEnvironmentShader { get; private set; }

        public TextureMapper TextureMapper { get; private set; }

        public bool IsMapping { get; private set; }

        public void MapCurrentBackground(string cameraName, string optionsName, IAnimationCurrents currents, ITransactionApi transaction)
        {
            OptionsName = optionsName;
            PhysicalSkyShader = cameraName + "_physical_sky";
            transaction.DeclareShader(PhysicalSkyShader, CreatePhysicalSkyShader());
            ActiveEnvironmentShader = PhysicalSkyShader;
            var options = new Options();
            options.AssignAttribute("environment_function", new Ref { Reference = ActiveEnvironmentShader });
            transaction.ModifyOptions(optionsName, options);
        }

        public Function CreatePhysicalSkyShader()
        {
            return new Function { FunctionDecl = "mdl::base::sun_and_sky(float,color)" };
        }

        public void StartMapping()
        {
            IsMapping = true;
        }

        public void CeaseMapping()
        {
            IsMapping = false;
        }

        public void Destroy(ITransactionApi transaction)
        {
            transaction.DeleteAttribute(OptionsName, "environment_function");
            transaction.Delete(PhysicalSkyShader);
        }
    }

    public class TextureMapper
    {
        public string ImageName { get; set; }

        public static Image BuildImage(IImage image, bool flipVertically, bool linearColorSpace)
        {
            var result = new Image
            {
                Width = image.Width,
                Height = image.Height,
                Pixels = image.PrimaryImageBuffer.PixelData
            };
            result.AssignAttribute("flip_vertically", flipVertically);
            result.AssignAttribute("linear", linearColorSpace);
            return result;
        }
    }

    // The cutting planes of the model set go into the options; the stand-in maps none.
    public class CuttingPlanesMapper : ICuttingPlanesMapper
    {
        public string OptionsName { get; private set; }

        public bool IsMapping { get; private set; }

        public void MapCurrentModelSet(string optionsName, IAnimationCurrents currents, ITransactionApi transaction)
        {
            OptionsName = optionsName;
            var options = new Options();
            options.AssignAttribute("cutting_planes", new string[0]);
            transaction.ModifyOptions(optionsName, options);
        }

        public void StartMapping()
        {
            IsMapping = true;
        }

        public void CeaseMapping()
        {
            IsMapping = false;
        }

        public void Destroy(ITransactionApi transaction)
        {
            transaction.DeleteAttribute(OptionsName, "cutting_planes");
        }
    }

    public class MaterialMapUpdater : IMaterialMapUpdater
    {
        private static int materialCount;

        public string MaterialName { get; private set; }

        public void Initialize(IInventoryMaterialDataModel material, string instanceName, bool mapTextures, ITransactionApi transaction, bool useDefaultMaterial, bool forceDeclare = false, string materialName = null)
        {
            MaterialName = materialName ?? "material_" + Interlocked.Increment(ref materialCount);
            var shader = new Function { FunctionDecl = "mdl::base::default_material()" };
            if (!useDefaultMaterial && material != null)
            {
                shader.AssignAttribute("source", material);
            }
            transaction.DeclareShader(MaterialName, shader);
        }

        public void Destroy(ITransactionApi transaction)
        {
            transaction.Delete(MaterialName);
        }
    }
}
