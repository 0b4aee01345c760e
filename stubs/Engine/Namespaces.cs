// Stand-in for the engine namespaces that src/ only imports: an empty namespace is not emitted into the
// assembly, so each gets an internal marker type to make the using compile.

namespace Daldarix.Common.Asset
{
    internal static class NamespaceMarker
    {
    }
}

namespace Daldarix.Common.Drawing
{
    internal static class NamespaceMarker
    {
    }
}

namespace Daldarix.Common.Graphics.Interfaces.Asset
{
    internal static class NamespaceMarker
    {
    }
}

namespace Daldarix.Common.Graphics.Material.MaterialDescription
{
    internal static class NamespaceMarker
    {
    }
}

namespace Daldarix.Common.Interfaces.Drawing
{
    internal static class NamespaceMarker
    {
    }
}

namespace Daldarix.Common.Interfaces.UDrive
{
    internal static class NamespaceMarker
    {
    }
}

namespace Daldarix.Common.Interfaces.UDrive.Drawing
{
    internal static class NamespaceMarker
    {
    }
}

namespace Daldarix.Common.Interfaces.UDrive.Presentation.Rendering
{
    internal static class NamespaceMarker
    {
    }
}

namespace Daldarix.UDrive.Drawing
{
    internal static class NamespaceMarker
    {
    }
}

namespace Daldarix.UDrive.Drawing.WPF
{
    internal static class NamespaceMarker
    {
    }
}

namespace Daldarix.UDrive.Manipulate.StraightLineDragging
{
    internal static class NamespaceMarker
    {
    }
}

namespace Interfaces.Viewer
{
    public interface IRenderDisplayDrawingStrategy
    {
    }
}
