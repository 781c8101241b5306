// Stand-in for the maker's TwinCAT.IoT.Definition library (not served): interfaces, delegates and
// constants only, with the members read off the implementing classes (032, 038, 039, 003, 014) and their callers.
// Files of 009, 020, 027, 028, 037 and 041 import these namespaces but use none of their types;
// an internal marker makes each namespace exist.
namespace TwinCAT.IoT.Definition.Client { internal static class NamespaceMarker { } }
namespace TwinCAT.IoT.Definition.Commands { internal static class NamespaceMarker { } }
namespace TwinCAT.IoT.Definition.Helper { internal static class NamespaceMarker { } }
namespace TwinCAT.IoT.Definition.Interop { internal static class NamespaceMarker { } }
namespace TwinCAT.IoT.Definition.Interop.Enum { internal static class NamespaceMarker { } }
namespace TwinCAT.IoT.Definition.Interop.SubscriptionManager.Components { internal static class NamespaceMarker { } }
namespace TwinCAT.IoT.Definition.StreamService { internal static class NamespaceMarker { } }
