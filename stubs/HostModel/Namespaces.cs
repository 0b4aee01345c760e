// Stand-in for the host data model and service namespaces that src/ only imports. A namespace exists in the
// stubs assembly only if it holds a type, so each gets one internal marker type.
namespace Daldarix.Common.DataModel.Callbacks { internal static class NamespaceMarker { } }
namespace Daldarix.Common.DataModel.Collections { internal static class NamespaceMarker { } }
namespace Daldarix.Common.DataModel.DataModels.Interfaces { internal static class NamespaceMarker { } }
namespace Daldarix.Common.DataModel.DataTypes { internal static class NamespaceMarker { } }
namespace Daldarix.Common.Project.Base { internal static class NamespaceMarker { } }
namespace Daldarix.Common.Interfaces.Asset { internal static class NamespaceMarker { } }
namespace Daldarix.Common.Interfaces.Base { internal static class NamespaceMarker { } }
namespace Daldarix.Common.Interfaces.Selection { internal static class NamespaceMarker { } }
