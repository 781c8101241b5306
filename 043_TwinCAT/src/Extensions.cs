/*
 * Declares shared enums, interfaces and fixed-layout structs across the TwinCAT namespaces, with
 * no method bodies or state of their own. Almost every enum member has an explicit number, so
 * casts, stored values and values compared against numbers read elsewhere depend on the number,
 * not the name. Several enums give one number more than one name, and some enums repeat another
 * enum's numbers: LicenseGroup matches IGRP_LICENSE, and LicenseSystemInfoOffset matches
 * IOFFS_LICENSE. A change to one of these needs the same change in its twin. The interfaces only
 * declare contracts. The Pack = 1 structs fix byte layouts for marshalling.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace TwinCAT
{
    /// <summary>
    /// Ads, AdsGetState and Default are all 4, so Default picks the same strategy as AdsGetState,
    /// and ToString on 4 may return any of these names. The type has no [Flags], although
    /// IPOrHostName (3) equals IP | HostName (1 | 2).
    /// </summary>
    public enum PingStrategy
    {
        None = 0,
        IP = 1,
        HostName = 2,
        IPOrHostName = 3,
        /// <summary>
        /// Obsolete marks only this name, so code that uses value 4 through AdsGetState or Default
        /// gets no warning.
        /// </summary>
        [Obsolete]
        Ads = 4,
        AdsGetState = 4,
        AdsTestConnection = 5,
        Default = 4,
        // The names the ping callers (PingStrategyExtension, the system service's PingCommand) use
        // for the same strategies: network pings by IP, host name or address text, ADS pings by
        // port state or device info (test connection).
        ICMP = IP,
        DNS = HostName,
        ICMP_DNS_Neighborhood = IPOrHostName,
        AdsPortState = AdsGetState,
        AdsDeviceInfo = AdsTestConnection,
        PING_IP = IP,
        PING_HOST = HostName,
        PING_NETID = IPOrHostName,
        ADS = AdsGetState,
        ADS_CMD = AdsTestConnection
    }

    /// <summary>
    /// All is int.MaxValue, not the union of the runtimes (1 | 2 | 3 | 4 is 7), so it is a separate
    /// marker and these values cannot be combined as bits.
    /// </summary>
    public enum PlcRuntime
    {
        Unknown = 0,
        Runtime1 = 1,
        Runtime2 = 2,
        Runtime3 = 3,
        Runtime4 = 4,
        All = int.MaxValue
    }

    /// <summary>
    /// The values run 0 to 6 with no gaps, so an uninitialised field of this type compares by Name.
    /// </summary>
    public enum RouteTargetCompareMode
    {
        Name = 0,
        NetId = 1,
        Address = 2,
        IP = 3,
        HostName = 4,
        TwinCATVersion = 5,
        OSVersion = 6
    }

    /// <summary>
    /// SortOrder starts with None = 0, so its Ascending is 1, while SortingDirection has no None
    /// and its Ascending is 0. A numeric cast turns SortOrder.Ascending (1) into
    /// SortingDirection.Descending (1).
    /// </summary>
    public enum SortOrder
    {
        None = 0,
        Ascending = 1,
        Descending = 2
    }

    public enum SortingDirection
    {
        Ascending = 0,
        Descending = 1
    }

    /// <summary>
    /// The numbers are explicit, none repeats, and they are not in declaration order, so each name
    /// maps to exactly one value. None = 0 is the default.
    /// </summary>
    public enum SupplementProductID
    {
        None = 0,
        OPC_Server = 332,
        OPC_Server_CE = 405,
        OPC_UA_Server = 425,
        OPC_UA_Server_CE = 328,
        PackAL = 998,
        PLC_Building_Automation = 678,
        PLC_Building_Automation_DALI = 611,
        PLC_Controller_Toolbox = 689,
        PLC_HMI = 234,
        PLC_HMI_CE = 377,
        PLC_HMI_Web = 460,
        PLC_Hydraulic_Positioning = 799,
        PLC_IEC_60870_5_101_Master = 893,
        PLC_IEC_60870_5_101_Slave = 668,
        PLC_IEC_60870_5_102_Master = 868,
        PLC_IEC_60870_5_103_Master = 511,
        PLC_IEC_60870_5_104_Master = 770,
        PLC_IEC_60870_5_104_Master_CE = 228,
        PLC_IEC_60870_5_104_Slave = 665,
        PLC_IEC_60870_5_104_Slave_CE = 762,
        PLC_M_Bus = 897,
        PLC_Modbus_RTU = 790,
        PLC_Motion_Control_XFC = 631,
        PLC_Remote_Synchronisation = 222,
        PLC_Serial_Comm_EnOcean = 732,
        PLC_Serial_Communication = 814,
        PLC_Serial_Comm_3964R_RK512 = 386,
        PLC_Temperature_Controller = 205,
        Profinet_IO_Controller_Master = 763,
        Profinet_IO_Device_Slave_CE = 922,
        Scope2 = 844,
        Simulation_Manager = 531,
        SMS_SMTP_Server = 296,
        SMS_SMTP_Server_CE = 231,
        TCP_IP_Server = 664,
        TCP_IP_Server_CE = 761,
        Valve_Diagram_Editor = 727,
        Virtual_Serial_COM_Driver = 367,
        XML_Data_Server = 735,
        XML_Data_Server_CE = 912,
        Management_Server = 647,
        XCAD_Interface = 123
    }

    /// <summary>
    /// The only member is 2, so default(Vendor), which is 0, has no name and Enum.IsDefined returns
    /// false for it.
    /// </summary>
    public enum Vendor
    {
        Privalix = 2
    }
}

namespace TwinCAT.Ads
{
    /// <summary>
    /// Unknown is 0 and Success is 5, so a zero or unset status means Unknown and never success. A
    /// success test has to compare with Success.
    /// </summary>
    public enum AdsPingStatus
    {
        Unknown = 0,
        Canceled = 1,
        NoRoute = 2,
        TimedOut = 3,
        DestinationUnreachable = 4,
        Success = 5,
        /// <summary>The target answered but refused the sender (ADS error DeviceAccessDenied).</summary>
        AmsAuthFailed = 6
    }

    public interface IAddressIndex
    {
        uint IndexGroup { get; }
        uint IndexOffset { get; }
    }

    public interface IAdsAddressInfo : IAddressIndex
    {
        int BitSize { get; }
        AmsAddress ImageBaseAddress { get; }
    }

    /// <summary>
    /// This interface declares the same BitSize and ImageBaseAddress as IAdsAddressInfo but
    /// addresses a symbol by instance path instead of index group and offset. A class implementing
    /// both can meet each pair with one public property unless it implements them explicitly.
    /// </summary>
    public interface ISymbolicAddressInfo : ISymbolicInstancePath
    {
        int BitSize { get; }
        TwinCAT.Utilities.DataTypes.TypeInfo DataTypeInfo { get; }
        AmsAddress ImageBaseAddress { get; }
    }

    public interface ISymbolicInstancePath
    {
        string InstanceName { get; }
        string InstancePath { get; }
    }

    /// <summary>
    /// The numbering differs from MessageType: here Warning is 1 and Error is 2, but in MessageType
    /// Warning is 2 and Error is 3. A numeric cast from LogMessageType.Error (2) therefore gives
    /// MessageType.Warning.
    /// </summary>
    public enum LogMessageType
    {
        Message = 0,
        Warning = 1,
        Error = 2
    }

    public enum SessionsChangedReason
    {
        Added = 0,
        Removed = 1
    }

    /// <summary>
    /// The only member, 48847, fits the 0 to 65535 port range, so casting it to int gives a valid
    /// port number.
    /// </summary>
    public enum UdpPorts
    {
        Command = 48847
    }
}

namespace TwinCAT.LicenseServer
{
    /// <summary>
    /// Each group is Mask_DrvID_TcLicense (16842752) plus a small offset: CheckExpireTime adds 1,
    /// LicenseData 2, SystemInfo 4, CheckLicense 7, TakeLicense 8 and ReturnLicense 9. IGRP_LICENSE
    /// repeats these numbers.
    /// </summary>
    public enum LicenseGroup : uint
    {
        Mask_DrvID_TcLicense = 16842752u,
        CheckExpireTime = 16842753u,
        LicenseData = 16842754u,
        SystemInfo = 16842756u,
        CheckLicense = 16842759u,
        TakeLicense = 16842760u,
        ReturnLicense = 16842761u
    }

    /// <summary>
    /// These are the same two numbers, 1 and 15, that the internal IOFFS_LICENSE uses.
    /// </summary>
    public enum LicenseSystemInfoOffset : uint
    {
        SystemId = 1u,
        DeviceTypeId = 15u
    }
}

namespace TwinCAT.Licenses
{
    /// <summary>
    /// EditorBrowsable(Never) only hides the type from code completion; it stays public and
    /// callable. It matches LicenseGroup number for number, with Mask_Lic equal to
    /// Mask_DrvID_TcLicense.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public enum IGRP_LICENSE : uint
    {
        CheckExpireTime = 16842753u,
        LicenseData = 16842754u,
        SystemInfo = 16842756u,
        CheckLicense = 16842759u,
        TakeLicense = 16842760u,
        ReturnLicense = 16842761u,
        Mask_Lic = 16842752u
    }

    /// <summary>
    /// These values are also Mask_Lic (16842752) plus an offset: 3, 5, 6, 7, then 10 to 17 and 19
    /// to 27. LicenseEntry (offset 7, 16842759) has the same number as IGRP_LICENSE.CheckLicense,
    /// so the two enums could not be merged without that number getting two names.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public enum IGRP_LICENSEPRIV : uint
    {
        AddLicenseData = 16842755u,
        AdsState = 16842757u,
        LicenseEntries = 16842758u,
        LicenseEntry = 16842759u,
        LicenseInvalidEntries = 16842762u,
        LicenseIdNames = 16842763u,
        LicenseIdName = 16842764u,
        LicenseIdOrderNo = 16842765u,
        SetSystemId = 16842766u,
        ClearLicenseData = 16842767u,
        CheckSystemId = 16842768u,
        AddOemLicenseData = 16842769u,
        OemIdFromLicenseId = 16842771u,
        LicenseIdRestriction = 16842772u,
        LicenseDongleSystemId = 16842773u,
        CheckCertificate = 16842774u,
        CryptCalcSymKey = 16842775u,
        DynamicDongleAttach = 16842776u,
        DynamicDongleDetach = 16842777u,
        LicenseDongleEntries = 16842778u,
        SetDeviceTypeId = 16842779u
    }

    internal enum IOFFS_LICENSE
    {
        SystemId = 1,
        DeviceTypeId = 15
    }

    /// <summary>
    /// Together with IOFFS_LICENSE (1 and 15), these offsets name each value from 1 to 17 exactly
    /// once. This enum takes 2 to 14 plus 16 and 17.
    /// </summary>
    internal enum IOFFS_LICENSEPRIV
    {
        CyvelinSystemLevel = 2,
        SystemOS = 3,
        CyvelinMacAddress = 4,
        CyvelinSerialNo = 5,
        CyvelinInfo = 6,
        SystemIdString = 7,
        FirstExpireTime = 8,
        CyvelinInfoVolume = 9,
        SystemIdType = 10,
        DongleState = 11,
        DongleStateChangeCnt = 12,
        LicenseValidationStatus = 13,
        DongleInfo = 14,
        CyvelinModelNumber = 16,
        CyvelinSerialNumber = 17
    }

    /// <summary>
    /// Valid is 0, so default(LicenseLevel), and any field never assigned, reads as Valid. The
    /// codes 515 to 1846 are all below Mask_Code (65535), so value &amp; Mask_Code leaves them
    /// unchanged; for example, 1829 &amp; 65535 is 1829. Mask_Severity is the top bit, 2^31 =
    /// 2147483648, and none of the listed levels has it set. The type has no [Flags].
    /// </summary>
    public enum LicenseLevel : uint
    {
        Valid = 0u,
        Demo = 596u,
        Pending = 515u,
        ValidOem = 597u,
        NotFound = 1828u,
        Expired = 1829u,
        Exceeded = 1830u,
        LicenseInvalid = 1831u,
        InvalidSystemId = 1832u,
        NoTimeLimit = 1833u,
        FutureIssue = 1834u,
        TimeToLong = 1835u,
        Duplicated = 1837u,
        SignatureInvalid = 1838u,
        CertificateInvalid = 1839u,
        OemNotFound = 1840u,
        LicenseRestricted = 1841u,
        DemoDenied = 1842u,
        InvalidPlatformLevel = 1846u,
        [EditorBrowsable(EditorBrowsableState.Never)]
        Mask_Severity = 2147483648u,
        [EditorBrowsable(EditorBrowsableState.Never)]
        Mask_Code = 65535u
    }

    /// <summary>
    /// Pack = 1 leaves no padding: 16 (Guid) + 8 + 4 + 4 is 32 bytes, the same sizes in the same
    /// order as ST_TcCheckLicence.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct _TcCheckLicense
    {
        private Guid _licenseID;
        private long _expireTime;
        private int _hresult;
        private uint nCount;
    }

    /// <summary>
    /// With Pack = 1 the layout is 34 bytes and pending starts at offset 30, right after the 2-byte
    /// reserved at 28. Default packing would move pending to 32 and make the struct 36 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct _TcLicenseInfo
    {
        private Guid licenseID;
        private uint count;
        private uint volumeNo;
        private uint restriction;
        private ushort reserved;
        private uint pending;
    }

    /// <summary>
    /// No CharSet is given, so StructLayout's default Ansi applies and each ByValTStr character
    /// takes one byte. The struct is 16 + 16 + 64 = 96 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    [EditorBrowsable(EditorBrowsableState.Never)]
    public struct _TcLicenseName
    {
        public Guid licenseId;
        /// <summary>
        /// ByValTStr writes a terminating null inside SizeConst when marshalling to native memory,
        /// so at most 15 characters of orderNo and 63 of name are kept.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string orderNo;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string name;
    }

    /// <summary>
    /// The offsets are licenseId 0, expireTime 16, count 24, used 28, result 32, volumeNo 36, flags
    /// 40, restriction 42 and reserved 44, for 48 bytes in all. flags takes 2 bytes because its
    /// enum is backed by ushort.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    [EditorBrowsable(EditorBrowsableState.Never)]
    public struct _TcLicenseOnlineInfo
    {
        public Guid licenseId;
        public long expireTime;
        public uint count;
        public uint used;
        public uint result;
        public uint volumeNo;
        public _TcLicenseOnlineInfoFlags flags;
        public ushort restriction;
        public uint reserved;
    }

    /// <summary>
    /// Each of the five members is one bit, from 1 to 16, so they combine with |. The ushort
    /// backing matches the 2-byte flags field of _TcLicenseOnlineInfo.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    [Flags]
    public enum _TcLicenseOnlineInfoFlags : ushort
    {
        OemId = 1,
        PrivalixPc = 2,
        TerminalDongle = 4,
        UsbDongle = 8,
        DeviceTypeId = 16
    }

    /// <summary>
    /// Pack = 1 gives 16 + 4 = 20 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct _TcLicenseTakeLicenseInfo
    {
        private Guid hReturn;
        private int hr;
    }
}

namespace TwinCAT.Network
{
    /// <summary>
    /// The Resolve and TryGet methods report success as a bool. NotNullWhen(true) tells nullable
    /// analysis that an out value is non-null only after a true return, so callers should read the
    /// outs only then. The ResultValue overloads wrap the adapters in the return value instead.
    /// </summary>
    public interface IIPResolverService
    {
        TwinCAT.Ads.ResultValue<ReadOnlyNetworkAdapterCollection> ResolveAdapters(TwinCAT.Ads.AmsNetId gateway);
        bool ResolveAdapters(TwinCAT.Ads.AmsNetId gateway, [NotNullWhen(true)] out ReadOnlyNetworkAdapterCollection? adapters);
        /// <summary>
        /// context is declared nullable, so the signature allows passing null.
        /// </summary>
        bool ResolveAdapters(string hostName, ReadOnlyNICInfoCollection? context, [NotNullWhen(true)] out ReadOnlyNetworkAdapterCollection? adapters);
        Task<TwinCAT.Ads.ResultValue<ReadOnlyNetworkAdapterCollection>> ResolveAdaptersAsync(TwinCAT.Ads.AmsNetId gateway, CancellationToken cancel);
        bool ResolveBestInterface(TwinCAT.Ads.AmsNetId source, IPAddress target, [NotNullWhen(true)] out NICInfo sourceNic);
        bool ResolveBestInterface(TwinCAT.Ads.AmsNetId source, IPAddress[] targetIps, [NotNullWhen(true)] out NICInfo sourceNic, [NotNullWhen(true)] out IPAddress targetIp);
        bool ResolveBestInterface(TwinCAT.Ads.AmsNetId source, string targetAddress, [NotNullWhen(true)] out NICInfo sourceNic, [NotNullWhen(true)] out NICInfo targetNic);
        bool ResolveBestInterface(TwinCAT.Ads.AmsNetId source, IRouteAddressed target, [NotNullWhen(true)] out NICInfo sourceNic, [NotNullWhen(true)] out IPAddress targetIP);
        bool TryGetBestInterface(TwinCAT.Ads.AmsNetId source, IPAddress targetIP, [NotNullWhen(true)] out NICInfo sourceNic);
        bool TryGetBestInterface(TwinCAT.Ads.AmsNetId source, IPAddress[] targetIPs, [NotNullWhen(true)] out NICInfo sourceNic, [NotNullWhen(true)] out IPAddress targetIP);
        bool TryGetBestInterface(TwinCAT.Ads.AmsNetId source, string targetAddress, [NotNullWhen(true)] out NICInfo sourceNic, [NotNullWhen(true)] out NICInfo targetNic);
        bool TryGetAdapters(TwinCAT.Ads.AmsNetId netId, [NotNullWhen(true)] out ReadOnlyNetworkAdapterCollection adapters);
        bool ResolveHostName(TwinCAT.Ads.AmsNetId netId, [NotNullWhen(true)] out string hostName);
        bool ResolveHostName(IRouteAddressed route, [NotNullWhen(true)] out string hostName);
        bool TryGetHostName(TwinCAT.Ads.AmsNetId target, [NotNullWhen(true)] out string hostName);
    }

    /// <summary>
    /// Because this interface extends IList&lt;NetworkAdapter&gt;, implementers also expose the
    /// indexer, Add and Remove. The lookups by IPAddress come in three forms: Lookup returns the
    /// adapter directly, while TryGet and TryGetBestAdapter report through a bool, and only
    /// TryGetBestAdapter takes includeDefaultGateway.
    /// </summary>
    public interface INetworkAdapterCollection : IList<NetworkAdapter>
    {
        NetworkAdapter Lookup(IPAddress ipAddress);
        bool TryGet(IPAddress ipAddress, [NotNullWhen(true)] out NetworkAdapter adapter);
        bool TryGetBestAdapter(IPAddress ipAddress, bool includeDefaultGateway, [NotNullWhen(true)] out NetworkAdapter adapter);
        ReadOnlyNetworkAdapterCollection GatewayPorts { get; }
        ReadOnlyNetworkAdapterCollection AdaptersWithIPAddress { get; }
        ReadOnlyNICInfoCollection NICs { get; }
    }

    /// <summary>
    /// There is no StructLayout attribute, so C# uses sequential layout with default packing and
    /// Ansi strings. Next, CurrentIPAddress, LeaseObtained and LeaseExpires are nint, so the
    /// struct's size differs between 32-bit and 64-bit processes.
    /// </summary>
    internal struct IPAdapterInfo
    {
        public nint Next;
        public int ComboIndex;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string AdapterName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 132)]
        public string Description;
        public int AddressLength;
        /// <summary>
        /// The array always has 8 bytes when marshalled; AddressLength tells how many of them hold
        /// the address.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] Address;
        public int Index;
        /// <summary>
        /// U4 marshals the enum as a 4-byte unsigned number, whatever the enum's own underlying
        /// type.
        /// </summary>
        [MarshalAs(UnmanagedType.U4)]
        public NetworkInterfaceType Type;
        public int DhcpEnabled;
        public nint CurrentIPAddress;
        public IPAddrString IPAddressList;
        public IPAddrString GatewayList;
        public IPAddrString DhcpServer;
        public int HaveWins;
        public IPAddrString PrimaryWinsServer;
        public IPAddrString SecondaryWinsServer;
        public nint LeaseObtained;
        public nint LeaseExpires;
    }
}

namespace TwinCAT.PlugInFramework
{
    public enum ApplicationProjectEventReason
    {
        Open = 0,
        Close = 1,
        DirtyStateChange = 2
    }

    public enum ContextChangedEventReason
    {
        ContextAdded = 0,
        ContextRemoved = 1
    }

    /// <summary>
    /// The values rise from Beginner 0 to Expert 2, so a numeric comparison follows that order.
    /// </summary>
    public enum Experience
    {
        Beginner = 0,
        Normal = 1,
        Expert = 2
    }

    public interface IApplicationProject
    {
        bool IsProjectOpen { get; }
        bool IsProjectDirty { get; }
        string ProjectName { get; }
    }

    public interface IApplicationProjectDriver
    {
        void OnProjectOpening(string project);
        void OnProjectOpened(string project);
        void OnProjectClosing(string project);
        void OnProjectClosed(string project);
        void OnProjectDirty(bool dirty);
        bool QueryClose(TwinCAT.Core.IProgressProvider progress);
        bool QuerySave(TwinCAT.Core.IProgressProvider progress);
        void OnApplicationClosing();
    }

    public interface IApplicationProjectEvents : IApplicationProject
    {
        event EventHandler<ApplicationProjectEventArgs> ProjectOpening;
        event EventHandler<ApplicationProjectEventArgs> ProjectOpened;
        event EventHandler<ApplicationProjectEventArgs> ProjectClosing;
        event EventHandler<ApplicationProjectEventArgs> ProjectClosed;
        event EventHandler<ApplicationProjectEventArgs> ProjectDirtyChanged;
    }

    public interface IContext
    {
        string Name { get; }
        object Value { get; set; }
        event EventHandler<ContextValueChangedEventArgs> ValueChanged;
    }

    /// <summary>
    /// A context can be fetched by name or by one StandardContext. GetContexts takes
    /// StandardContextFlags, so setting several bits selects several contexts in one call.
    /// </summary>
    public interface IContextService : IPlugIn, IGetService, IPlugInMetadata
    {
        IContext GetContext(string name);
        IContext GetContext(StandardContext standard);
        IEnumerable<IContext> GetContexts(StandardContextFlags standard);
        void AddContext(IContext context);
        bool RemoveContext(string name);
        bool ContainsContext(string name);
        bool ContainsContext(StandardContext standardContext);
        event EventHandler<ContextChangedEventArgs> ContextsChanged;
    }

    public interface IStatusBarManager
    {
        string StatusText { get; set; }
    }

    /// <summary>
    /// This type has no [Flags] and names one context per value, plus None = 0. Its numbers are the
    /// same powers of two as StandardContextFlags, so a cast maps each value to the matching bit;
    /// for example, ActiveWindow (4) becomes StandardContextFlags.ActiveWindow.
    /// </summary>
    public enum StandardContext
    {
        None = 0,
        SelectedObject = 1,
        ActiveDocument = 2,
        ActiveWindow = 4,
        UserExperience = 8,
        LastAction = 16,
        CultureInfo = 32,
        UseCase = 64,
        ProjectOpenClose = 128,
        OnlineOffline = 256
    }

    /// <summary>
    /// There is no member for 0, so an empty combination formats as "0" and tests as no context
    /// selected.
    /// </summary>
    [Flags]
    public enum StandardContextFlags
    {
        SelectedObject = 1,
        ActiveDocument = 2,
        ActiveWindow = 4,
        UserExperience = 8,
        LastAction = 16,
        CultureInfo = 32,
        UseCase = 64,
        ProjectOpenClose = 128,
        OnlineOffline = 256
    }
}

namespace TwinCAT.Services
{
    public interface IApplicationInfo
    {
        string ProductName { get; }
        Version ProductVersion { get; }
        int ProductID { get; }
        FunctionLicenseInfo CurrentLicenseLevel { get; }
        ReadOnlyCollection<FunctionLicenseInfo> FunctionKeys { get; }
        string CompanyName { get; }
    }

    public interface IApplicationInfoSink
    {
        void SetProductName(string productName);
        void SetProductID(int productID);
        void SetLicenseLevels(IList<FunctionLicenseInfo> functionKeys);
        void SetCurrentLicense(Guid licenseId);
        void SetProductVersion(Version version);
        void SetCompanyName(string company);
    }

    public interface IApplicationServiceInfo : IApplicationInfo
    {
        string CommonAppDataPath { get; }
        string ApplicationDirectory { get; }
        string ExecutablePath { get; }
        string LocalUserAppDataPath { get; }
        string UserAppDataPath { get; }
        Version TwinCATVersion { get; }
        string TwinCATInstallationPath { get; }
        TwinCAT.Utilities.TwinCATSubSystemType TwinCATSubSystem { get; }
        bool IsTc2 { get; }
        bool IsSollavel { get; }
    }

    public interface ICommunicationService
    {
        TwinCAT.Ads.AdsSessions Sessions { get; }
        TwinCAT.Ads.AdsSessions EnsureSessions();
        OnlineModeType OnlineMode { get; set; }
        event EventHandler<TwinCAT.Ads.OnlineModeChangedEventArgs> OnlineModeChanged;
    }

    public interface ILicenseCheck
    {
        bool SupportsLicensing { get; }
        void ReloadLicenses();
        Task ReloadLicensesAsync(CancellationToken cancel);
        void EnsureProductLicense();
        void EnsureRequiredLicense(LicenseType minRequired);
        /// <summary>
        /// currentLicense is passed by ref, so the caller must assign it before the call, and the
        /// method may overwrite it.
        /// </summary>
        bool TryCheckRequiredLicense(LicenseType minRequired, ref LicenseType currentLicense);
        bool IsProductLicensed { get; }
        string ProductName { get; }
        int ProductId { get; }
    }

    public interface ILicenseInfo
    {
        DateTimeOffset ExpireTime { get; }
        string FunctionKey { get; }
        bool IsValid { get; }
        TwinCAT.Licenses.LicenseLevel Level { get; }
        Guid LicenseID { get; }
    }

    public interface ILicenseLimitations
    {
        bool IsDemoLicensed { get; }
        bool IsTimeLimited { get; }
        DateTimeOffset TimeLimit { get; }
        TimeSpan EvaluationTime { get; }
        bool UseTimeLimit { get; }
        bool IsTimeOut { get; }
    }

    public interface ILicenseServiceSollavel
    {
        ILicenseInfo[] LicenseInfos { get; }
        FunctionLicenseInfo CurrentFunctionLevel { get; }
    }

    public interface ILicenseSetTc2
    {
        bool CheckLicenseKey(string licenseKey);
        void SetEvaluationTime(TimeSpan evaluationTime);
        void SetProductLicense(string productKey);
        void SetUseTimeLimit(bool useTimeLimit);
        void SetForce32Bit(bool force);
        bool Force32Bit { get; }
        string ProductKey { get; }
    }

    public interface IOutputMessageConsumer
    {
        void Clear();
        void AddMessage(string message, TwinCAT.Utilities.MessageType messageType);
        void AddMessage(string message, TwinCAT.Utilities.MessageType messageType, bool nonBlocking);
        void AddError(Exception ex);
        void AddError(Exception ex, bool nonBlocking);
        void AddError(string message);
        void AddWarning(Exception ex);
        void AddWarning(string message);
        void AddInformation(string message);
    }

    public interface ISubLicenseCheck
    {
        /// <summary>
        /// productId is typed object, so any value compiles here, including a boxed number or null.
        /// </summary>
        void CheckRequiredSubLicense(LicenseType minRequired, object productId, string productName, bool useTimeLimit);
        bool TryCheckRequiredSubLicense(LicenseType minRequired, object productID, string productName, bool useTimeLimit, ref LicenseType currentLicense);
    }

    public interface ISymbolsService
    {
        void AddSymbols(TwinCAT.TypeSystem.ISymbolProvider nmSpace);
        void RemoveSymbols(TwinCAT.TypeSystem.ISymbolProvider nmSpace);
        TwinCAT.TypeSystem.ISymbolProvider GetProvider(TwinCAT.Ads.AmsAddress address);
        ReadOnlyCollection<TwinCAT.TypeSystem.ISymbolProvider> Providers { get; }
        TwinCAT.TypeSystem.ReadOnlyDataTypeCollection GetDataTypes(TwinCAT.Ads.AmsAddress address, string ns);
        TwinCAT.TypeSystem.ReadOnlySymbolCollection GetSymbols(TwinCAT.Ads.AmsAddress address);
        TwinCAT.TypeSystem.SymbolCollection GetRootSymbols(TwinCAT.Ads.AmsAddress address);
    }

    /// <summary>
    /// Since this interface is itself an IOutputMessageConsumer, one instance can be passed
    /// wherever a single consumer is expected while it also keeps registered consumers.
    /// </summary>
    public interface ISystemMessageService : IOutputMessageConsumer
    {
        void Register(IOutputMessageConsumer outputConsumer);
        void Unregister(IOutputMessageConsumer outputConsumer);
        void UnregisterAll();
    }

    /// <summary>
    /// The values rise from Unregistered 0 to ProductLicensed 3, so a numeric comparison such as
    /// current &gt;= minRequired follows that order. The default is Unregistered.
    /// </summary>
    public enum LicenseType
    {
        Unregistered = 0,
        DemoLicensed = 1,
        TimeLimitedLicensed = 2,
        ProductLicensed = 3
    }

    /// <summary>
    /// None (0) is separate from Offline (1), so an unassigned mode reads as None, not Offline.
    /// </summary>
    public enum OnlineModeType
    {
        None = 0,
        Offline = 1,
        OnlyLocal = 2,
        All = 3,
        // The names the system service's commands use for the same modes.
        ForceOffline = Offline,
        SmartMode = OnlyLocal,
        LocalOnly = OnlyLocal,
        ForceOnline = All,
        ADS_ONLINE = All
    }

    /// <summary>
    /// The field sizes match _TcCheckLicense (16, 8, 4, 4), so both structs have the same 32-byte
    /// layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct ST_TcCheckLicence
    {
        public Guid licenseId;
        public long tExpireTime;
        public uint result;
        public uint reserved;
    }
}

namespace TwinCAT.SystemService
{
    /// <summary>
    /// The offsets run from 1 to 6 with no zero member.
    /// </summary>
    public enum IpHelperApiOffset
    {
        ADAPTERSINFO = 1,
        BESTINTERFACE = 2,
        NETIDBYHOSTNAME = 3,
        IPADDRBYHOSTNAME = 4,
        SENDARP = 5,
        IPADDRTABLE = 6
    }
}

namespace TwinCAT.TComServer
{
    /// <summary>
    /// The ids fall into two runs, 257 to 259 and 272 to 276.
    /// </summary>
    public enum EventId : uint
    {
        TcDbgUnitAdded = 257u,
        TcDbgUnitEnumerate = 258u,
        TcDbgUnitRemoved = 259u,
        TcDbgTaskCreate = 272u,
        TcDbgTaskDelete = 273u,
        TcDbgTaskSuspend = 274u,
        TcDbgTaskResume = 275u,
        TcDbgTaskEnumerate = 276u
    }

    public enum IndexGroup : uint
    {
        CreateInstance = 3u,
        CreateMultipleInstances = 4u,
        LoadDriver = 5u,
        UnloadDriver = 6u,
        RegisterObject = 16u,
        LookupObject = 32u,
        Initialize = 48u,
        InitializeMultiple = 49u,
        DeleteObject = 64u,
        DeleteObjectFromArchive = 65u,
        SetAllObjectsToSaveOp = 80u,
        InterfaceMethods = 96u,
        SetObjectState = 256u,
        GetObjectState = 257u,
        SetObjectStateForward = 258u,
        SetObjectStatesToOp = 259u,
        SetObjectStatesToSafeOp = 260u,
        SetObjectStatesToOpWin = 261u,
        GetObjectList = 272u,
        GetObjectListByClassname = 273u,
        GetObjectIdsFromCategory = 274u,
        WindowsCallback = 288u,
        RealtimeCallback = 289u,
        ConfigModeObjects = 304u,
        DebugInfoClsidList = 512u,
        DebugInfoOidList = 513u,
        DebugInfoObject = 514u,
        DebugInfoClass = 515u,
        /// <summary>
        /// This name has the same number, 512, as DebugInfoClsidList, so ToString on 512 may return
        /// either name.
        /// </summary>
        DreateDebuggerInstance = 512u
    }

    public enum IndexOffsetCfgModeObjs : uint
    {
        SetObjects = 1u,
        AddObjects = 2u,
        DeleteObjects = 3u,
        DeleteObjectsSafeOpToInit = 4u,
        SetObjectsOpToSafeOp = 5u
    }

    public enum IndexOffsetCreateInstance : uint
    {
        Default = 0u,
        CreateIfNotExist = 1u
    }

    public enum IndexOffsetDbgInfo : uint
    {
        Default = 0u,
        Length = 1u,
        Values = 2u
    }

    /// <summary>
    /// 32768 is a single bit, 2^15, above every value of the other IndexOffset enums here (the
    /// highest is 5), so OR-ing it with one of them leaves that value's bits unchanged.
    /// </summary>
    public enum IndexOffsetReservedFlag : uint
    {
        Optional = 32768u
    }

    public enum IndexOffsetSetObjState : uint
    {
        Default = 0u,
        OnlyUp = 1u,
        OnlyDown = 2u
    }

    public enum ParameterId : uint
    {
        TComObjectName = 257u,
        TComObjectClassId = 258u,
        TComObjectParentId = 259u,
        TComObjectState = 260u,
        TComObjectRefCount = 261u,
        DownloadInitSymbols = 263u,
        TComEventGuid = 33032u,
        SymbolPortNo = 265u,
        AdsVersion = 266u,
        TComObjectSumupRead = 337u,
        TComObjectSumupWrite = 338u
    }

    /// <summary>
    /// CreateNewId equals uint.MaxValue. FirstFreeId through LastFreeId is an inclusive range:
    /// 1896873983 - 1895890944 + 1 gives 983040 ids.
    /// </summary>
    public enum ReservedObjectId : uint
    {
        CreateNewId = 4294967295u,
        FirstFreeId = 1895890944u,
        LastFreeId = 1896873983u
    }

    /// <summary>
    /// Invalid is 0 and the other states are the single bits 1, 2, 4 and 8, but the type has no
    /// [Flags], so formatting a combined value prints a number.
    /// </summary>
    public enum TComState : uint
    {
        Invalid = 0u,
        Init = 1u,
        PreOp = 2u,
        SafeOp = 4u,
        Op = 8u
    }

    /// <summary>
    /// The six members are the single bits 1 to 32, and the type has no [Flags].
    /// </summary>
    public enum TComStateTrans
    {
        IP = 1,
        PS = 2,
        SO = 4,
        OS = 8,
        SP = 16,
        PI = 32
    }
}

namespace TwinCAT.Utilities
{
    public enum ByteProgressLevel
    {
        Bytes = 0,
        KBytes = 1,
        MegaBytes = 2
    }

    /// <summary>
    /// Unknown is -1, not 0, so default(CPUArchitecture) is IntelX86. The numbers 8, 10 and 11 have
    /// no name; casting them gives values for which Enum.IsDefined is false.
    /// </summary>
    public enum CPUArchitecture
    {
        Unknown = -1,
        IntelX86 = 0,
        Mips = 1,
        Alpha = 2,
        PPC = 3,
        SHX = 4,
        ARM = 5,
        IA64 = 6,
        Alpha64 = 7,
        AMD64 = 9,
        ARM64 = 12
    }

    public enum IOArea
    {
        Unknown = 0,
        Input = 1,
        Output = 2,
        MArea = 3
    }

    public interface IProgressByteProvider
    {
        void Init(string statusText, long pos, long length, TwinCAT.Core.IProgressProvider progress);
        void SetFinished();
        void UpdateLevel();
        TwinCAT.Core.IProgressProvider Progress { get; }
        string StatusText { get; }
        void Update();
        void UpdateStatus();
        void UpdateProgress();
        long BytesPosition { get; set; }
        long BytesLength { get; set; }
        double LeveledPosition { get; }
        double LeveledLength { get; }
    }

    /// <summary>
    /// The class constraint limits T to reference types.
    /// </summary>
    public interface ISessionStateLog<T> where T : class
    {
        void SetActive(bool active);
        void SetState(T state);
        DateTime LastAccess { get; }
        DateTime LastSucceededAccess { get; }
        int CycleCount { get; }
        int ErrorCount { get; }
        int ErrorCountSinceLastAccess { get; }
        TimeSpan Quality { get; }
        bool IsOnline { get; }
        T State { get; }
    }

    /// <summary>
    /// The values rise from Info 1 to FatalError 4, and Question is 5. A range test such as value
    /// &gt;= Error therefore catches Question as well as Error and FatalError.
    /// </summary>
    public enum MessageType
    {
        None = 0,
        Info = 1,
        Warning = 2,
        Error = 3,
        FatalError = 4,
        Question = 5
    }

    public enum ProgressUpdateMode
    {
        Automatic = 0,
        Manual = 1
    }

    /// <summary>
    /// MaskSollavel is 2 | 8 | 32 = 42 and MaskTc2 is 1 | 4 | 16 = 21. A new Tc2 or Sollavel subsystem bit
    /// must also be added to its mask.
    /// </summary>
    [Flags]
    public enum TwinCATSubSystemType
    {
        None = 0,
        Tc2_32 = 1,
        Sollavel_32 = 2,
        Tc2_64 = 4,
        Sollavel_64 = 8,
        Tc2_UserMode = 16,
        Sollavel_UserMode = 32,
        /// <summary>
        /// Each subsystem member is one bit, so a mask test picks out the family. For example,
        /// Tc2_64 (4) &amp; MaskTc2 (21) is 4, which is non-zero, while 4 &amp; 42 is 0.
        /// </summary>
        MaskSollavel = 42,
        MaskTc2 = 21
    }
}

namespace TwinCAT.Utilities.Commands
{
    public interface IAdsCommand
    {
        TwinCAT.Ads.AmsAddress Address { get; }
        bool Force { get; set; }
        TwinCAT.Ads.AdsSession Session { get; }
        int Timeout { get; set; }
        TwinCAT.Ads.AdsSession GetSession();
        void ReleaseSession();
    }
}

namespace TwinCAT.Utilities.DataTypes
{
    /// <summary>
    /// The numbers are not byte counts: Aligned4Byte is 1, and the default, Aligned1Byte, is 0.
    /// </summary>
    public enum AlignmentType
    {
        Aligned1Byte = 0,
        Aligned4Byte = 1
    }
}
