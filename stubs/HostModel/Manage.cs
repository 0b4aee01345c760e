// Stand-in for the host data model management: asset acquisition and accessors, model helpers (world bounding boxes), project cleaning, video texture references and document helpers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Daldarix.Common.Base.GeometryMath;
using Daldarix.Common.DataModel.Currents;
using Daldarix.Common.DataModel.DataModels;
using Daldarix.Common.DataModel.DataProvider;
using Daldarix.Common.DataModel.Interfaces;
using Daldarix.Common.Interfaces.Progress;
using Daldarix.Common.Project.Nodes;

namespace Daldarix.Common.DataModel.Interfaces
{
    public interface IAssetAcquisitionStrategy
    {
    }

    public interface IProjectAssetAcquisitionManager
    {
        void AcquireRelevantAssets(IBaseDataModel dataModel, bool forceReload, IAssetAcquisitionStrategy strategy, IProgressState progressState);
        void AcquireRelevantAssets(IProjectCurrents currents, bool forceReload, IProgressState progressState);
    }

    public interface IAssetAccessor
    {
    }

    public interface IAnimationAssetAccessor : IAssetAccessor
    {
    }

    public interface IModelHelpers
    {
        AxisAlignedBoundingBox GetModelInstanceWorldSpaceBoundingBox(IModelInstanceDataModel modelInstance);
    }
}

namespace Daldarix.Common.DataModel.Asset
{
    // The asset store is the folder holding the project's asset files (e.g. <guid>.ies).
    public class ProjectAssetAccessor : IAssetAccessor
    {
        private readonly string assetStorePath;

        public ProjectAssetAccessor(string assetStorePath)
        {
            this.assetStorePath = assetStorePath;
        }

        public string GetAssetStorePath()
        {
            return assetStorePath;
        }
    }

    public class AnimationAssetAccessor : ProjectAssetAccessor, IAnimationAssetAccessor
    {
        public AnimationAssetAccessor(string assetStorePath) : base(assetStorePath)
        {
        }
    }
}

namespace Daldarix.Common.DataModel.Manage
{
    // Assets are loaded by the host ahead of time; this records what was asked for.
    public class ProjectAssetAcquisitionManager : IProjectAssetAcquisitionManager
    {
        public IList<object> Requests { get; } = new List<object>();

        public void AcquireRelevantAssets(IBaseDataModel dataModel, bool forceReload, IAssetAcquisitionStrategy strategy, IProgressState progressState)
        {
            Requests.Add(dataModel);
        }

        public void AcquireRelevantAssets(IProjectCurrents currents, bool forceReload, IProgressState progressState)
        {
            Requests.Add(currents);
        }
    }

    public class ModelHelpers : IModelHelpers
    {
        private readonly IProjectPackageDataStoreProvider dataStoreProvider;

        public ModelHelpers(IProjectPackageDataStoreProvider dataStoreProvider)
        {
            this.dataStoreProvider = dataStoreProvider;
        }

        // The box around every mesh vertex of the model's parts, moved by the part and then the model transform.
        // A model without meshes gives an inverted box.
        public AxisAlignedBoundingBox GetModelInstanceWorldSpaceBoundingBox(IModelInstanceDataModel modelInstance)
        {
            var box = new AxisAlignedBoundingBox();
            box.SetAccumulationStartValues();
            var store = dataStoreProvider.ProjectDataStore.AssetWrapperStore;
            foreach (var part in modelInstance.Parts)
            {
                if (part.InventoryPart == null)
                {
                    continue;
                }
                var meshWrapper = store.GetValue(part.InventoryPart) as Daldarix.Common.Graphics.Material.IMeshWrapper;
                if (meshWrapper == null || meshWrapper.Mesh == null)
                {
                    continue;
                }
                foreach (var vertex in meshWrapper.Mesh.Vertices)
                {
                    box.Union(modelInstance.Transform.Transform(part.Transform.Transform(vertex)));
                }
            }
            return box;
        }
    }

