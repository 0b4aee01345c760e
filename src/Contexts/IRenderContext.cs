/*
 * Declares a context exposing the render drawing toolkit, whose Implementation attribute names
 * RenderDrawingToolkit as the concrete class.
 */
using Daldarix.ObjectPanarchy.Panarchy.Attributes;
using Daldarix.Raytrace.Drawing.Viewer.Drawing;
using System.Reflection;

namespace Daldarix.Raytrace.Drawing.Viewer.Contexts
{
    [Obfuscation(Exclude = true)]
    public interface IRenderContext
    {
        [Implementation(typeof(Drawing.RenderDrawingToolkit))]
        IRenderDrawingToolkit RenderDrawingToolkit { get; }
    }
}
