// Stand-in for the host thumbnail and view model contracts: thumbnail builders and queues, the project thumbnail builder, the viewport and data model view models.
using System.Windows.Media.Imaging;
using Daldarix.Common.DataModel.DataModels;
using Daldarix.Common.Interfaces.Progress;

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

    // WPF bitmaps cannot be made here; there is no project thumbnail.
    public class ProjectThumbnailBuilder : IProjectThumbnailBuilder
    {
        public BitmapSource BuildProjectFileThumbnail(global::System.Windows.Size size, IProgressState progressState)
        {
            return null;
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
