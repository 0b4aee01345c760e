// Stand-in for host namespaces that the module only imports: a namespace needs a type to exist in the stub assembly, so each gets an internal marker.

namespace Daldarix.Common.Base.Logging
{
    internal static class NamespaceMarker
    {
    }
}

namespace Daldarix.Common.Base.Exceptions
{
    internal static class NamespaceMarker
    {
    }
}

namespace Daldarix.Common.Base.Extensions
{
    internal static class NamespaceMarker
    {
    }
}

namespace Daldarix.Common.Base.Communication.Exceptions
{
    internal static class NamespaceMarker
    {
    }
}

namespace Microsoft.Practices.ObjectBuilder2
{
    internal static class NamespaceMarker
    {
    }
}
