/*
 * Declares a context with one member, a raster project drawing controller, carrying the same two
 * Provides attributes as the RenderDrawingController member of IRenderViewContext.
 */
using Daldarix.ObjectPanarchy.Panarchy.Attributes;
using System.Reflection;

namespace Daldarix.Raytrace.Drawing.Viewer.Contexts
{
    [Obfuscation(Exclude = true)]
    public interface IRasterViewContext
    {
        [Provides(typeof(Daldarix.UDrive.ProjectDrawing.Controls.IProjectViewDrawingControllerSettings))]
        [Provides(typeof(Daldarix.UDrive.Drawing.Interfaces.IDrawController))]
        Drawing.RasterProjectDrawingController RenderDrawingController { get; }
    }
}
