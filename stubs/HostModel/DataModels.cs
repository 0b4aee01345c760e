// Stand-in for the host project data model: base data model, project, inventory (parts, materials, textures), model sets, models, parts and scenes.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Daldarix.Common.Base.Types;

namespace Daldarix.Common.DataModel.DataModels
{
    public interface IBaseDataModel
    {
        Guid Guid { get; }
        string Name { get; }
    }

    public abstract class BaseDataModel : IBaseDataModel, INotifyPropertyChanged
    {
        private Guid guid = Guid.NewGuid();
        private string name;

        public event PropertyChangedEventHandler PropertyChanged;

        public Guid Guid
        {
            get { return guid; }
            set { Set(ref guid, value); }
        }

        public string Name
        {
            get { return name; }
            set { Set(ref name, value); }
        }

        // Raises PropertyChanged only when the value actually changes.
        protected void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return;
            }
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public interface IProjectDataModel : IBaseDataModel, INotifyPropertyChanged
    {
        IInventoryDataModel Inventory { get; }
        bool EnableCausticSampling { get; }
        bool EnableArchitecturalSampling { get; }
        bool EnableRefractBackplate { get; }
    }

    public class ProjectDataModel : BaseDataModel, IProjectDataModel
    {
        private IInventoryDataModel inventory = new InventoryDataModel();
        private bool enableCausticSampling;
        private bool enableArchitecturalSampling;
        private bool enableRefractBackplate;

        public IInventoryDataModel Inventory
        {
            get { return inventory; }
            set { Set(ref inventory, value); }
        }

        public bool EnableCausticSampling
        {
            get { return enableCausticSampling; }
            set { Set(ref enableCausticSampling, value); }
        }

        public bool EnableArchitecturalSampling
        {
            get { return enableArchitecturalSampling; }
            set { Set(ref enableArchitecturalSampling, value); }
        }

        public bool EnableRefractBackplate
        {
            get { return enableRefractBackplate; }
            set { Set(ref enableRefractBackplate, value); }
        }
    }

    public interface IInventoryDataModel : IBaseDataModel
    {
        IList<IInventoryPartDataModel> Parts { get; }
        IList<IInventoryMaterialDataModel> Materials { get; }
        IList<IInventoryTextureDataModel> Textures { get; }
    }

    public class InventoryDataModel : BaseDataModel, IInventoryDataModel
    {
        public IList<IInventoryPartDataModel> Parts { get; } = new List<IInventoryPartDataModel>();
        public IList<IInventoryMaterialDataModel> Materials { get; } = new List<IInventoryMaterialDataModel>();
        public IList<IInventoryTextureDataModel> Textures { get; } = new List<IInventoryTextureDataModel>();
    }

    // The geometry of a part; its mesh is the asset wrapper stored under this data model.
    public interface IInventoryPartDataModel : IBaseDataModel
    {
    }

    public class InventoryPartDataModel : BaseDataModel, IInventoryPartDataModel
    {
    }

    public interface IModelSetDataModel : IBaseDataModel
    {
        IList<IModelInstanceDataModel> Models { get; }
    }

    public class ModelSetDataModel : BaseDataModel, IModelSetDataModel
    {
        public IList<IModelInstanceDataModel> Models { get; } = new List<IModelInstanceDataModel>();
    }

    public interface ISceneDataModel : IBaseDataModel
    {
        IList<IModelInstanceDataModel> Props { get; }
    }

    public class SceneDataModel : BaseDataModel, ISceneDataModel
    {
        public IList<IModelInstanceDataModel> Props { get; } = new List<IModelInstanceDataModel>();
    }

    // Parts lists every part of the model (children included); Transform places the model in the world.
    public interface IModelInstanceDataModel : IBaseDataModel
    {
        IList<IPartInstanceDataModel> Parts { get; }
        Matrix34 Transform { get; }
    }

    public class ModelDataModel : BaseDataModel, IModelInstanceDataModel
    {
        private Matrix34 transform = Matrix34.Identity;

        public IList<IPartInstanceDataModel> Parts { get; } = new List<IPartInstanceDataModel>();

        public Matrix34 Transform
        {
            get { return transform; }
            set { Set(ref transform, value); }
        }
    }

    // Transform places the part in its model's space; Children are the parts below it.
    public interface IPartInstanceDataModel : IBaseDataModel
    {
        IInventoryPartDataModel InventoryPart { get; }
        IInventoryMaterialDataModel Material { get; }
        Matrix34 Transform { get; }
        IList<IPartInstanceDataModel> Children { get; }
        IEnumerable<IPartInstanceDataModel> FindAllRecursiveChildPartsAndSelf();
    }

    public class PartDataModel : BaseDataModel, IPartInstanceDataModel
    {
        private IInventoryPartDataModel inventoryPart;
        private IInventoryMaterialDataModel material;
        private Matrix34 transform = Matrix34.Identity;

        public IInventoryPartDataModel InventoryPart
        {
            get { return inventoryPart; }
            set { Set(ref inventoryPart, value); }
        }

        public IInventoryMaterialDataModel Material
        {
            get { return material; }
            set { Set(ref material, value); }
        }

        public Matrix34 Transform
        {
            get { return transform; }
            set { Set(ref transform, value); }
        }

        public IList<IPartInstanceDataModel> Children { get; } = new List<IPartInstanceDataModel>();

        // This part first, then its children depth first.
        public IEnumerable<IPartInstanceDataModel> FindAllRecursiveChildPartsAndSelf()
        {
            var result = new List<IPartInstanceDataModel> { this };
            foreach (var child in Children)
            {
                result.AddRange(child.FindAllRecursiveChildPartsAndSelf());
            }
            return result;
        }
    }
}
