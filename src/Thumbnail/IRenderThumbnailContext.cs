/*
 * Declares a hierarchical context exposing thumbnail services for data models, materials and IES
 * profiles; every property is tagged with an Implementation attribute naming a concrete type.
 */
using Daldarix.Common.DataModel.DataModels;
using Daldarix.Common.Interfaces.Thumbnail;
using Daldarix.ObjectPanarchy.Panarchy;
using Daldarix.ObjectPanarchy.Panarchy.Attributes;
using System.Reflection;

namespace Daldarix.Raytrace.Drawing.Viewer.Thumbnail
{
  [Obfuscation(Exclude = true)]
  public interface IRenderThumbnailContext : IHierarchicalContext
  {
    #region Singletons, Queues
    /// <summary>
    /// Queue and builder are both typed over IBaseDataModel.
    /// </summary>
    [Implementation(typeof(NodeThumbnailQueue))]
    IThumbnailQueue<IBaseDataModel> NodeThumbnailQueue { get; }
    #endregion Singletons, Queues

    [Implementation(typeof(DataModelThumbnailBuilder))]
    IThumbnailBuilder<IBaseDataModel> NodeThumbnailBuilder { get; } 
    /// <summary>
    /// Both renderer properties are typed as concrete classes, not interfaces.
    /// </summary>
    [Implementation(typeof(MaterialThumbnailRenderer))]
    MaterialThumbnailRenderer MaterialThumbnailRenderer { get; }
    [Implementation(typeof(IesProfileThumbnailRenderer))]
    IesProfileThumbnailRenderer IesThumbnailRenderer { get; }
  }
}