    public static class ProjectCleaner
    {
        // Drops the asset wrappers of inventory parts, materials and textures the project's inventory no longer holds.
        public static void RemoveUnreferencedItemsFromAssetWrapperDataStore(ProjectDataStore dataStore, IProjectDataModel project)
        {
            var inventory = project.Inventory;
            var unreferenced = dataStore.AssetWrapperStore.Keys.Where(key =>
                (key is IInventoryPartDataModel && !inventory.Parts.Contains((IInventoryPartDataModel)key))
                || (key is IInventoryMaterialDataModel && !inventory.Materials.Contains((IInventoryMaterialDataModel)key))
                || (key is IInventoryTextureDataModel && !inventory.Textures.Contains((IInventoryTextureDataModel)key))).ToList();
            foreach (var key in unreferenced)
            {
                dataStore.AssetWrapperStore.Remove(key);
            }
        }
    }

    public class VideoTextureRefManager
    {
        // Removes the item from the owner's collection property of that name (e.g. "Textures").
        public void RemoveReference(IBaseDataModel owner, string collectionName, IBaseDataModel item)
        {
            var collection = owner.GetType().GetProperty(collectionName).GetValue(owner) as IList;
            collection.Remove(item);
        }
    }
}

namespace Daldarix.Common.DataModel.Project
{
    public interface IProjectDocumentHelpers
    {
        IInventoryTextureDataModel BuildVideoFrameTexture(InventoryTextureNode textureNode);
        IInventoryTextureDataModel BuildTexturefromPixelDataModel(Daldarix.Exchange.Imaging.Types.Image image, string name, bool addToInventory);
    }

    public class ProjectDocumentHelpers : IProjectDocumentHelpers
    {
        private readonly IDataProvider dataProvider;
        private readonly IProjectPackageDataStoreProvider dataStoreProvider;

        public ProjectDocumentHelpers(IDataProvider dataProvider, IProjectPackageDataStoreProvider dataStoreProvider)
        {
            this.dataProvider = dataProvider;
            this.dataStoreProvider = dataStoreProvider;
        }

        // A node that was never built from a texture (empty Guid) is a placeholder and gives null.
        public IInventoryTextureDataModel BuildVideoFrameTexture(InventoryTextureNode textureNode)
        {
            if (textureNode == null || textureNode.Guid == Guid.Empty)
            {
                return null;
            }
            return new InventoryTextureDataModel
            {
                Guid = textureNode.Guid,
                Name = textureNode.Name,
                Active = textureNode.Active,
                BumpMapTexture = textureNode.BumpMapTexture,
                AssetHandle = textureNode.TextureConstructionInfo.ImageHandle,
                TextureSettings = textureNode.TextureConstructionInfo.TextureSettings,
                TextureOperations = textureNode.TextureConstructionInfo.TextureOperations
            };
        }

        // A new texture holding the image: its asset handle is a new image handle, the image is stored as its texture wrapper.
        public IInventoryTextureDataModel BuildTexturefromPixelDataModel(Daldarix.Exchange.Imaging.Types.Image image, string name, bool addToInventory)
        {
            var texture = new InventoryTextureDataModel
            {
                Name = name,
                AssetHandle = new Daldarix.Common.Asset.Asset.ImageHandle()
            };
            dataStoreProvider.ProjectDataStore.AssetWrapperStore.SetValue(texture, new Daldarix.Common.Asset.Direct3DWrapper.TextureWrapper(image));
            if (addToInventory)
            {
                dataProvider.Project.Inventory.Textures.Add(texture);
            }
            return texture;
        }
    }
}

namespace Daldarix.Common.Project.Nodes
{
    // A texture as stored in a project file.
    public class InventoryTextureNode
    {
        public bool Active { get; set; }
        public string Name { get; set; }
        public Guid Guid { get; set; }
        public bool BumpMapTexture { get; set; }
        public Daldarix.Common.Asset.Asset.TextureConstructionInfo TextureConstructionInfo { get; set; } = new Daldarix.Common.Asset.Asset.TextureConstructionInfo();
    }
}
