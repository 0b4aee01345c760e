// Stand-in for the host thumbnail and view model contracts: thumbnail builders and queues, the project thumbnail builder, the viewport and data model view models.
using System.Windows.Media.Imaging;
using Daldarix.Common.DataModel.Currents;
using Daldarix.Common.DataModel.DataModels;
using Daldarix.Common.DataModel.Interfaces;
using Daldarix.Common.Interfaces.Progress;
using Daldarix.UDrive.ProjectDrawing.Interfaces;

namespace Daldarix.Common.Interfaces.Thumbnail
{
    public interface IThumbnailBuilder<T>
    {
        BitmapSource BuildThumbnail(T dataModel, IProgressState progressState);
    }

    public interface IThumbnailQueue<T>
    {
    }

    public interface IProjectThumbnailBuilder
    {
        BitmapSource BuildProjectFileThumbnail(global::System.Windows.Size size, IProgressState progressState);
    }

    // The project file's thumbnail: the current camera's view, drawn as the engine draws camera thumbnails.
    public class ProjectThumbnailBuilder : IProjectThumbnailBuilder
    {
        private readonly IProjectDrawingManager projectDrawingManager;
        private readonly IAnimationCurrents currents;
        private readonly IAnimationAssetAccessor assetAccessor;

        public ProjectThumbnailBuilder(IProjectDrawingManager projectDrawingManager, IAnimationCurrents currents, IAnimationAssetAccessor assetAccessor)
        {
            this.projectDrawingManager = projectDrawingManager;
            this.currents = currents;
            this.assetAccessor = assetAccessor;
        }

        public BitmapSource BuildProjectFileThumbnail(global::System.Windows.Size size, IProgressState progressState)
        {
            return projectDrawingManager.DrawCameraThumbnail(currents.CurrentCamera, assetAccessor, size, currents, progressState);
        }
    }
}

namespace Daldarix.Common.Interfaces
{
    public interface IThumbnailRenderer
    {
    }
}

namespace Daldarix.Common.Interfaces.ViewModels
{
    using Daldarix.Common.Interfaces.System;

    public interface IViewportViewModel
    {
        DisplayMethodEnum DisplayMethod { get; }
    }

    public class ViewportViewModel : IViewportViewModel
    {
        public DisplayMethodEnum DisplayMethod { get; set; }
    }
}

namespace Daldarix.Common.DataModel.ViewModels
{
    public interface IBaseDataModelViewModel
    {
        IBaseDataModel BaseDataModel { get; }
        BitmapSource Thumbnail { get; set; }
    }
}
