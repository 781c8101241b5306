// TcIoTFileWriter and TcIoTEventBasedFileWriter import these namespaces of 039 but use none of
// their types; an internal marker makes each namespace exist.
namespace TwinCAT.IoT.Communication.Processor { internal static class NamespaceMarker { } }
namespace TwinCAT.IoT.Communication.Launcher { internal static class NamespaceMarker { } }
