// Stand-in for the host data providers and data stores: the loaded project, the animation/document mapping, asset wrappers and thumbnails per data model.
using System.Collections.Generic;
using System.ComponentModel;
using Daldarix.Common.DataModel.DataModels;
using Daldarix.Common.DataModel.Thumbnail;

namespace Daldarix.Common.DataModel.DataProvider
{
    public interface IDataProvider : INotifyPropertyChanged
    {
        IProjectDataModel Project { get; }
    }

    public class DataProvider : IDataProvider
    {
        private IProjectDataModel project;

        public DataProvider(IProjectDataModel project)
        {
            this.project = project;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public IProjectDataModel Project
        {
            get { return project; }
            set
            {
                if (project != value)
                {
                    project = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Project"));
                }
            }
        }
    }

    public interface IAnimationDataProvider
    {
        T GetMappedDataModelAnimationToDocument<T>(T animationDataModel) where T : class;
        T GetMappedDataModelDocumentToAnimation<T>(T documentDataModel) where T : class;
    }

    // Maps animation data models to document ones and back; a data model without a mapping maps to itself.
    public class AnimationDataProvider : IAnimationDataProvider
    {
        private readonly Dictionary<object, object> animationToDocument = new Dictionary<object, object>();
        private readonly Dictionary<object, object> documentToAnimation = new Dictionary<object, object>();

        public void AddMapping(IBaseDataModel animationDataModel, IBaseDataModel documentDataModel)
        {
            animationToDocument[animationDataModel] = documentDataModel;
            documentToAnimation[documentDataModel] = animationDataModel;
        }

        public T GetMappedDataModelAnimationToDocument<T>(T animationDataModel) where T : class
        {
            return Map(animationToDocument, animationDataModel);
        }

        public T GetMappedDataModelDocumentToAnimation<T>(T documentDataModel) where T : class
        {
            return Map(documentToAnimation, documentDataModel);
        }

        private static T Map<T>(Dictionary<object, object> mapping, T dataModel) where T : class
        {
            object mapped;
            if (dataModel != null && mapping.TryGetValue(dataModel, out mapped) && mapped is T)
            {
                return (T)mapped;
            }
            return dataModel;
        }
    }

    // Asset wrappers (mesh and texture wrappers of the engine) per data model.
    public class AssetWrapperStore
    {
        private readonly Dictionary<IBaseDataModel, object> wrappers = new Dictionary<IBaseDataModel, object>();

        public IEnumerable<IBaseDataModel> Keys
        {
            get { return wrappers.Keys; }
        }

        public bool ContainsKey(IBaseDataModel dataModel)
        {
            return wrappers.ContainsKey(dataModel);
        }

        public object GetValue(IBaseDataModel dataModel)
        {
            object wrapper;
            return wrappers.TryGetValue(dataModel, out wrapper) ? wrapper : null;
        }

        public void SetValue(IBaseDataModel dataModel, object wrapper)
        {
            wrappers[dataModel] = wrapper;
        }

        public bool Remove(IBaseDataModel dataModel)
        {
            return wrappers.Remove(dataModel);
        }
    }

    public class ProjectDataStore
    {
        public AssetWrapperStore AssetWrapperStore { get; } = new AssetWrapperStore();
        public ThumbnailStore ThumbnailStore { get; set; } = new ThumbnailStore();
    }

    public interface IProjectPackageDataStoreProvider
    {
        ProjectDataStore ProjectDataStore { get; }
    }

    public class ProjectPackageDataStoreProvider : IProjectPackageDataStoreProvider
    {
        public ProjectDataStore ProjectDataStore { get; set; } = new ProjectDataStore();
    }

    public interface IUndoRedoDataProvider
    {
        IProjectDataModel Project { get; }
        ProjectDataStore ProjectDataStore { get; }
    }

    public class UndoRedoDataProvider : IUndoRedoDataProvider
    {
        private readonly IDataProvider dataProvider;
        private readonly IProjectPackageDataStoreProvider dataStoreProvider;

        public UndoRedoDataProvider(IDataProvider dataProvider, IProjectPackageDataStoreProvider dataStoreProvider)
        {
            this.dataProvider = dataProvider;
            this.dataStoreProvider = dataStoreProvider;
        }

        public IProjectDataModel Project
        {
            get { return dataProvider.Project; }
        }

        public ProjectDataStore ProjectDataStore
        {
            get { return dataStoreProvider.ProjectDataStore; }
        }
    }
}

namespace Daldarix.Common.DataModel.Thumbnail
{
    // Thumbnails (WPF BitmapSource) per data model; kept as object so the store itself loads without WPF.
    public class ThumbnailStore
    {
        private readonly Dictionary<IBaseDataModel, object> thumbnails = new Dictionary<IBaseDataModel, object>();

        public bool ContainsKey(IBaseDataModel dataModel)
        {
            return thumbnails.ContainsKey(dataModel);
        }

        public System.Windows.Media.Imaging.BitmapSource GetValue(IBaseDataModel dataModel)
        {
            object thumbnail;
            return thumbnails.TryGetValue(dataModel, out thumbnail) ? (System.Windows.Media.Imaging.BitmapSource)thumbnail : null;
        }

        public void UpdateValue(IBaseDataModel dataModel, System.Windows.Media.Imaging.BitmapSource thumbnail)
        {
            thumbnails[dataModel] = thumbnail;
        }
    }
}
