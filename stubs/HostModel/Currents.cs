// Stand-in for the host currents, selections, change notifications and project document: what is current, selected and changed in the data model.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using Daldarix.Common.DataModel.DataModels;

namespace Daldarix.Common.DataModel.Currents
{
    public interface IProjectCurrents
    {
        IModelSetDataModel CurrentModelSet { get; }
        ISceneDataModel CurrentScene { get; }
        ICameraDataModel CurrentCamera { get; }
        IBackgroundDataModel CurrentBackground { get; }
        event EventHandler CurrentsChanged;
    }

    public interface IAnimationCurrents : IProjectCurrents
    {
    }

    // Each change of a current raises CurrentsChanged.
    public class ProjectCurrents : IProjectCurrents
    {
        private IModelSetDataModel currentModelSet;
        private ISceneDataModel currentScene;
        private ICameraDataModel currentCamera;
        private IBackgroundDataModel currentBackground;

        public event EventHandler CurrentsChanged;

        public IModelSetDataModel CurrentModelSet
        {
            get { return currentModelSet; }
            set { currentModelSet = value; OnCurrentsChanged(); }
        }

        public ISceneDataModel CurrentScene
        {
            get { return currentScene; }
            set { currentScene = value; OnCurrentsChanged(); }
        }

        public ICameraDataModel CurrentCamera
        {
            get { return currentCamera; }
            set { currentCamera = value; OnCurrentsChanged(); }
        }

        public IBackgroundDataModel CurrentBackground
        {
            get { return currentBackground; }
            set { currentBackground = value; OnCurrentsChanged(); }
        }

        protected void OnCurrentsChanged()
        {
            CurrentsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public class AnimationCurrents : ProjectCurrents, IAnimationCurrents
    {
    }
}

namespace Daldarix.Common.DataModel.Selections
{
    public interface IAnimationSelections : IEnumerable<IBaseDataModel>
    {
        event EventHandler SelectionChanged;
    }

    // Each Add, Remove or Clear raises SelectionChanged.
    public class AnimationSelections : IAnimationSelections
    {
        private readonly List<IBaseDataModel> selected = new List<IBaseDataModel>();

        public event EventHandler SelectionChanged;

        public void Add(IBaseDataModel dataModel)
        {
            selected.Add(dataModel);
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }

        public void Remove(IBaseDataModel dataModel)
        {
            selected.Remove(dataModel);
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }

        public void Clear()
        {
            selected.Clear();
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }

        public IEnumerator<IBaseDataModel> GetEnumerator()
        {
            return selected.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}

namespace Daldarix.Common.DataModel.Manage
{
    public class DataModelPropertyChangedEventArgs : PropertyChangedEventArgs
    {
        public DataModelPropertyChangedEventArgs(IBaseDataModel dataModel, string propertyName) : base(propertyName)
        {
            DataModel = dataModel;
        }

        public IBaseDataModel DataModel { get; private set; }
    }

    // Referent is the data model now referenced; IsDataReference tells a data reference from a plain one.
    public class ReferenceAddedEventArgs : EventArgs
    {
        public bool IsDataReference { get; set; }
        public IBaseDataModel Referent { get; set; }
    }

    public class ReferenceRemovedEventArgs : EventArgs
    {
        public IBaseDataModel Referent { get; set; }
    }

    public interface IChanges
    {
        event EventHandler<ReferenceAddedEventArgs> ReferenceAdded;
        event EventHandler<ReferenceRemovedEventArgs> ReferenceRemoved;
        event EventHandler<DataModelPropertyChangedEventArgs> PropertyChanged;
    }

    public interface IAnimationChanges : IChanges
    {
    }

    // The host (or a test) reports changes through the Raise methods.
    public class Changes : IChanges
    {
        public event EventHandler<ReferenceAddedEventArgs> ReferenceAdded;
        public event EventHandler<ReferenceRemovedEventArgs> ReferenceRemoved;
        public event EventHandler<DataModelPropertyChangedEventArgs> PropertyChanged;

        public void RaiseReferenceAdded(IBaseDataModel referent, bool isDataReference)
        {
            ReferenceAdded?.Invoke(this, new ReferenceAddedEventArgs { Referent = referent, IsDataReference = isDataReference });
        }

        public void RaiseReferenceRemoved(IBaseDataModel referent)
        {
            ReferenceRemoved?.Invoke(this, new ReferenceRemovedEventArgs { Referent = referent });
        }

        public void RaisePropertyChanged(IBaseDataModel dataModel, string propertyName)
        {
            PropertyChanged?.Invoke(this, new DataModelPropertyChangedEventArgs(dataModel, propertyName));
        }
    }

    public class AnimationChanges : Changes, IAnimationChanges
    {
    }
}

namespace Daldarix.Common.DataModel.Project
{
    public interface IProjectDocument
    {
        event EventHandler Initialized;
    }

    public class ProjectDocument : IProjectDocument
    {
        public event EventHandler Initialized;

        public void Initialize()
        {
            Initialized?.Invoke(this, EventArgs.Empty);
        }
    }
}
