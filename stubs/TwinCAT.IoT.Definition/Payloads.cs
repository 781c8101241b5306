// Stand-in for the maker's TwinCAT.IoT.Definition library (not served): interfaces, delegates and
// constants only, with the members read off the implementing classes (032, 038, 039, 003, 014) and their callers.
using System;
using System.Collections.Generic;

namespace TwinCAT.IoT.Definition
{
    public delegate void IoTStreamDescHandler(object sender, ITcIoTStreamDescEventArgs e);
    public delegate void IoTDeviceDescHandler(object sender, ITcIoTDeviceDescEventArgs e);
    public delegate void IoTJsonHandler(object sender, ITcIoTJsonEventArgs e);
    public delegate void IoTSymbolsHandler(object sender, ITcIoTSymbolsEventArgs e);

    public interface ITcIoTStreamDescEventArgs : ITcIoTNotificationEventArgs
    {
        ITcIoTStream_Desc Description { get; }
    }

    public interface ITcIoTDeviceDescEventArgs : ITcIoTNotificationEventArgs
    {
        ITcIoTDevice_Desc Description { get; }
    }

    public interface ITcIoTJsonEventArgs : ITcIoTNotificationEventArgs
    {
        string Json { get; }
    }

    public interface ITcIoTSymbolsEventArgs : ITcIoTNotificationEventArgs
    {
        ITcIoTStream_Symbols SymbolInfo { get; }
    }

    /// <summary>A payload sent as JSON (003 and 039 JsonPayload).</summary>
    public interface IJsonPayload : IDisposable
    {
        string JsonString { get; }
        IDictionary<string, object> AdditionalKeys { get; set; }
        byte[] RawData { get; }
        byte[] ToRawData();
    }

    /// <summary>Description of a data stream (039 TcIoTStream_Desc).</summary>
    public interface ITcIoTStream_Desc : IJsonPayload
    {
        string Source { get; set; }
        Guid Layout { get; set; }
        uint CycleTime { get; set; }
        uint CycleTimeNS { get; set; }
        uint DataSize { get; set; }
        Guid SystemID { get; set; }
        bool IsEvtBsdStream { get; set; }
        double UtcTimeOffs { get; set; }
    }

    public interface ITcIoTStream_Desc2 : ITcIoTStream_Desc
    {
        string StreamType { get; set; }
        List<string> Tags { get; set; }
        Dictionary<string, string> MetaData { get; set; }
        Dictionary<string, string> LoggerProps { get; set; }
        Dictionary<string, string> StreamProps { get; set; }
    }

    /// <summary>Description of a device (039 TcIoTDevice_Desc).</summary>
    public interface ITcIoTDevice_Desc : IJsonPayload
    {
        DateTime Timestamp { get; set; }
        bool Online { get; set; }
        string Name { get; set; }
        string Version { get; set; }
        IGeoData Location { get; set; }
        string SystemIDAlias { get; set; }
        IDeviceInfo DeviceInfo { get; set; }
        Dictionary<string, string> MetaData { get; set; }
        Dictionary<string, string> DeviceProps { get; set; }
    }

    public interface IGeoData : IJsonPayload
    {
        string Address { get; set; }
        string Latitude { get; set; }
        string Longitude { get; set; }
        double DD_Latitude { get; }
        double DD_Longitude { get; }
    }

    public interface IDeviceInfo : IJsonPayload
    {
        string TwinCATVersion { get; set; }
        string DeviceName { get; set; }
        string Hostname { get; set; }
    }

    /// <summary>Symbol information of a stream (039 TcIoTStream_Symbols).</summary>
    public interface ITcIoTStream_Symbols : IDisposable
    {
        ITcIoTSymbolStream SymbolStream { get; }
        ITcIoTSymbolCollection Symbols { get; }
        int DataSize { get; }
        byte[] RawData { get; }
    }

    /// <summary>Binary symbol table (039 TcIoTSymbolStream).</summary>
    public interface ITcIoTSymbolStream
    {
        ISymbolStreamHeader Header { get; }
        Guid CreateLayout();
        byte[] GetRawBuffer();
    }

    public interface ISymbolStreamHeader
    {
        byte MajorVersion { get; }
        byte MinorVersion { get; }
        ushort HeadSize { get; }
        uint Symbols { get; }
        uint SymbolSize { get; }
        uint DataTypes { get; }
        uint DataTypeSize { get; }
        uint UsedDynamicSymbols { get; }
        uint CodePage { get; }
        uint Flags { get; }
        uint Reserved1 { get; }
        uint Reserved2 { get; }
        uint Reserved3 { get; }
        uint Reserved4 { get; }
        Guid Hash { get; }
        byte[] GetSymbolHeaderBytes();
    }

    public interface ITcIoTSymbolCollection
    {
        ITcIoTSymbol FindSymbol(string symbolName, bool isShortSymbolName);
    }

    public interface ITcIoTSymbol
    {
        int Size { get; }
        uint Offset { get; }
        string Name { get; }
        string DataType { get; }
        uint IOffset { get; }
        int BitSize { get; }
    }
}
