/*
 * Describes OBREREN parameters as static lookup data: for each module type, the tables it has and
 * their sub-indices (name, display name, value type, access mode and optional converter), plus the
 * configuration transfer objects (commands) each module accepts. Separate catalogs for the
 * General, Device and ServiceTransfer areas are keyed by raw (module ID, table ID) bytes instead
 * of a module type. Every catalog is built once by the static field initializers. These run in
 * textual order, so each field that reads a builder's tuple must stay below that tuple's field.
 * Lookups either hit a dictionary key directly, or scan for a module type or a case-insensitive
 * name and collect the matches into a new list. Table 0 of every module type resolves to one
 * shared module header descriptor, and the module-wide listings put that header first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace TwinCAT.Obreren
{
    /// <summary>
    /// Central catalog for OBREREN module, table and sub-index metadata.
    /// </summary>
    public static class ObrerenModuleCatalog
    {
        #region Private fields

        /// <summary>
        /// Shared descriptor for table 0 of every module type. TryGetTable(moduleType, 0) returns
        /// this same object whatever moduleType is, TryGetTables puts it first in every result, and
        /// TryGetParameters falls back to it when no module table matches a name. Its four
        /// read-only sub-indices are keyed 0x01 to 0x04, so sub-index 0x00 has no entry in this
        /// dictionary.
        /// </summary>
        private static readonly ObrerenTableDescriptor s_moduleHeader = new ObrerenTableDescriptor(
            0,
            "ModuleHeader",
            "Module Header",
            new Dictionary<byte, ObrerenSubIndexDescriptor>
            {
                [0x01] = new ObrerenSubIndexDescriptor("Address", "Address", typeof(uint), ObrerenAccessMode.ReadOnly),
                [0x02] = new ObrerenSubIndexDescriptor("Type", "Type", typeof(string), ObrerenAccessMode.ReadOnly),
                [0x03] = new ObrerenSubIndexDescriptor("Name", "Name", typeof(string), ObrerenAccessMode.ReadOnly),
                [0x04] = new ObrerenSubIndexDescriptor("Devtype", "Dev type", typeof(uint), ObrerenAccessMode.ReadOnly),
            });

        // Build a combined catalog for configuration tables and configuration transfer objects
        private static readonly (Dictionary<(ObrerenModuleType, byte), ObrerenTableDescriptor> Tables, Dictionary<(ObrerenModuleType, byte), ObrerenTransferObjectDescriptor> TransferObjects) s_configuration = BuildConfigurationCatalog();
        /// <summary>
        /// Static initializers run from top to bottom, so this line must stay below
        /// s_configuration. If it moved above, it would read the tuple's default value and store
        /// null. This field and the next refer to the two dictionaries returned by
        /// BuildConfigurationCatalog, so a table registered there is visible through both names.
        /// </summary>
        private static readonly Dictionary<(ObrerenModuleType, byte), ObrerenTableDescriptor> s_configurationTables = s_configuration.Tables;
        /// <summary>
        /// Command descriptors keyed by (module type, object number). These numbers are a separate
        /// numbering from configuration table IDs, so (NIC, 0x01) can name both the NIC properties
        /// table and the SetIp command because the two live in different dictionaries.
        /// </summary>
        private static readonly Dictionary<(ObrerenModuleType, byte), ObrerenTransferObjectDescriptor> s_configurationTransferObjects = s_configuration.TransferObjects;

        /// <summary>
        /// General-area tables keyed by raw module and table bytes rather than by module type.
        /// TryGetTable(area, ...), TryGetAreaTables and GetAreaTableEntries read it only when the
        /// area is General.
        /// </summary>
        private static readonly Dictionary<(byte ModuleId, byte TableId), ObrerenTableDescriptor> s_generalTables = BuildGeneralCatalog();
        /// <summary>
        /// Device-area tables. The area methods also fall back to this dictionary for any area
        /// value that is neither General nor ServiceTransfer, so an unknown area reads device
        /// tables instead of failing.
        /// </summary>
        private static readonly Dictionary<(byte ModuleId, byte TableId), ObrerenTableDescriptor> s_deviceTables = BuildDeviceCatalog();

        /// <summary>
        /// BuildServiceTransferCatalog returns the table dictionary together with the sub-index
        /// dictionary it placed in table (0x00, 0x00). This lets the ServiceTransferTemplate
        /// property and that table be built from one dictionary object.
        /// </summary>
        private static readonly (Dictionary<(byte, byte), ObrerenTableDescriptor> Tables, Dictionary<byte, ObrerenSubIndexDescriptor> Params) s_serviceTransfer = BuildServiceTransferCatalog();
        /// <summary>
        /// Like the configuration fields above, this must come after s_serviceTransfer. The
        /// ServiceTransferTemplate auto-property initializer that follows reads the same tuple and
        /// depends on the same ordering.
        /// </summary>
        private static readonly Dictionary<(byte, byte), ObrerenTableDescriptor> s_serviceTransferTables = s_serviceTransfer.Tables;

        /// <summary>
        /// Service transfer table sub-index template (table 0xF0:00).
        /// </summary>
        public static IReadOnlyDictionary<byte, ObrerenSubIndexDescriptor> ServiceTransferTemplate { get; } = s_serviceTransfer.Params;
        #endregion

        /// <summary>
        /// Attempts to get a table descriptor that belongs to the configuration module tables.
        /// </summary>
        public static bool TryGetTable(ObrerenModuleType moduleType, byte tableID, out ObrerenTableDescriptor descriptor)
        {
            // Table ID 0 returns before the dictionary lookup, so it yields the module header for
            // every module type, even one with no configuration tables. All configuration tables
            // are therefore registered from 0x01 upward. A descriptor added under key (type, 0x00)
            // could never be reached through this method.
            if (tableID == 0)
            {
                // Callers get the same header instance for every module type, so nothing here
                // tells them which module type the header was requested for.
                descriptor = s_moduleHeader;
                return true;
            }

            // For a pair not in the catalog, TryGetValue returns false and sets descriptor to
            // null. Example: Raid jumps from table 0x04 to 0x09, so (Raid, 0x05) returns false.
            return s_configurationTables.TryGetValue((moduleType, tableID), out descriptor);
        }

        /// <summary>
        /// Gets the display name of a parameter identified by module type, table id and sub-index.
        /// </summary>
        /// <param name="moduleType">Module type.</param>
        /// <param name="tableID">Table ID within the module.</param>
        /// <param name="subIndex">Sub-index within the table.</param>
        public static string GetParameterName(ObrerenModuleType moduleType, byte tableID, byte subIndex)
        {
            // Resolution goes through TryGetTable, so table 0 maps to the header for any module
            // type. For example, (Time, 0x00, 0x03) uses the header, whose entry under key 0x03
            // has the display name "Name".
            if (TryGetTable(moduleType, tableID, out ObrerenTableDescriptor? table))
            {
                if (table != null)
                {
                    // The sub-index is resolved by the table descriptor's GetSubIndex. A null
                    // result, such as an index the table does not define, falls through to the
                    // generic label at the end.
                    ObrerenSubIndexDescriptor? subIndexDescriptor = table.GetSubIndex(subIndex);
                    if (subIndexDescriptor != null)
                    {
                        // Returns the display name, not the internal Name. For example, (NIC,
                        // 0x01, 0x02) yields "IPv4 Address" rather than "IPv4Address" when
                        // GetSubIndex finds that entry.
                        return subIndexDescriptor.DisplayName;
                    }
                }
            }
            // Fallback for an unknown table or sub-index. The byte is formatted in decimal, so
            // sub-index 0x0A becomes "SubIndex 10". A string comes back in every case, so callers
            // cannot tell a catalog hit from this fallback by the return type.
            return $"SubIndex {subIndex}";
        }

        // Centralized builder for configuration tables and configuration transfer objects
        private static (Dictionary<(ObrerenModuleType, byte), ObrerenTableDescriptor>, Dictionary<(ObrerenModuleType, byte), ObrerenTransferObjectDescriptor>) BuildConfigurationCatalog()
        {
            // Keyed by (module type, table ID). Entries are set with the indexer rather than Add,
            // so registering the same key twice keeps only the later descriptor instead of
            // throwing.
            var tables = new Dictionary<(ObrerenModuleType, byte), ObrerenTableDescriptor>();
            // Transfer objects get their own dictionary because their numbers start at 0x00 and
            // overlap table IDs. For example, (UserManagement, 0x01) is the "UserName" table in
            // the table dictionary and the DeleteUser command in this one.
            var transfers = new Dictionary<(ObrerenModuleType, byte), ObrerenTransferObjectDescriptor>();

            // TcpIpServer / NIC (OBREREN.TCPIPSERVER)
            tables[(ObrerenModuleType.NIC, 0x01)] = new ObrerenTableDescriptor(0x01, "NICProperties", "NIC properties", new Dictionary<byte, ObrerenSubIndexDescriptor>
            {
                [0x01] = new ObrerenSubIndexDescriptor("MACAddress", "MAC Address", typeof(string), ObrerenAccessMode.Constant),
                [0x02] = new ObrerenSubIndexDescriptor("IPv4Address", "IPv4 Address", typeof(string)),
                [0x03] = new ObrerenSubIndexDescriptor("IPv4SubnetMask", "IPv4 Subnet Mask", typeof(string)),
                [0x04] = new ObrerenSubIndexDescriptor("DHCP", "DHCP", typeof(bool)),
                [0x05] = new ObrerenSubIndexDescriptor("IPv4DefaultGateway", "IPv4 Default Gateway", typeof(string)),
                [0x06] = new ObrerenSubIndexDescriptor("IPv4DNSServers", "IPv4 DNS Servers", typeof(string)),
                [0x07] = new ObrerenSubIndexDescriptor("VirtualDeviceName", "Virtual Device Name", typeof(string)),
                [0x08] = new ObrerenSubIndexDescriptor("IPv4DNSServersActive", "IPv4 DNS Servers Active", typeof(string), ObrerenAccessMode.ReadOnly),
                [0x09] = new ObrerenSubIndexDescriptor("Linkstate", "Link state", typeof(byte), ObrerenAccessMode.ReadOnly, ObrerenValueConverters.ToEnum<ObrerenNicLinkState>())
            });

            // SNTP / Time (OBREREN.SNTP)
            tables[(ObrerenModuleType.Time, 0x01)] = new ObrerenTableDescriptor(0x01, "Time", "Time", new Dictionary<byte, ObrerenSubIndexDescriptor>
            {
                [0x01] = new ObrerenSubIndexDescriptor("SNTPServer", "SNTP Server", typeof(string)),
                [0x02] = new ObrerenSubIndexDescriptor("SNTPRefreshs", "SNTP Refresh (s)", typeof(uint)),
                [0x03] = new ObrerenSubIndexDescriptor("SecondsSince19700101", "Seconds since 1970-01-01 (local)", typeof(uint), conv: ObrerenValueConverters.UnixSecondsToDateTimeOffset),
                [0x04] = new ObrerenSubIndexDescriptor("DateTimeISO8601", "DateTime (ISO 8601)", typeof(string)),
                [0x05] = new ObrerenSubIndexDescriptor("TimezoneIndex", "Timezone Index", typeof(ushort)),
                [0x06] = new ObrerenSubIndexDescriptor("TimeOffsets", "Time Offset (s)", typeof(int), conv: ObrerenValueConverters.SecondsToTimeSpan)
            });
            // Timezones is built from a single sub-index descriptor rather than a keyed
            // dictionary, like most list-style tables below. The listing methods handle a
            // descriptor that exposes either Entries or an ArrayElement.
            tables[(ObrerenModuleType.Time, 0x02)] = new ObrerenTableDescriptor(0x02, "Timezones", "Timezones", new ObrerenSubIndexDescriptor("Timezone", "Timezone", typeof(string), ObrerenAccessMode.ReadOnly));
            // Same shape as table 0x02, but under its own ID and name, so TryGetParameters can
            // pick it by "Timezones2". A module-wide listing for Time may therefore contain two
            // sub-indices both named "Timezone".
            tables[(ObrerenModuleType.Time, 0x03)] = new ObrerenTableDescriptor(0x03, "Timezones2", "Timezones2", new ObrerenSubIndexDescriptor("Timezone", "Timezone", typeof(string), ObrerenAccessMode.ReadOnly));

            // Local User Manager (OBREREN.USERMAN)
            tables[(ObrerenModuleType.UserManagement, 0x01)] = new ObrerenTableDescriptor(0x01, "UserName", "User Name", new ObrerenSubIndexDescriptor("UserName", "User Name", typeof(string), ObrerenAccessMode.ReadOnly));
            // UserManagement tables 0x01 to 0x04 each describe one read-only string element.
            // Adding and deleting users and groups is catalogued separately as UserManagement
            // transfer objects further down.
            tables[(ObrerenModuleType.UserManagement, 0x02)] = new ObrerenTableDescriptor(0x02, "Domain", "Domain", new ObrerenSubIndexDescriptor("Domain", "Domain", typeof(string), ObrerenAccessMode.ReadOnly));
            tables[(ObrerenModuleType.UserManagement, 0x03)] = new ObrerenTableDescriptor(0x03, "GroupMembership", "Group Membership", new ObrerenSubIndexDescriptor("GroupMembership", "Group Membership", typeof(string), ObrerenAccessMode.ReadOnly));
            tables[(ObrerenModuleType.UserManagement, 0x04)] = new ObrerenTableDescriptor(0x04, "LocalGroups", "Local Groups", new ObrerenSubIndexDescriptor("LocalGroups", "Local Groups", typeof(string), ObrerenAccessMode.ReadOnly));

            // Remote Access Service (OBREREN.RAS)
            tables[(ObrerenModuleType.RAS, 0x01)] = new ObrerenTableDescriptor(0x01, "Misc", "Misc", new Dictionary<byte, ObrerenSubIndexDescriptor>
            {
                [0x01] = new ObrerenSubIndexDescriptor("Enable", "Enable", typeof(bool)),
                [0x02] = new ObrerenSubIndexDescriptor("SlowConnection", "Slow Connection", typeof(bool)),
                [0x03] = new ObrerenSubIndexDescriptor("UseDHCP", "Use DHCP", typeof(bool)),
                [0x04] = new ObrerenSubIndexDescriptor("UseAutoAddresses", "Use Auto Addresses", typeof(bool)),
                [0x05] = new ObrerenSubIndexDescriptor("StaticIpCount", "Static Ip Count", typeof(uint)),
                [0x06] = new ObrerenSubIndexDescriptor("StaticIpStart", "Static Ip Start", typeof(string))
            });
            // The RAS list tables mix access modes. Line names and the user list are read-only,
            // while table 0x03 is explicitly ReadWrite, making each line's enabled flag the only
            // writable list in this module.
            tables[(ObrerenModuleType.RAS, 0x02)] = new ObrerenTableDescriptor(0x02, "LineNames", "Line Names", new ObrerenSubIndexDescriptor("Line", "Line", typeof(string), ObrerenAccessMode.ReadOnly));
            tables[(ObrerenModuleType.RAS, 0x03)] = new ObrerenTableDescriptor(0x03, "LineEnabled", "Line Enabled", new ObrerenSubIndexDescriptor("Enabled", "Enabled", typeof(bool), ObrerenAccessMode.ReadWrite));
            tables[(ObrerenModuleType.RAS, 0x04)] = new ObrerenTableDescriptor(0x04, "Userlist", "Userlist", new ObrerenSubIndexDescriptor("Username", "Username", typeof(string), ObrerenAccessMode.ReadOnly));

            // SMB Server (OBREREN.SMBSRV)
            tables[(ObrerenModuleType.SMB, 0x01)] = new ObrerenTableDescriptor(0x01, "SMBShareNames", "SMB Share Names", new ObrerenSubIndexDescriptor("ShareName", "Share Name", typeof(string), ObrerenAccessMode.ReadOnly));
            tables[(ObrerenModuleType.SMB, 0x02)] = new ObrerenTableDescriptor(0x02, "SMBPathNames", "SMB Path Names", new ObrerenSubIndexDescriptor("Path", "Path", typeof(string), ObrerenAccessMode.ReadOnly));
            // The table name "Userlist" also appears as RAS table 0x04. Name lookups in
            // TryGetParameters filter by module type first, so "Userlist" resolves to this table
            // under SMB and to the RAS one under RAS.
            tables[(ObrerenModuleType.SMB, 0x03)] = new ObrerenTableDescriptor(0x03, "Userlist", "Userlist", new ObrerenSubIndexDescriptor("Username", "Username", typeof(string), ObrerenAccessMode.ReadOnly));
            // Access rights are catalogued as a raw uint with no converter, so consumers see a
            // plain number. Setting them is registered separately as SMB transfer object 0x02.
            tables[(ObrerenModuleType.SMB, 0x04)] = new ObrerenTableDescriptor(0x04, "AccessRights", "Access rights", new ObrerenSubIndexDescriptor("Accessright", "Access right", typeof(uint), ObrerenAccessMode.ReadOnly));

            // TwinCAT Information (OBREREN.TCIO)
            tables[(ObrerenModuleType.TwinCAT, 0x01)] = new ObrerenTableDescriptor(0x01, "TcMisc", "Tc Misc", new Dictionary<byte, ObrerenSubIndexDescriptor>
            {
                [0x01] = new ObrerenSubIndexDescriptor("MajorVersion", "Major Version", typeof(ushort), ObrerenAccessMode.ReadOnly),
                [0x02] = new ObrerenSubIndexDescriptor("MinorVersion", "Minor Version", typeof(ushort), ObrerenAccessMode.ReadOnly),
                [0x03] = new ObrerenSubIndexDescriptor("Build", "Build", typeof(ushort), ObrerenAccessMode.ReadOnly),
                [0x04] = new ObrerenSubIndexDescriptor("AmsNetID", "Ams Net ID", typeof(string)),
                [0x05] = new ObrerenSubIndexDescriptor("RegLevel", "Reg Level", typeof(uint), ObrerenAccessMode.ReadOnly),
                [0x06] = new ObrerenSubIndexDescriptor("TwinCATStatus", "TwinCAT Status", typeof(ushort), ObrerenAccessMode.ReadOnly, ObrerenValueConverters.ToEnum<TwinCAT.Ads.AdsState>()),
                [0x07] = new ObrerenSubIndexDescriptor("RunAsDevice", "RunAsDevice", typeof(ushort)),
                [0x08] = new ObrerenSubIndexDescriptor("ShowTargetVisu", "ShowTargetVisu", typeof(ushort)),
                [0x09] = new ObrerenSubIndexDescriptor("LogFilesize", "Log File size", typeof(uint)),
                [0x0A] = new ObrerenSubIndexDescriptor("LogFilePath", "Log File Path", typeof(string)),
                [0x0B] = new ObrerenSubIndexDescriptor("TwinCATSystemID", "TwinCAT System ID", typeof(string), ObrerenAccessMode.ReadOnly),
                [0x0C] = new ObrerenSubIndexDescriptor("TwinCATRevision", "TwinCAT Revision", typeof(ushort), ObrerenAccessMode.ReadOnly),
                [0x0D] = new ObrerenSubIndexDescriptor("SecondssincelastTwinCATstatuschange", "Seconds since last TwinCAT status change", typeof(ulong), ObrerenAccessMode.ReadOnly, ObrerenValueConverters.SecondsToTimeSpan)
            });
            // Route data is split across tables 0x02 to 0x07, one field per table: name, address,
            // AMS address, flags, timeout and transport. Each table is read-only and has its own
            // value type.
            tables[(ObrerenModuleType.TwinCAT, 0x02)] = new ObrerenTableDescriptor(0x02, "TwinCATRouteName", "TwinCAT Route Name", new ObrerenSubIndexDescriptor("RouteName", "Route Name", typeof(string), ObrerenAccessMode.ReadOnly));
            tables[(ObrerenModuleType.TwinCAT, 0x03)] = new ObrerenTableDescriptor(0x03, "TwinCATRouteAddress", "TwinCAT Route Address", new ObrerenSubIndexDescriptor("RouteAddress", "Route Address", typeof(string), ObrerenAccessMode.ReadOnly));
            tables[(ObrerenModuleType.TwinCAT, 0x04)] = new ObrerenTableDescriptor(0x04, "TwinCATRouteAMSAddress", "TwinCAT Route AMS Address", new ObrerenSubIndexDescriptor("RouteAMS", "Route AMS", typeof(string), ObrerenAccessMode.ReadOnly));
            tables[(ObrerenModuleType.TwinCAT, 0x05)] = new ObrerenTableDescriptor(0x05, "TwinCATRouteFlags", "TwinCAT Route Flags", new ObrerenSubIndexDescriptor("Flags", "Flags", typeof(uint), ObrerenAccessMode.ReadOnly));
            tables[(ObrerenModuleType.TwinCAT, 0x06)] = new ObrerenTableDescriptor(0x06, "TwinCATRouteTimeout", "TwinCAT Route Timeout", new ObrerenSubIndexDescriptor("Timeout", "Timeout", typeof(uint), ObrerenAccessMode.ReadOnly));
            tables[(ObrerenModuleType.TwinCAT, 0x07)] = new ObrerenTableDescriptor(0x07, "TwinCATRouteTransport", "TwinCAT Route Transport", new ObrerenSubIndexDescriptor("Transport", "Transport", typeof(ushort), ObrerenAccessMode.ReadOnly));
            // Unlike the other keyed tables, this table's single entry sits under sub-index 0x00.
            // GetParameterName(TwinCAT, 0x08, 0x00) is the call that can reach "Logfile", while
            // sub-index 0x01 falls back to "SubIndex 1".
            tables[(ObrerenModuleType.TwinCAT, 0x08)] = new ObrerenTableDescriptor(0x08, "TwinCATLogfile", "TwinCAT Logfile", new Dictionary<byte, ObrerenSubIndexDescriptor>
            {
                [0x00] = new ObrerenSubIndexDescriptor("Logfile", "Logfile", typeof(string), ObrerenAccessMode.ReadOnly)
            });
            // Router figures are read-only. Memory sizes use ulong, counts use uint, and the debug
            // window flag is a bool.
            tables[(ObrerenModuleType.TwinCAT, 0x09)] = new ObrerenTableDescriptor(0x09, "TwinCATRouterInformation", "TwinCAT Router Information", new Dictionary<byte, ObrerenSubIndexDescriptor>
            {
                [0x01] = new ObrerenSubIndexDescriptor("RouterMemoryMaximum", "Router Memory Maximum", typeof(ulong), ObrerenAccessMode.ReadOnly),
                [0x02] = new ObrerenSubIndexDescriptor("RouterMemoryAvailable", "Router Memory Available", typeof(ulong), ObrerenAccessMode.ReadOnly),
                [0x03] = new ObrerenSubIndexDescriptor("RegisteredPorts", "Registered Ports", typeof(uint), ObrerenAccessMode.ReadOnly),
                [0x04] = new ObrerenSubIndexDescriptor("RegisteredDrivers", "Registered Drivers", typeof(uint), ObrerenAccessMode.ReadOnly),
                [0x05] = new ObrerenSubIndexDescriptor("RegisteredTransports", "Registered Transports", typeof(uint), ObrerenAccessMode.ReadOnly),
                [0x06] = new ObrerenSubIndexDescriptor("DebugWindow", "Debug Window", typeof(bool), ObrerenAccessMode.ReadOnly),
                [0x07] = new ObrerenSubIndexDescriptor("MailboxSize", "Mailbox Size", typeof(uint), ObrerenAccessMode.ReadOnly),
                [0x08] = new ObrerenSubIndexDescriptor("MailboxUsedEntries", "Mailbox Used Entries", typeof(uint), ObrerenAccessMode.ReadOnly)
            });
            // Name and display name differ here. TryGetParameters matches this table by either
            // "TwinCATOsExtendedInformation" or the longer display string, ignoring case.
            tables[(ObrerenModuleType.TwinCAT, 0x0A)] = new ObrerenTableDescriptor(0x0A, "TwinCATOsExtendedInformation", "TwinCAT and OS extended Information TcOs", new Dictionary<byte, ObrerenSubIndexDescriptor>
            {
                [0x01] = new ObrerenSubIndexDescriptor("TwinCATHeapMemoryMaximum", "TwinCAT Heap Memory Maximum", typeof(ulong), ObrerenAccessMode.ReadOnly),
                [0x02] = new ObrerenSubIndexDescriptor("TwinCATHeapMemoryAvailable", "TwinCAT Heap Memory Available", typeof(ulong), ObrerenAccessMode.ReadOnly)
            });

            // The Software tables use generic internal names such as "Name", "Company", "Date" and
            // "Version". A name lookup stays unambiguous only because TryGetParameters restricts
            // the search to one module type before comparing names.
            tables[(ObrerenModuleType.Software, 0x01)] = new ObrerenTableDescriptor(0x01, "Name", "Name", new ObrerenSubIndexDescriptor("Name", "Name", typeof(string), ObrerenAccessMode.ReadOnly));
            tables[(ObrerenModuleType.Software, 0x02)] = new ObrerenTableDescriptor(0x02, "Company", "Company", new ObrerenSubIndexDescriptor("Company", "Company", typeof(string), ObrerenAccessMode.ReadOnly));
            tables[(ObrerenModuleType.Software, 0x03)] = new ObrerenTableDescriptor(0x03, "Date", "Date", new ObrerenSubIndexDescriptor("Date", "Date", typeof(string), ObrerenAccessMode.ReadOnly));
            tables[(ObrerenModuleType.Software, 0x04)] = new ObrerenTableDescriptor(0x04, "Version", "Version", new ObrerenSubIndexDescriptor("Version", "Version", typeof(string), ObrerenAccessMode.ReadOnly));

            // Firewall (OBREREN.FW)
            tables[(ObrerenModuleType.Firewall, 0x01)] = new ObrerenTableDescriptor(0x01, "FirewallSettings", "Firewall Settings", new Dictionary<byte, ObrerenSubIndexDescriptor>
            {
                [0x01] = new ObrerenSubIndexDescriptor("ActivateIPv4", "Activate IPv4", typeof(bool)),
                [0x02] = new ObrerenSubIndexDescriptor("ActivateIPv6", "Activate IPv6", typeof(bool)),
                [0x03] = new ObrerenSubIndexDescriptor("Persist", "Persist", typeof(bool))
            });
            // Firewall rule fields are spread across list tables 0x02 to 0x0C, one field per
            // table. Flags, Protocol and Action attach enum converters made by calling
            // ToEnum<T>(), while Mask and UID stay plain numbers.
            tables[(ObrerenModuleType.Firewall, 0x02)] = new ObrerenTableDescriptor(0x02, "Flags", "Flags", new ObrerenSubIndexDescriptor("Flags", "Flags", typeof(uint), ObrerenAccessMode.ReadOnly, ObrerenValueConverters.ToEnum<ObrerenFirewallFlags>()));
            tables[(ObrerenModuleType.Firewall, 0x03)] = new ObrerenTableDescriptor(0x03, "Mask", "Mask", new ObrerenSubIndexDescriptor("Mask", "Mask", typeof(uint), ObrerenAccessMode.ReadOnly));
            tables[(ObrerenModuleType.Firewall, 0x04)] = new ObrerenTableDescriptor(0x04, "PrivateHost", "Private Host", new ObrerenSubIndexDescriptor("IPString", "IP String", typeof(string), ObrerenAccessMode.ReadOnly));
            tables[(ObrerenModuleType.Firewall, 0x05)] = new ObrerenTableDescriptor(0x05, "PublicHost", "Public Host", new ObrerenSubIndexDescriptor("IPString", "IP String", typeof(string), ObrerenAccessMode.ReadOnly));
            // The public host mask is typed string, while the Mask in table 0x03 is uint. Code
            // that reads both must not assume they share one representation.
            tables[(ObrerenModuleType.Firewall, 0x06)] = new ObrerenTableDescriptor(0x06, "PublicHostMask", "Public Host Mask", new ObrerenSubIndexDescriptor("Mask", "Mask", typeof(string), ObrerenAccessMode.ReadOnly));
            // The display names of tables 0x07, 0x09 and 0x0B are lower case ("protocol", "port
            // area", "description"). The case-insensitive comparisons in TryGetParameters still
            // match "Protocol" or "Description".
            tables[(ObrerenModuleType.Firewall, 0x07)] = new ObrerenTableDescriptor(0x07, "Protocol", "protocol", new ObrerenSubIndexDescriptor("Protocol", "Protocol", typeof(uint), ObrerenAccessMode.ReadOnly, ObrerenValueConverters.ToEnum<ObrerenFirewallProtocol>()));
            tables[(ObrerenModuleType.Firewall, 0x08)] = new ObrerenTableDescriptor(0x08, "Action", "Action", new ObrerenSubIndexDescriptor("Action", "Action", typeof(uint), ObrerenAccessMode.ReadOnly, ObrerenValueConverters.ToEnum<ObrerenFirewallAction>()));
            // The port range arrives as a uint and is rendered by PortRangeToString. That
            // converter is passed as a method group, while the enum converters are produced by a
            // generic factory call.
            tables[(ObrerenModuleType.Firewall, 0x09)] = new ObrerenTableDescriptor(0x09, "PortArea", "port area", new ObrerenSubIndexDescriptor("PortRange", "Port Range", typeof(uint), ObrerenAccessMode.ReadOnly, ObrerenValueConverters.PortRangeToString));
            // The name "TypeCode" and display name "Type & Code" both find this table in
            // TryGetParameters. The value is a ushort with no converter.
            tables[(ObrerenModuleType.Firewall, 0x0A)] = new ObrerenTableDescriptor(0x0A, "TypeCode", "Type & Code", new ObrerenSubIndexDescriptor("TypeCode", "Type & Code", typeof(ushort), ObrerenAccessMode.ReadOnly));
            tables[(ObrerenModuleType.Firewall, 0x0B)] = new ObrerenTableDescriptor(0x0B, "Description", "description", new ObrerenSubIndexDescriptor("Description", "Description", typeof(string), ObrerenAccessMode.ReadOnly));
            tables[(ObrerenModuleType.Firewall, 0x0C)] = new ObrerenTableDescriptor(0x0C, "UID", "UID", new ObrerenSubIndexDescriptor("UID", "UID", typeof(uint), ObrerenAccessMode.ReadOnly));

            // Display Control (OBREREN.DISPLAY)
            tables[(ObrerenModuleType.DisplayDevice, 0x01)] = new ObrerenTableDescriptor(0x01, "DeviceSettings", "Device settings", new Dictionary<byte, ObrerenSubIndexDescriptor>
            {
                [0x01] = new ObrerenSubIndexDescriptor("IDofactivedisplaymode", "ID of active display mode", typeof(byte))
            });
            tables[(ObrerenModuleType.DisplayDevice, 0x02)] = new ObrerenTableDescriptor(0x02, "DisplayModes", "Display modes", new ObrerenSubIndexDescriptor("Mode", "Mode", typeof(string), ObrerenAccessMode.ReadOnly));
            // The dim function table mixes read-only fields with ComPort, Brightness and Light.
            // Those three omit the access mode argument and so take whatever the sub-index
            // constructor supplies by default.
            tables[(ObrerenModuleType.DisplayDevice, 0x03)] = new ObrerenTableDescriptor(0x03, "DimFunction", "Dim function", new Dictionary<byte, ObrerenSubIndexDescriptor>
            {
                [0x01] = new ObrerenSubIndexDescriptor("IsPrimaryDisplay", "IsPrimaryDisplay", typeof(bool), ObrerenAccessMode.ReadOnly),
                [0x02] = new ObrerenSubIndexDescriptor("ComPort", "Com Port", typeof(string)),
                [0x03] = new ObrerenSubIndexDescriptor("Version", "Version", typeof(uint), ObrerenAccessMode.ReadOnly),
                [0x04] = new ObrerenSubIndexDescriptor("Brightness", "Brightness", typeof(uint)),
                [0x05] = new ObrerenSubIndexDescriptor("Light", "Light", typeof(bool))
            });

            // Enhanced Write Filter (OBREREN.EWF)
            tables[(ObrerenModuleType.EWF, 0x01)] = new ObrerenTableDescriptor(0x01, "VolumeName", "Volume Name", new ObrerenSubIndexDescriptor("VolumeName", "Volume Name", typeof(string), ObrerenAccessMode.ReadOnly));
            tables[(ObrerenModuleType.EWF, 0x02)] = new ObrerenTableDescriptor(0x02, "VolumeID", "Volume ID", new ObrerenSubIndexDescriptor("VolumeID", "Volume ID", typeof(string), ObrerenAccessMode.ReadOnly));
            tables[(ObrerenModuleType.EWF, 0x03)] = new ObrerenTableDescriptor(0x03, "State", "State", new ObrerenSubIndexDescriptor("State", "State", typeof(uint), ObrerenAccessMode.ReadOnly));
            tables[(ObrerenModuleType.EWF, 0x04)] = new ObrerenTableDescriptor(0x04, "Type", "type", new ObrerenSubIndexDescriptor("type", "type", typeof(uint), ObrerenAccessMode.ReadOnly));
            // Boot command is the only EWF table marked ReadWrite; the other four are read-only.
            // Apply (0x00) is the only transfer object registered for EWF.
            tables[(ObrerenModuleType.EWF, 0x05)] = new ObrerenTableDescriptor(0x05, "BootCommand", "Boot command", new ObrerenSubIndexDescriptor("Bootcommand", "Boot command", typeof(uint), ObrerenAccessMode.ReadWrite));

            // File Based Write Filter (OBREREN.FBWF)
            tables[(ObrerenModuleType.FBWF, 0x01)] = new ObrerenTableDescriptor(0x01, "CurrentState", "CurrentState", new Dictionary<byte, ObrerenSubIndexDescriptor>
            {
                [0x01] = new ObrerenSubIndexDescriptor("State", "State", typeof(uint), ObrerenAccessMode.ReadOnly),
                [0x02] = new ObrerenSubIndexDescriptor("Compression", "Compression", typeof(uint), ObrerenAccessMode.ReadOnly),
                [0x03] = new ObrerenSubIndexDescriptor("PreAllocation", "PreAllocation", typeof(uint), ObrerenAccessMode.ReadOnly)
            });
            // NextState repeats CurrentState's three sub-index names but omits the access mode, so
            // they take the constructor default instead of ReadOnly. The same current/next split
            // appears for UWF tables 0x01 and 0x02.
            tables[(ObrerenModuleType.FBWF, 0x02)] = new ObrerenTableDescriptor(0x02, "NextState", "NextState", new Dictionary<byte, ObrerenSubIndexDescriptor>
            {
                [0x01] = new ObrerenSubIndexDescriptor("State", "State", typeof(uint)),
                [0x02] = new ObrerenSubIndexDescriptor("Compression", "Compression", typeof(uint)),
                [0x03] = new ObrerenSubIndexDescriptor("PreAllocation", "PreAllocation", typeof(uint))
            });
            // Volumes and Exclusions are read-only lists here. Adding or removing exclusions and
            // protected volumes is catalogued as FBWF transfer objects 0x01 to 0x04.
            tables[(ObrerenModuleType.FBWF, 0x03)] = new ObrerenTableDescriptor(0x03, "Volumes", "Volumes", new ObrerenSubIndexDescriptor("Volume", "Volume", typeof(string), ObrerenAccessMode.ReadOnly));
            tables[(ObrerenModuleType.FBWF, 0x04)] = new ObrerenTableDescriptor(0x04, "Exclusions", "Exclusions", new ObrerenSubIndexDescriptor("Exclusions", "Exclusions", typeof(string), ObrerenAccessMode.ReadOnly));

            // Unified Write Filter (OBREREN.UWF)
            tables[(ObrerenModuleType.UWF, 0x01)] = new ObrerenTableDescriptor(0x01, "CurrentState", "CurrentState", new Dictionary<byte, ObrerenSubIndexDescriptor>
            {
                [0x01] = new ObrerenSubIndexDescriptor("State", "State", typeof(bool), ObrerenAccessMode.ReadOnly),
                [0x02] = new ObrerenSubIndexDescriptor("OverlayMode", "Overlay Mode", typeof(uint), ObrerenAccessMode.ReadOnly),
                [0x03] = new ObrerenSubIndexDescriptor("OverlaySizeMB", "Overlay Size [MB]", typeof(uint), ObrerenAccessMode.ReadOnly)
            });
            // UWF State is a bool, while FBWF State is a uint. The same sub-index name carries a
            // different value type in each module, so value handling must go by the descriptor's
            // type, not its name.
            tables[(ObrerenModuleType.UWF, 0x02)] = new ObrerenTableDescriptor(0x02, "NextState", "NextState", new Dictionary<byte, ObrerenSubIndexDescriptor>
            {
                [0x01] = new ObrerenSubIndexDescriptor("State", "State", typeof(bool)),
                [0x02] = new ObrerenSubIndexDescriptor("OverlayMode", "Overlay Mode", typeof(uint)),
                [0x03] = new ObrerenSubIndexDescriptor("OverlaySizeMB", "Overlay Size [MB]", typeof(uint))
            });
            tables[(ObrerenModuleType.UWF, 0x03)] = new ObrerenTableDescriptor(0x03, "Volumes", "Volumes", new ObrerenSubIndexDescriptor("Volume", "Volume", typeof(string), ObrerenAccessMode.ReadOnly));
            // Tables 0x04 and 0x05 share the sub-index name "Volumeprotectionstate", so only the
            // table name tells current from next state. Both are read-only, unlike the writable
            // UWF NextState table 0x02.
            tables[(ObrerenModuleType.UWF, 0x04)] = new ObrerenTableDescriptor(0x04, "VolumeProtectionCurrentStates", "Volume Protection Current States", new ObrerenSubIndexDescriptor("Volumeprotectionstate", "Volume protection state", typeof(bool), ObrerenAccessMode.ReadOnly));
            tables[(ObrerenModuleType.UWF, 0x05)] = new ObrerenTableDescriptor(0x05, "VolumeProtectionNextStates", "Volume Protection Next States", new ObrerenSubIndexDescriptor("Volumeprotectionstate", "Volume protection state", typeof(bool), ObrerenAccessMode.ReadOnly));
            tables[(ObrerenModuleType.UWF, 0x06)] = new ObrerenTableDescriptor(0x06, "Exclusions", "Exclusions", new ObrerenSubIndexDescriptor("Exclusions", "Exclusions", typeof(string), ObrerenAccessMode.ReadOnly));
            // CPU frequency uses the Constant access mode. The NIC MAC address is the only other
            // sub-index in the catalog with that mode.
            tables[(ObrerenModuleType.CPU, 0x01)] = new ObrerenTableDescriptor(0x01, "CPUProperties", "CPU Properties", new Dictionary<byte, ObrerenSubIndexDescriptor>
            {
                [0x01] = new ObrerenSubIndexDescriptor("CPUfrequency", "CPU frequency", typeof(uint), ObrerenAccessMode.Constant),
                [0x02] = new ObrerenSubIndexDescriptor("CurrentCPUUsage", "Current CPU Usage (%)", typeof(ushort), ObrerenAccessMode.ReadOnly),
                [0x03] = new ObrerenSubIndexDescriptor("CurrentCPUTemperatureC", "Current CPU Temperature (°C)", typeof(short), ObrerenAccessMode.ReadOnly)
            });
            // Sub-indices 0x06 and 0x07 repeat 0x01 and 0x02 as ulong values, while the uint pair
            // cannot hold amounts above 4294967295.
            tables[(ObrerenModuleType.Memory, 0x01)] = new ObrerenTableDescriptor(0x01, "Memory", "Memory", new Dictionary<byte, ObrerenSubIndexDescriptor>
            {
                [0x01] = new ObrerenSubIndexDescriptor("ProgramMemoryAllocated", "Program Memory Allocated", typeof(uint), ObrerenAccessMode.ReadOnly),
                [0x02] = new ObrerenSubIndexDescriptor("ProgramMemoryAvailable", "Program Memory Available", typeof(uint), ObrerenAccessMode.ReadOnly),
                [0x03] = new ObrerenSubIndexDescriptor("StorageMemoryAllocated", "Storage Memory Allocated", typeof(uint), ObrerenAccessMode.ReadOnly),
                [0x04] = new ObrerenSubIndexDescriptor("StorageMemoryAvailable", "Storage Memory Available", typeof(uint), ObrerenAccessMode.ReadOnly),
                [0x05] = new ObrerenSubIndexDescriptor("MemoryDivision", "Memory Division", typeof(uint)),
                [0x06] = new ObrerenSubIndexDescriptor("ProgramMemoryAllocated64bit", "Program Memory Allocated (64-bit)", typeof(ulong), ObrerenAccessMode.ReadOnly),
                [0x07] = new ObrerenSubIndexDescriptor("ProgramMemoryAvailable64bit", "Program Memory Available (64-bit)", typeof(ulong), ObrerenAccessMode.ReadOnly)
            });
            tables[(ObrerenModuleType.OS, 0x01)] = new ObrerenTableDescriptor(0x01, "OS", "OS", new Dictionary<byte, ObrerenSubIndexDescriptor>
            {
                [0x01] = new ObrerenSubIndexDescriptor("OSMajorVersion", "OS Major Version", typeof(uint), ObrerenAccessMode.ReadOnly),
                [0x02] = new ObrerenSubIndexDescriptor("OSMinorVersion", "OS Minor Version", typeof(uint), ObrerenAccessMode.ReadOnly),
                [0x03] = new ObrerenSubIndexDescriptor("OSBuild", "OS Build", typeof(uint), ObrerenAccessMode.ReadOnly),
                [0x04] = new ObrerenSubIndexDescriptor("CSDVersion", "CSD Version", typeof(string), ObrerenAccessMode.ReadOnly)
            });
            // Uptime is a ulong run through SecondsToTimeSpan. The same converter is attached to
            // the uint battery runtime, the int time offset and the ulong TwinCAT status age, so
            // it receives several raw integer types.
            tables[(ObrerenModuleType.OS, 0x02)] = new ObrerenTableDescriptor(0x02, "OSExtended", "OS Extended", new Dictionary<byte, ObrerenSubIndexDescriptor>
            {
                [0x01] = new ObrerenSubIndexDescriptor("Uptimeinseconds", "Uptime in seconds", typeof(ulong), ObrerenAccessMode.ReadOnly, ObrerenValueConverters.SecondsToTimeSpan)
            });
            // Fan speed is typed short, giving a raw range of -32768 to 32767.
            tables[(ObrerenModuleType.Fan, 0x01)] = new ObrerenTableDescriptor(0x01, "FanProperties", "Fan Properties", new Dictionary<byte, ObrerenSubIndexDescriptor>
            {
                [0x01] = new ObrerenSubIndexDescriptor("Fanspeedrpm", "Fan speed (rpm)", typeof(short), ObrerenAccessMode.ReadOnly)
            });
            // Operating time is the only entry converted with MinutesToTimeSpan. Temperatures and
            // input voltages are signed ints, so values below zero can be represented.
            tables[(ObrerenModuleType.Mainboard, 0x01)] = new ObrerenTableDescriptor(0x01, "MainboardInformation", "Mainboard Information", new Dictionary<byte, ObrerenSubIndexDescriptor>
            {
                [0x01] = new ObrerenSubIndexDescriptor("MainboardType", "Mainboard Type", typeof(string), ObrerenAccessMode.ReadOnly),
                [0x02] = new ObrerenSubIndexDescriptor("SerialNumber", "Serial Number", typeof(string), ObrerenAccessMode.ReadOnly),
                [0x03] = new ObrerenSubIndexDescriptor("ProductionDate", "Production Date", typeof(string), ObrerenAccessMode.ReadOnly),
                [0x04] = new ObrerenSubIndexDescriptor("BootCount", "Boot Count", typeof(uint), ObrerenAccessMode.ReadOnly),
                [0x05] = new ObrerenSubIndexDescriptor("OperatingTimeinMinutes", "Operating Time in Minutes", typeof(uint), ObrerenAccessMode.ReadOnly, ObrerenValueConverters.MinutesToTimeSpan),
                [0x06] = new ObrerenSubIndexDescriptor("MinBoardTemperatureC", "Min Board Temperature (°C)", typeof(int), ObrerenAccessMode.ReadOnly),
                [0x07] = new ObrerenSubIndexDescriptor("MaxBoardTemperatureC", "Max Board Temperature (°C)", typeof(int), ObrerenAccessMode.ReadOnly),
                [0x08] = new ObrerenSubIndexDescriptor("MinInputVoltagemV", "Min Input Voltage (mV)", typeof(int), ObrerenAccessMode.ReadOnly),
                [0x09] = new ObrerenSubIndexDescriptor("MaxInputVoltagemV", "Max Input Voltage (mV)", typeof(int), ObrerenAccessMode.ReadOnly),
                [0x0A] = new ObrerenSubIndexDescriptor("MainboardTemperatureC", "Mainboard Temperature (°C)", typeof(short), ObrerenAccessMode.ReadOnly)
            });

            // The BIOS major and minor numbers come as bytes next to a separate BIOS version
            // string, so consumers may see the same version in both forms.
            tables[(ObrerenModuleType.Mainboard, 0x02)] = new ObrerenTableDescriptor(0x02, "VersionInformation", "Version Information", new Dictionary<byte, ObrerenSubIndexDescriptor>
            {
                [0x01] = new ObrerenSubIndexDescriptor("Mainboardrevision", "Mainboard revision", typeof(byte), ObrerenAccessMode.ReadOnly),
                [0x02] = new ObrerenSubIndexDescriptor("BiosMajorVersion", "Bios Major Version", typeof(byte), ObrerenAccessMode.ReadOnly),
                [0x03] = new ObrerenSubIndexDescriptor("BiosMinorVersion", "Bios Minor Version", typeof(byte), ObrerenAccessMode.ReadOnly),
                [0x04] = new ObrerenSubIndexDescriptor("BIOSVersion", "BIOS Version", typeof(string), ObrerenAccessMode.ReadOnly)
            });

            // Tables 0x03 to 0x06 all have the display name "Voltage Information" and differ only
            // in internal name. TryGetParameters stops at the first table whose Name or
            // DisplayName matches, so "Voltage Information" returns whichever of the four the
            // dictionary enumerates first. An exact internal name such as "VoltageValues" selects
            // one table.
            tables[(ObrerenModuleType.Mainboard, 0x03)] = new ObrerenTableDescriptor(0x03, "VoltageNames", "Voltage Information", new ObrerenSubIndexDescriptor("Name", "Name", typeof(string), ObrerenAccessMode.ReadOnly));
            tables[(ObrerenModuleType.Mainboard, 0x04)] = new ObrerenTableDescriptor(0x04, "VoltageLocations", "Voltage Information", new ObrerenSubIndexDescriptor("Location", "Location", typeof(short), ObrerenAccessMode.ReadOnly));
            tables[(ObrerenModuleType.Mainboard, 0x05)] = new ObrerenTableDescriptor(0x05, "VoltageValues", "Voltage Information", new ObrerenSubIndexDescriptor("VoltagemV", "Voltage (mV)", typeof(short), ObrerenAccessMode.ReadOnly));
            tables[(ObrerenModuleType.Mainboard, 0x06)] = new ObrerenTableDescriptor(0x06, "VoltageNominals", "Voltage Information", new ObrerenSubIndexDescriptor("NominalVoltagemV", "Nominal Voltage (mV)", typeof(short), ObrerenAccessMode.ReadOnly));
            // The GPIO pin state omits the access mode and so takes the constructor default, while
            // the pin direction in table 0x08 is read-only.
            tables[(ObrerenModuleType.Mainboard, 0x07)] = new ObrerenTableDescriptor(0x07, "GPIO1State", "GPIO1 State", new ObrerenSubIndexDescriptor("PinState", "Pin State", typeof(byte)));
            tables[(ObrerenModuleType.Mainboard, 0x08)] = new ObrerenTableDescriptor(0x08, "GPIO1InOut", "GPIO1 In/Out", new ObrerenSubIndexDescriptor("PinDirection", "Pin Direction", typeof(byte), ObrerenAccessMode.ReadOnly));
            // Of the DiskManagement tables 0x01 to 0x06, only VolumeLabel (0x02) is not marked
            // read-only.
            tables[(ObrerenModuleType.DiskManagement, 0x01)] = new ObrerenTableDescriptor(0x01, "DriveLetter", "DriveLetter", new ObrerenSubIndexDescriptor("Driveletter", "Drive letter", typeof(string), ObrerenAccessMode.ReadOnly));
            tables[(ObrerenModuleType.DiskManagement, 0x02)] = new ObrerenTableDescriptor(0x02, "VolumeLabel", "Volume Label", new ObrerenSubIndexDescriptor("VolumeLabel", "Volume Label", typeof(string)));
            tables[(ObrerenModuleType.DiskManagement, 0x03)] = new ObrerenTableDescriptor(0x03, "FileSystem", "FileSystem", new ObrerenSubIndexDescriptor("Filesystemname", "Filesystem name", typeof(string), ObrerenAccessMode.ReadOnly));
            tables[(ObrerenModuleType.DiskManagement, 0x04)] = new ObrerenTableDescriptor(0x04, "DriveType", "Drive Type", new ObrerenSubIndexDescriptor("Drivetype", "Drive type", typeof(uint), ObrerenAccessMode.ReadOnly));
            // Total size and free space use ulong, since byte counts of a volume can exceed the
            // uint maximum of 4294967295.
            tables[(ObrerenModuleType.DiskManagement, 0x05)] = new ObrerenTableDescriptor(0x05, "TotalSize", "Total size (Bytes)", new ObrerenSubIndexDescriptor("Volumesize", "Volume size", typeof(ulong), ObrerenAccessMode.ReadOnly));
            tables[(ObrerenModuleType.DiskManagement, 0x06)] = new ObrerenTableDescriptor(0x06, "FreeSpace", "Free space (Bytes)", new ObrerenSubIndexDescriptor("Freespace", "Free space", typeof(ulong), ObrerenAccessMode.ReadOnly));

            // Raid tables are registered at 0x01 to 0x04 and 0x09 to 0x0A. IDs 0x05 to 0x08 have
            // no entry, so TryGetTable returns false for them and GetParameterName falls back to
            // its generic "SubIndex n" label.
            tables[(ObrerenModuleType.Raid, 0x01)] = new ObrerenTableDescriptor(0x01, "ControllerInfo", "Controller Info", new Dictionary<byte, ObrerenSubIndexDescriptor>
            {
                [0x01] = new ObrerenSubIndexDescriptor("State", "State", typeof(uint), ObrerenAccessMode.ReadOnly),
                [0x02] = new ObrerenSubIndexDescriptor("OfflineReason", "Offline Reason", typeof(uint), ObrerenAccessMode.ReadOnly)
            });
            tables[(ObrerenModuleType.Raid, 0x02)] = new ObrerenTableDescriptor(0x02, "RAIDSetType", "RAID Set: Type", new ObrerenSubIndexDescriptor("Type", "Type", typeof(byte), ObrerenAccessMode.ReadOnly));
            tables[(ObrerenModuleType.Raid, 0x03)] = new ObrerenTableDescriptor(0x03, "RAIDSetStateInfo", "RAID Set: State & Info", new ObrerenSubIndexDescriptor("StateInfo", "State & Info", typeof(ushort), ObrerenAccessMode.ReadOnly));
            tables[(ObrerenModuleType.Raid, 0x04)] = new ObrerenTableDescriptor(0x04, "RAIDSetHardDisks", "RAID Set: Hard disks", new ObrerenSubIndexDescriptor("Harddisks", "Hard disks", typeof(byte), ObrerenAccessMode.ReadOnly));

            tables[(ObrerenModuleType.Raid, 0x09)] = new ObrerenTableDescriptor(0x09, "HardDiskSerialNumber", "Hard disk: Serial number", new ObrerenSubIndexDescriptor("SerialNumber", "Serial Number", typeof(string), ObrerenAccessMode.ReadOnly));
            tables[(ObrerenModuleType.Raid, 0x0A)] = new ObrerenTableDescriptor(0x0A, "HardDiskState", "Hard disk: State", new ObrerenSubIndexDescriptor("State", "State", typeof(byte), ObrerenAccessMode.ReadOnly));

            // UPS Information (OBREREN.UPS)
            tables[(ObrerenModuleType.UPS, 0x01)] = new ObrerenTableDescriptor(0x01, "UPSInformation", "UPS Information", new Dictionary<byte, ObrerenSubIndexDescriptor>
            {
                [0x01] = new ObrerenSubIndexDescriptor("UPSModel", "UPS Model", typeof(string), ObrerenAccessMode.ReadOnly),
                [0x02] = new ObrerenSubIndexDescriptor("VendorName", "Vendor Name", typeof(string), ObrerenAccessMode.ReadOnly),
                [0x03] = new ObrerenSubIndexDescriptor("Version", "Version", typeof(byte), ObrerenAccessMode.ReadOnly),
                [0x04] = new ObrerenSubIndexDescriptor("Revision", "Revision", typeof(byte), ObrerenAccessMode.ReadOnly),
                [0x05] = new ObrerenSubIndexDescriptor("Build", "Build", typeof(ushort), ObrerenAccessMode.ReadOnly),
                [0x06] = new ObrerenSubIndexDescriptor("SerialNumber", "Serial Number", typeof(string), ObrerenAccessMode.ReadOnly),
                [0x07] = new ObrerenSubIndexDescriptor("PowerStatus", "Power-Status", typeof(byte), ObrerenAccessMode.ReadOnly, ObrerenValueConverters.ToEnum<ObrerenUpsPowerStatus>()),
                [0x08] = new ObrerenSubIndexDescriptor("CommunicationStatus", "Communication Status", typeof(byte), ObrerenAccessMode.ReadOnly, ObrerenValueConverters.ToEnum<ObrerenUpsCommStatus>()),
                [0x09] = new ObrerenSubIndexDescriptor("BatteryStatus", "Battery Status", typeof(byte), ObrerenAccessMode.ReadOnly, ObrerenValueConverters.ToEnum<ObrerenUpsBatteryStatus>()),
                [0x0A] = new ObrerenSubIndexDescriptor("BatteryCapacity", "Battery Capacity (%)", typeof(byte), ObrerenAccessMode.ReadOnly),
                [0x0B] = new ObrerenSubIndexDescriptor("BatteryRuntimes", "Battery Runtime (s)", typeof(uint), ObrerenAccessMode.ReadOnly, ObrerenValueConverters.SecondsToTimeSpan),
                [0x0C] = new ObrerenSubIndexDescriptor("PersistentPowerFailCount", "Persistent Power Fail Count", typeof(bool), ObrerenAccessMode.ReadOnly),
                [0x0D] = new ObrerenSubIndexDescriptor("PowerFailCounter", "Power Fail Counter", typeof(uint), ObrerenAccessMode.ReadOnly),
                [0x0E] = new ObrerenSubIndexDescriptor("FanError", "Fan Error", typeof(bool), ObrerenAccessMode.ReadOnly),
                [0x0F] = new ObrerenSubIndexDescriptor("NoBattery", "No Battery", typeof(bool), ObrerenAccessMode.ReadOnly),
                [0x10] = new ObrerenSubIndexDescriptor("TestCapacity", "Test Capacity", typeof(bool)),
                [0x11] = new ObrerenSubIndexDescriptor("BatteryReplaceDate", "Battery Replace Date", typeof(string), ObrerenAccessMode.ReadOnly),
                [0x12] = new ObrerenSubIndexDescriptor("IntervalServiceStatus", "Interval Service Status", typeof(bool), ObrerenAccessMode.ReadOnly)
            });
            // UPS GPIO pin information uses a keyed layout with three read-only values. The
            // address is a ushort, while offset and params are bytes.
            tables[(ObrerenModuleType.UPS, 0x02)] = new ObrerenTableDescriptor(0x02, "UPSGPIOPinInformation", "UPS GPIO Pin Information", new Dictionary<byte, ObrerenSubIndexDescriptor>
            {
                [0x01] = new ObrerenSubIndexDescriptor("Address", "Address", typeof(ushort), ObrerenAccessMode.ReadOnly),
                [0x02] = new ObrerenSubIndexDescriptor("Offset", "Offset", typeof(byte), ObrerenAccessMode.ReadOnly),
                [0x03] = new ObrerenSubIndexDescriptor("Params", "Params", typeof(byte), ObrerenAccessMode.ReadOnly)
            });
            // The large drive geometry counts (cylinders, sectors, tracks) are ulong, while heads
            // and partition count are uint.
            tables[(ObrerenModuleType.PhysicalDrive, 0x01)] = new ObrerenTableDescriptor(0x01, "DriveProperties", "Drive Properties", new Dictionary<byte, ObrerenSubIndexDescriptor>
            {
                [0x01] = new ObrerenSubIndexDescriptor("Index", "Index", typeof(uint), ObrerenAccessMode.ReadOnly),
                [0x02] = new ObrerenSubIndexDescriptor("Caption", "Caption", typeof(string), ObrerenAccessMode.ReadOnly),
                [0x03] = new ObrerenSubIndexDescriptor("LogicalPartitions", "Logical Partitions", typeof(string), ObrerenAccessMode.ReadOnly),
                [0x04] = new ObrerenSubIndexDescriptor("PartitionCount", "Partition Count", typeof(uint), ObrerenAccessMode.ReadOnly),
                [0x05] = new ObrerenSubIndexDescriptor("TotalCylinders", "Total Cylinders", typeof(ulong), ObrerenAccessMode.ReadOnly),
                [0x06] = new ObrerenSubIndexDescriptor("TotalHeads", "Total Heads", typeof(uint), ObrerenAccessMode.ReadOnly),
                [0x07] = new ObrerenSubIndexDescriptor("TotalSectors", "Total Sectors", typeof(ulong), ObrerenAccessMode.ReadOnly),
                [0x08] = new ObrerenSubIndexDescriptor("TotalTracks", "Total Tracks", typeof(ulong), ObrerenAccessMode.ReadOnly)
            });
            // S.M.A.R.T. data is spread across list tables 0x02 to 0x07, one field per table. Raw
            // data is a string, IDs, values and thresholds are bytes, and status flags are a
            // ushort.
            tables[(ObrerenModuleType.PhysicalDrive, 0x02)] = new ObrerenTableDescriptor(0x02, "SMARTAttributeIDs", "S.M.A.R.T. Attribute IDs", new ObrerenSubIndexDescriptor("AttributeID", "Attribute ID", typeof(byte), ObrerenAccessMode.ReadOnly));
            tables[(ObrerenModuleType.PhysicalDrive, 0x03)] = new ObrerenTableDescriptor(0x03, "SMARTStatusFlags", "S.M.A.R.T. Status Flags", new ObrerenSubIndexDescriptor("StatusFlag", "Status Flag", typeof(ushort), ObrerenAccessMode.ReadOnly));
            tables[(ObrerenModuleType.PhysicalDrive, 0x04)] = new ObrerenTableDescriptor(0x04, "SMARTCurrentValues", "S.M.A.R.T. Current Values", new ObrerenSubIndexDescriptor("CurrentValue", "Current Value", typeof(byte), ObrerenAccessMode.ReadOnly));
            tables[(ObrerenModuleType.PhysicalDrive, 0x05)] = new ObrerenTableDescriptor(0x05, "SMARTWorstValues", "S.M.A.R.T. Worst Values", new ObrerenSubIndexDescriptor("WorstValue", "Worst Value", typeof(byte), ObrerenAccessMode.ReadOnly));
            tables[(ObrerenModuleType.PhysicalDrive, 0x06)] = new ObrerenTableDescriptor(0x06, "SMARTRawData", "S.M.A.R.T. Raw Data", new ObrerenSubIndexDescriptor("RawData", "Raw Data", typeof(string), ObrerenAccessMode.ReadOnly));
            tables[(ObrerenModuleType.PhysicalDrive, 0x07)] = new ObrerenTableDescriptor(0x07, "SMARTThresholds", "S.M.A.R.T. Thresholds", new ObrerenSubIndexDescriptor("Threshold", "Threshold", typeof(byte), ObrerenAccessMode.ReadOnly));

            // MassStorage tables 0x01 to 0x0F mostly use the same string for Name and DisplayName,
            // so either spelling finds them in TryGetParameters. The two percentage tables 0x08
            // and 0x0B are signed short, while the wear and error counters are ulong.
            tables[(ObrerenModuleType.MassStorage, 0x01)] = new ObrerenTableDescriptor(0x01, "SerialNumber", "Serial number", new ObrerenSubIndexDescriptor("Serialnumber", "Serial number", typeof(string), ObrerenAccessMode.ReadOnly));
            tables[(ObrerenModuleType.MassStorage, 0x02)] = new ObrerenTableDescriptor(0x02, "SATAPort", "SATA-Port", new ObrerenSubIndexDescriptor("SATAPort", "SATA-Port", typeof(byte), ObrerenAccessMode.ReadOnly));
            tables[(ObrerenModuleType.MassStorage, 0x03)] = new ObrerenTableDescriptor(0x03, "PartitionLetters", "Partition-letter(s)", new ObrerenSubIndexDescriptor("Partitionletters", "Partition-letter(s)", typeof(string), ObrerenAccessMode.ReadOnly));
            tables[(ObrerenModuleType.MassStorage, 0x04)] = new ObrerenTableDescriptor(0x04, "DriveName", "DriveName", new ObrerenSubIndexDescriptor("DriveName", "DriveName", typeof(string), ObrerenAccessMode.ReadOnly));
            tables[(ObrerenModuleType.MassStorage, 0x05)] = new ObrerenTableDescriptor(0x05, "DriveType", "DriveType", new ObrerenSubIndexDescriptor("DriveType", "DriveType", typeof(byte), ObrerenAccessMode.ReadOnly));
            tables[(ObrerenModuleType.MassStorage, 0x06)] = new ObrerenTableDescriptor(0x06, "EraseCountAverage", "EraseCountAverage", new ObrerenSubIndexDescriptor("EraseCountAverage", "EraseCountAverage", typeof(ulong), ObrerenAccessMode.ReadOnly));
            tables[(ObrerenModuleType.MassStorage, 0x07)] = new ObrerenTableDescriptor(0x07, "EraseCountSpecified", "EraseCountSpecified", new ObrerenSubIndexDescriptor("EraseCountSpecified", "EraseCountSpecified", typeof(ulong), ObrerenAccessMode.ReadOnly));
            tables[(ObrerenModuleType.MassStorage, 0x08)] = new ObrerenTableDescriptor(0x08, "EraseCyclesLeftPercent", "EraseCyclesLeftPercent", new ObrerenSubIndexDescriptor("EraseCyclesLeftPercent", "EraseCyclesLeftPercent", typeof(short), ObrerenAccessMode.ReadOnly));
            tables[(ObrerenModuleType.MassStorage, 0x09)] = new ObrerenTableDescriptor(0x09, "SpareBlocksRemaining", "SpareBlocksRemaining", new ObrerenSubIndexDescriptor("SpareBlocksRemaining", "SpareBlocksRemaining", typeof(ulong), ObrerenAccessMode.ReadOnly));
            tables[(ObrerenModuleType.MassStorage, 0x0A)] = new ObrerenTableDescriptor(0x0A, "SpareBlocksInitial", "SpareBlocksInitial", new ObrerenSubIndexDescriptor("SpareBlocksInitial", "SpareBlocksInitial", typeof(ulong), ObrerenAccessMode.ReadOnly));
            tables[(ObrerenModuleType.MassStorage, 0x0B)] = new ObrerenTableDescriptor(0x0B, "SpareBlocksLeftPercent", "SpareBlocksLeftPercent", new ObrerenSubIndexDescriptor("SpareBlocksLeftPercent", "SpareBlocksLeftPercent", typeof(short), ObrerenAccessMode.ReadOnly));
            tables[(ObrerenModuleType.MassStorage, 0x0C)] = new ObrerenTableDescriptor(0x0C, "ReallocatedSectors", "ReallocatedSectors", new ObrerenSubIndexDescriptor("ReallocatedSectors", "ReallocatedSectors", typeof(ulong), ObrerenAccessMode.ReadOnly));
            tables[(ObrerenModuleType.MassStorage, 0x0D)] = new ObrerenTableDescriptor(0x0D, "SpinRetries", "SpinRetries", new ObrerenSubIndexDescriptor("SpinRetries", "SpinRetries", typeof(ulong), ObrerenAccessMode.ReadOnly));
            tables[(ObrerenModuleType.MassStorage, 0x0E)] = new ObrerenTableDescriptor(0x0E, "PendingSectors", "PendingSectors", new ObrerenSubIndexDescriptor("PendingSectors", "PendingSectors", typeof(ulong), ObrerenAccessMode.ReadOnly));
            tables[(ObrerenModuleType.MassStorage, 0x0F)] = new ObrerenTableDescriptor(0x0F, "UltraDmaCrcErrors", "UltraDmaCrcErrors", new ObrerenSubIndexDescriptor("UltraDmaCrcErrors", "UltraDmaCrcErrors", typeof(ulong), ObrerenAccessMode.ReadOnly));

            // OnboardFail (OBREREN.ONBOARD_FAIL)
            tables[(ObrerenModuleType.IO, 0x01)] = new ObrerenTableDescriptor(0x01, "OnboardEtherCATP", "Onboard EtherCAT P", new Dictionary<byte, ObrerenSubIndexDescriptor>
            {
                [0x01] = new ObrerenSubIndexDescriptor("Usstate", "Us state", typeof(bool)),
                [0x02] = new ObrerenSubIndexDescriptor("Usdefault", "Us default", typeof(bool)),
                [0x03] = new ObrerenSubIndexDescriptor("Upstate", "Up state", typeof(bool)),
                [0x04] = new ObrerenSubIndexDescriptor("Updefault", "Up default", typeof(bool))
            });

            // Virtual (OBREREN.VIRTUAL)
            tables[(ObrerenModuleType.Misc, 0x01)] = new ObrerenTableDescriptor(0x01, "Miscellaneous", "Miscellaneous", new Dictionary<byte, ObrerenSubIndexDescriptor>
            {
                [0x01] = new ObrerenSubIndexDescriptor("StartupNumlockState", "Startup Numlock State", typeof(bool)),
                [0x02] = new ObrerenSubIndexDescriptor("CERemoteDisplayState", "CE Remote Display State", typeof(bool), ObrerenAccessMode.ReadOnly),
                [0x03] = new ObrerenSubIndexDescriptor("CERemoteDisplayEnabled", "CE Remote Display Enabled", typeof(bool)),
                [0x04] = new ObrerenSubIndexDescriptor("SecurityWizardEnabled", "SecurityWizardEnabled", typeof(bool)),
                [0x05] = new ObrerenSubIndexDescriptor("AutoLogonUser", "AutoLogonUser", typeof(string), ObrerenAccessMode.ReadOnly),
                [0x06] = new ObrerenSubIndexDescriptor("AutoGenerateCertificates", "AutoGenerateCertificates", typeof(bool))
            });

            // Configuration transfer objects

            // TcpIpServer (NIC) write commands
            transfers[(ObrerenModuleType.NIC, 0x00)] = new ObrerenTransferObjectDescriptor(0x00, "ReleaseRenewAddress", "IP Release/Renew Address", "Triggers a DHCP release/renew on the NIC adapter.", typeof(NicReleaseRenewInput));
            // Name lookup also finds this entry: TryGetTransferObject(NIC, "setip") returns it,
            // because method names are compared ignoring case.
            transfers[(ObrerenModuleType.NIC, 0x01)] = new ObrerenTransferObjectDescriptor(0x01, "SetIp", "Set IP, Subnet and Default Gateway", "Configures static IP, subnet mask and default gateway on the NIC adapter.", typeof(NicSetIpInput));

            // Local User Manager (UserMan)
            transfers[(ObrerenModuleType.UserManagement, 0x00)] = new ObrerenTransferObjectDescriptor(0x00, "AddUser", "Add User", "Adds a new local user account to the system.", typeof(AddUserInput));
            // UserManagement transfer numbers skip 0x02. TryGetTransferObject(UserManagement,
            // 0x02) returns false, while 0x00, 0x01 and 0x03 to 0x06 resolve.
            transfers[(ObrerenModuleType.UserManagement, 0x01)] = new ObrerenTransferObjectDescriptor(0x01, "DeleteUser", "Delete User", "Deletes an existing local user account.", typeof(DeleteUserInput));
            transfers[(ObrerenModuleType.UserManagement, 0x03)] = new ObrerenTransferObjectDescriptor(0x03, "SetGroupMembership", "Set Group Membership", "Sets user group membership (add or remove).", typeof(SetGroupMembershipInput));
            transfers[(ObrerenModuleType.UserManagement, 0x04)] = new ObrerenTransferObjectDescriptor(0x04, "CreateGroup", "Create Group", "Creates a new local group.", typeof(CreateGroupInput));
            transfers[(ObrerenModuleType.UserManagement, 0x05)] = new ObrerenTransferObjectDescriptor(0x05, "DeleteGroup", "Delete Group", "Deletes an existing local group.", typeof(DeleteGroupInput));
            // Method names are unique within UserManagement, so a name lookup of
            // "SetPasswordSecure" cannot hit another entry. RAS "SetPassword" is never searched
            // here, because the scan is limited to one module type.
            transfers[(ObrerenModuleType.UserManagement, 0x06)] = new ObrerenTransferObjectDescriptor(0x06, "SetPasswordSecure", "SetPassword Secure", "Changes the password for a user account (secure variant with old+new password).", typeof(SetPasswordSecureInput));

            // Remote Access Service (RAS)
            transfers[(ObrerenModuleType.RAS, 0x00)] = new ObrerenTransferObjectDescriptor(0x00, "SetPassword", "Set Password", "Sets the RAS connection password.", typeof(string));
            // RAS Apply is object 0x01, while Apply for DisplayDevice, EWF, FBWF and UWF is 0x00.
            // The same method name sits at different numbers in different modules, so both number
            // and name lookups need the module type.
            transfers[(ObrerenModuleType.RAS, 0x01)] = new ObrerenTransferObjectDescriptor(0x01, "Apply", "Apply", "Applies pending RAS configuration changes.", typeof(uint));

            // SMB Server (SmbSrv)
            transfers[(ObrerenModuleType.SMB, 0x00)] = new ObrerenTransferObjectDescriptor(0x00, "AddShare", "Add Share", "Creates a new SMB file share.", typeof(SmbAddShareInput));
            transfers[(ObrerenModuleType.SMB, 0x01)] = new ObrerenTransferObjectDescriptor(0x01, "DelShare", "Del Share", "Removes an existing SMB file share.", typeof(SmbDelShareInput));
            // SMB commands 0x00 to 0x02 each take a dedicated input type. Only one type argument
            // is passed, unlike Dir, GetFile and WriteFile below.
            transfers[(ObrerenModuleType.SMB, 0x02)] = new ObrerenTransferObjectDescriptor(0x02, "SetAccessRights", "Set user Access rights", "Sets user access rights on an SMB file share.", typeof(SmbSetAccessRightsInput));

            // TwinCAT Information (TcIO)
            transfers[(ObrerenModuleType.TwinCAT, 0x00)] = new ObrerenTransferObjectDescriptor(0x00, "AddRoute", "Add Route", "Adds an ADS route to the local route table.", typeof(TwinCatAddRouteInput));
            // Route commands are numbered 0x00 and 0x01, separately from the route list tables
            // 0x02 to 0x07 of the same module.
            transfers[(ObrerenModuleType.TwinCAT, 0x01)] = new ObrerenTransferObjectDescriptor(0x01, "DelRoute", "Del Route", "Removes an ADS route from the local route table.", typeof(TwinCatDelRouteInput));

            // Firewall (FW)
            transfers[(ObrerenModuleType.Firewall, 0x00)] = new ObrerenTransferObjectDescriptor(0x00, "AddRule", "Add Rule", "Adds a new firewall rule.", typeof(FirewallAddRuleInput));
            transfers[(ObrerenModuleType.Firewall, 0x01)] = new ObrerenTransferObjectDescriptor(0x01, "DeleteRule", "Delete Rule", "Removes an existing firewall rule.", typeof(FirewallDeleteRuleInput));

            // File System Object (FSO)
            transfers[(ObrerenModuleType.FileSystemObject, 0x00)] = new ObrerenTransferObjectDescriptor(0x00, "Dir", "Dir", "Returns all files and subdirectories of a given directory path (directory browsing).", typeof(FsoDirInput), typeof(FsoDirOutput));
            // FileSystemObject has transfer objects but no configuration tables.
            // TryGetTables("FileSystemObject") therefore returns false with only the header, while
            // TryGetTransferObjects(FileSystemObject) returns six descriptors. Dir, GetFile and
            // WriteFile pass a second type argument, as do ScreenShot and both ReadExclusions
            // entries.
            transfers[(ObrerenModuleType.FileSystemObject, 0x01)] = new ObrerenTransferObjectDescriptor(0x01, "GetFile", "Get File", "Reads data from a file (supports continuation handle for large files).", typeof(FsoGetFileInput), typeof(FsoGetFileOutput));
            transfers[(ObrerenModuleType.FileSystemObject, 0x02)] = new ObrerenTransferObjectDescriptor(0x02, "WriteFile", "Write File", "Writes data to a file (supports continuation handle for large files).", typeof(FsoWriteFileInput), typeof(FsoWriteFileOutput));
            transfers[(ObrerenModuleType.FileSystemObject, 0x03)] = new ObrerenTransferObjectDescriptor(0x03, "CopyFile", "Copy File", "Copies or moves a file to a target path.", typeof(FsoCopyFileInput));
            transfers[(ObrerenModuleType.FileSystemObject, 0x04)] = new ObrerenTransferObjectDescriptor(0x04, "DeleteFile", "Delete File", "Deletes a file or directory.", typeof(FsoDeleteFileInput));
            transfers[(ObrerenModuleType.FileSystemObject, 0x05)] = new ObrerenTransferObjectDescriptor(0x05, "mkdir", "Create Directory", "Creates a new directory.", typeof(FsoMkdirInput));

            // Display Control (Display)
            transfers[(ObrerenModuleType.DisplayDevice, 0x00)] = new ObrerenTransferObjectDescriptor(0x00, "Apply", "Apply", "Applies pending display configuration changes.", typeof(uint));
            // ScreenShot passes typeof(string) for both type arguments.
            transfers[(ObrerenModuleType.DisplayDevice, 0x01)] = new ObrerenTransferObjectDescriptor(0x01, "ScreenShot", "Screen Shot", "Captures a screenshot from the display device.", typeof(string), typeof(string));

            // Enhanced Write Filter (Ewf)
            transfers[(ObrerenModuleType.EWF, 0x00)] = new ObrerenTransferObjectDescriptor(0x00, "Apply", "Apply", "Applies pending EWF configuration changes.", typeof(uint));

            // File Based Write Filter (FBWF)
            transfers[(ObrerenModuleType.FBWF, 0x00)] = new ObrerenTransferObjectDescriptor(0x00, "Apply", "Apply", "Applies pending FBWF configuration changes.", typeof(uint));
            // FBWF and UWF register similar command sets with the same method names but different
            // numbering. FBWF has Restore at 0x05 and Commit at 0x06, while UWF has no Restore and
            // uses 0x05 for Commit and 0x06 for ReadExclusions. Code that maps between the two
            // modules must go by method name, not number.
            transfers[(ObrerenModuleType.FBWF, 0x01)] = new ObrerenTransferObjectDescriptor(0x01, "AddExclusion", "Add Exclusion", "Adds a path to the FBWF exclusion list.", typeof(string));
            transfers[(ObrerenModuleType.FBWF, 0x02)] = new ObrerenTransferObjectDescriptor(0x02, "RemoveExclusion", "Remove Exclusion", "Removes a path from the FBWF exclusion list.", typeof(string));
            transfers[(ObrerenModuleType.FBWF, 0x03)] = new ObrerenTransferObjectDescriptor(0x03, "AddProtectedVolume", "Add Protected Volume", "Adds a volume to the FBWF protected volume list.", typeof(string));
            transfers[(ObrerenModuleType.FBWF, 0x04)] = new ObrerenTransferObjectDescriptor(0x04, "RemoveProtectedVolume", "Remove Protected Volume", "Removes a volume from the FBWF protected volume list.", typeof(string));
            transfers[(ObrerenModuleType.FBWF, 0x05)] = new ObrerenTransferObjectDescriptor(0x05, "Restore", "Restore", "Restores a file from the FBWF overlay.", typeof(string));
            transfers[(ObrerenModuleType.FBWF, 0x06)] = new ObrerenTransferObjectDescriptor(0x06, "Commit", "Commit", "Commits the FBWF overlay to the protected volume.", typeof(string));
            // ReadExclusions is 0x07 here but 0x06 under UWF.
            transfers[(ObrerenModuleType.FBWF, 0x07)] = new ObrerenTransferObjectDescriptor(0x07, "ReadExclusions", "Read Exclusions", "Reads the current FBWF exclusion list.", typeof(string), typeof(string));

            // Unified Write Filter (UWF)
            transfers[(ObrerenModuleType.UWF, 0x00)] = new ObrerenTransferObjectDescriptor(0x00, "Apply", "Apply", "Applies pending UWF configuration changes.", typeof(uint));
            transfers[(ObrerenModuleType.UWF, 0x01)] = new ObrerenTransferObjectDescriptor(0x01, "AddExclusion", "Add Exclusion", "Adds a path to the UWF exclusion list.", typeof(string));
            transfers[(ObrerenModuleType.UWF, 0x02)] = new ObrerenTransferObjectDescriptor(0x02, "RemoveExclusion", "Remove Exclusion", "Removes a path from the UWF exclusion list.", typeof(string));
            transfers[(ObrerenModuleType.UWF, 0x03)] = new ObrerenTransferObjectDescriptor(0x03, "AddProtectedVolume", "Add Protected Volume", "Adds a volume to the UWF protected volume list.", typeof(string));
            transfers[(ObrerenModuleType.UWF, 0x04)] = new ObrerenTransferObjectDescriptor(0x04, "RemoveProtectedVolume", "Remove Protected Volume", "Removes a volume from the UWF protected volume list.", typeof(string));
            transfers[(ObrerenModuleType.UWF, 0x05)] = new ObrerenTransferObjectDescriptor(0x05, "Commit", "Commit", "Commits the UWF overlay to the protected volume.", typeof(string));
            transfers[(ObrerenModuleType.UWF, 0x06)] = new ObrerenTransferObjectDescriptor(0x06, "ReadExclusions", "Read Exclusions", "Reads the current UWF exclusion list.", typeof(string), typeof(string));

            // Virtual (Misc) - Windows CE System Tasks
            transfers[(ObrerenModuleType.Misc, 0x00)] = new ObrerenTransferObjectDescriptor(0x00, "RestoreFactorySettings", "Restore Factory Settings", "Restores the device to factory settings (Windows CE only).", typeof(MiscRestoreFactorySettingsInput));
            // The Misc commands 0x00 to 0x02 each take a dedicated input type. Misc also has table
            // 0x01 under the same number space in the other dictionary.
            transfers[(ObrerenModuleType.Misc, 0x01)] = new ObrerenTransferObjectDescriptor(0x01, "Reboot", "Reboot", "Triggers a system reboot.", typeof(MiscRebootInput));
            transfers[(ObrerenModuleType.Misc, 0x02)] = new ObrerenTransferObjectDescriptor(0x02, "SetAutoLogon", "SetAutoLogon", "Sets automatic logon credentials (BigWindows only).", typeof(MiscSetAutoLogonInput));

            // Both dictionaries are returned as one tuple so a single static initializer builds
            // them together. The two field declarations then pick out Tables and TransferObjects
            // by name.
            return (tables, transfers);
        }

        /// <summary>
        /// Builds the General-area catalog, keyed by raw (module ID, table ID) bytes.
        /// </summary>
        private static Dictionary<(byte ModuleId, byte TableId), ObrerenTableDescriptor> BuildGeneralCatalog()
        {
            // Indexer initializer syntax is used, so a repeated key would overwrite silently. The
            // identity object entry is keyed (0x01, 0x08) while its descriptor is constructed with
            // table ID 0x18. TryGetTable(area, ...) matches on the key only.
            return new Dictionary<(byte, byte), ObrerenTableDescriptor>
            {
                // The four tables under module ID 0x00 each hold one read-only value at sub-index
                // 0x00, and each descriptor's table ID equals the key's second byte.
                [(0x00, 0x00)] = new ObrerenTableDescriptor(0x00, "DeviceType", "Device Type", new Dictionary<byte, ObrerenSubIndexDescriptor>
                {
                    [0x00] = new ObrerenSubIndexDescriptor("DeviceType", "Device Type", typeof(uint), ObrerenAccessMode.ReadOnly)
                }),
                [(0x00, 0x08)] = new ObrerenTableDescriptor(0x08, "DeviceName", "Device Name", new Dictionary<byte, ObrerenSubIndexDescriptor>
                {
                    [0x00] = new ObrerenSubIndexDescriptor("DeviceName", "Device Name", typeof(string), ObrerenAccessMode.ReadOnly)
                }),
                [(0x00, 0x09)] = new ObrerenTableDescriptor(0x09, "HardwareVersion", "Hardware Version", new Dictionary<byte, ObrerenSubIndexDescriptor>
                {
                    [0x00] = new ObrerenSubIndexDescriptor("HardwareVersion", "Hardware Version", typeof(string), ObrerenAccessMode.ReadOnly)
                }),
                [(0x00, 0x0A)] = new ObrerenTableDescriptor(0x0A, "OsImageVersion", "OS/Image Version", new Dictionary<byte, ObrerenSubIndexDescriptor>
                {
                    [0x00] = new ObrerenSubIndexDescriptor("OsImageVersion", "OS/Image Version", typeof(string), ObrerenAccessMode.ReadOnly)
                }),
                [(0x01, 0x08)] = new ObrerenTableDescriptor(0x18, "IdentityObject", "Identity Object", new Dictionary<byte, ObrerenSubIndexDescriptor>
                {
                    [0x01] = new ObrerenSubIndexDescriptor("VendorId", "Vendor ID", typeof(uint), ObrerenAccessMode.ReadOnly),
                    [0x02] = new ObrerenSubIndexDescriptor("ProductCode", "Product Code", typeof(uint), ObrerenAccessMode.ReadOnly),
                    [0x03] = new ObrerenSubIndexDescriptor("RevisionNumber", "Revision Number", typeof(uint), ObrerenAccessMode.ReadOnly),
                    [0x04] = new ObrerenSubIndexDescriptor("SerialNumber", "Serial Number", typeof(uint), ObrerenAccessMode.ReadOnly)
                })
            };
        }

        /// <summary>
        /// Builds the Device-area catalog, which the area methods also use for any area other than
        /// General and ServiceTransfer.
        /// </summary>
        private static Dictionary<(byte ModuleId, byte TableId), ObrerenTableDescriptor> BuildDeviceCatalog()
        {
            // Except for (0x00, 0x00), each descriptor here is constructed with a table ID that
            // differs from the key's table byte; for example, key (0x01, 0x00) has descriptor ID
            // 0x10. Lookups compare keys, so a descriptor's own ID is never used to find these
            // tables.
            return new Dictionary<(byte, byte), ObrerenTableDescriptor>
            {
                // Device info holds three byte values, so the number of modules it can report
                // ranges from 0 to 255.
                [(0x00, 0x00)] = new ObrerenTableDescriptor(0x00, "DeviceInfo", "Device Info", new Dictionary<byte, ObrerenSubIndexDescriptor>
                {
                    [0x01] = new ObrerenSubIndexDescriptor("NumberOfModules", "Number of Modules", typeof(byte), ObrerenAccessMode.ReadOnly),
                    [0x02] = new ObrerenSubIndexDescriptor("VersionHi", "Version (high)", typeof(byte), ObrerenAccessMode.ReadOnly),
                    [0x03] = new ObrerenSubIndexDescriptor("VersionLo", "Version (low)", typeof(byte), ObrerenAccessMode.ReadOnly)
                }),
                [(0x01, 0x00)] = new ObrerenTableDescriptor(0x10, "ModuleTypesList", "Module Types List", new ObrerenSubIndexDescriptor("ModuleType", "Module Type", typeof(ushort), ObrerenAccessMode.ReadOnly)),
                [(0x02, 0x00)] = new ObrerenTableDescriptor(0x20, "ModuleIdList", "Module ID List", new ObrerenSubIndexDescriptor("ModuleId", "Module ID", typeof(byte), ObrerenAccessMode.ReadOnly)),
                [(0x06, 0x00)] = new ObrerenTableDescriptor(0x60, "ModuleNamesList", "Module Names List", new ObrerenSubIndexDescriptor("ModuleName", "Module Name", typeof(string), ObrerenAccessMode.ReadOnly)),
                [(0x9F, 0x00)] = new ObrerenTableDescriptor(0xF0, "SerialNumber", "Serial Number", new Dictionary<byte, ObrerenSubIndexDescriptor>
                {
                    [0x00] = new ObrerenSubIndexDescriptor("SerialNumber", "Serial Number", typeof(string), ObrerenAccessMode.ReadOnly)
                })
            };
        }

        /// <summary>
        /// Builds the single ServiceTransfer table together with its sub-index layout. The layout
        /// is returned as the tuple's second item so the same dictionary can be exposed as
        /// ServiceTransferTemplate.
        /// </summary>
        private static (Dictionary<(byte, byte), ObrerenTableDescriptor>, Dictionary<byte, ObrerenSubIndexDescriptor>) BuildServiceTransferCatalog()
        {
            // Len and Status are read-only, and Status passes through an enum converter. Trigger
            // is WriteOnly, the only sub-index in the whole catalog with that mode.
            var transferParams = new Dictionary<byte, ObrerenSubIndexDescriptor>
            {
                [0x00] = new ObrerenSubIndexDescriptor("Len", "Len", typeof(uint), ObrerenAccessMode.ReadOnly),
                [0x01] = new ObrerenSubIndexDescriptor("Trigger", "Trigger", typeof(uint), ObrerenAccessMode.WriteOnly),
                [0x02] = new ObrerenSubIndexDescriptor("Status", "Status", typeof(byte), ObrerenAccessMode.ReadOnly, ObrerenValueConverters.ToEnum<ObrerenOperationStatus>()),
                [0x03] = new ObrerenSubIndexDescriptor("StatusAndData", "Status and Data", typeof(string), ObrerenAccessMode.ReadOnly)
            };

            var tables = new Dictionary<(byte, byte), ObrerenTableDescriptor>
            {
                // Only key (0x00, 0x00) exists, so TryGetTable(ServiceTransfer, m, t) succeeds
                // only when both m and t are 0.
                [(0x00, 0x00)] = new ObrerenTableDescriptor(0x00, "ServiceTransfer", "Service Transfer", transferParams)
            };

            // The same transferParams reference goes into both tuple items, so the template and
            // table (0x00, 0x00) start from one dictionary.
            return (tables, transferParams);
        }

        #region Tables

        /// <summary>
        /// Attempts to get all table descriptors (including the module header) for the given module type name.
        /// </summary>
        /// <param name="moduleId">Module type name.</param>
        /// <param name="ret">Resulting table descriptors, if found.</param>
        /// <returns>True if any configuration table was found for the module type; otherwise, false.</returns>
        public static bool TryGetTables(string moduleId, out IEnumerable<ObrerenTableDescriptor>? ret)
        {
            // ret starts as null, so each early false return leaves it null.
            ret = null;
            if (string.IsNullOrEmpty(moduleId))
            {
                return false;
            }

            // Enum.TryParse with ignoreCase set accepts "nic" as well as "NIC". It also accepts
            // numeric strings, even for values with no named member; those then match no
            // configuration table.
            if (!Enum.TryParse(moduleId, true, out ObrerenModuleType moduleType))
            {
                return false;
            }

            // A new list is built on every call, so callers never receive the catalog's own
            // collection.
            var items = new System.Collections.Generic.List<ObrerenTableDescriptor>();
            // The header goes in first for every module type, matching the table-0 rule in
            // TryGetTable.
            items.Add(s_moduleHeader);
            // A full scan over all configuration tables, filtered on the module type part of the
            // key. The tables after the header come in dictionary enumeration order.
            foreach (var kv in s_configurationTables)
            {
                if (kv.Key.Item1 == moduleType)
                {
                    items.Add(kv.Value);
                }
            }

            ret = items;
            // The header alone does not count as a hit. NIC gives the header plus one table, so
            // Count is 2 and the result is true. FileSystemObject has no tables, so Count is 1 and
            // the result is false, yet ret still holds that one-item list rather than null.
            return items.Count > 1;
        }

        /// <summary>
        /// Attempts to get the sub-indices for a given module type name and table name.
        /// </summary>
        /// <param name="moduleId">Module type name.</param>
        /// <param name="tableId">Table name within the module; if empty, the sub-indices of all tables are returned.</param>
        /// <param name="ret">Resulting sub-indices, if found.</param>
        /// <returns>True if the table and sub-indices were found; otherwise, false.</returns>
        public static bool TryGetParameters(string moduleId, string tableId, out IEnumerable<ObrerenSubIndexDescriptor>? ret)
        {
            ret = null;
            if (string.IsNullOrEmpty(moduleId))
            {
                return false;
            }

            // Same parsing rules as TryGetTables: a null, empty or unparsable module name returns
            // false with ret left null.
            if (!Enum.TryParse(moduleId, true, out ObrerenModuleType moduleType))
            {
                return false;
            }

            ObrerenTableDescriptor? table;

            // An empty tableId switches to a module-wide listing that gathers sub-indices from the
            // header and from every table of this module type.
            if (string.IsNullOrEmpty(tableId))
            {
                var subs = new List<ObrerenSubIndexDescriptor>();
                // Each descriptor exposes either keyed Entries or a single ArrayElement. Keyed
                // tables contribute all their entries, and list-style tables contribute their one
                // element descriptor.
                if (s_moduleHeader.Entries != null)
                {
                    subs.AddRange(s_moduleHeader.Entries.Values);
                }
                else if (s_moduleHeader.ArrayElement != null)
                {
                    subs.Add(s_moduleHeader.ArrayElement);
                }

                // Same module-type filter as TryGetTables. Duplicate sub-index names across
                // tables, such as the two Timezone tables, are kept, not merged.
                foreach (var kv in s_configurationTables)
                {
                    if (kv.Key.Item1 == moduleType)
                    {
                        if (kv.Value.Entries != null)
                        {
                            subs.AddRange(kv.Value.Entries.Values);
                        }
                        else if (kv.Value.ArrayElement != null)
                        {
                            subs.Add(kv.Value.ArrayElement);
                        }
                    }
                }

                // The header is added first, so this can succeed even for a module type with no
                // configuration tables, unlike TryGetTables.
                if (subs.Count > 0)
                {
                    ret = subs;
                    return true;
                }
                return false;
            }

            // find by table name (not ID) in configuration tables for given module
            table = null;
            // Name search compares both Name and DisplayName, ignoring case, and the first table
            // in enumeration order that matches wins. The Mainboard "Voltage Information" tables
            // show where this choice matters.
            foreach (var kv in s_configurationTables)
            {
                if (kv.Key.Item1 == moduleType)
                {
                    if (string.Equals(kv.Value.Name, tableId, StringComparison.OrdinalIgnoreCase) || string.Equals(kv.Value.DisplayName, tableId, StringComparison.OrdinalIgnoreCase))
                    {
                        table = kv.Value;
                        break;
                    }
                }
            }

            // If not found in configuration tables, check the module header
            if (table == null)
            {
                // The header is checked only after the module's own tables. A module table named
                // "ModuleHeader" or "Module Header" would therefore take precedence over it.
                if (string.Equals(s_moduleHeader.Name, tableId, StringComparison.OrdinalIgnoreCase) || string.Equals(s_moduleHeader.DisplayName, tableId, StringComparison.OrdinalIgnoreCase))
                {
                    table = s_moduleHeader;
                }
            }

            if (table == null)
            {
                return false;
            }

            // Returns the dictionary's Values collection itself rather than a copied list, in the
            // dictionary's order.
            if (table.Entries != null)
            {
                ret = table.Entries.Values;
                return true;
            }
            else if (table.ArrayElement != null)
            {
                // A list-style table is returned as a one-element array holding its element
                // descriptor.
                ret = new ObrerenSubIndexDescriptor[] { table.ArrayElement };
                return true;
            }
            else
            {
                // A table with neither layout counts as not found, even though the name matched.
                return false;
            }
        }

        /// <summary>
        /// Attempts to get the table descriptor for the given area, module ID, and table ID.
        /// </summary>
        /// <param name="area">Addressing area (General or Device).</param>
        /// <param name="moduleId">Module ID.</param>
        /// <param name="tableId">Table ID.</param>
        /// <param name="descriptor">Resulting table descriptor, if found.</param>
        /// <returns>True if a table descriptor was found; otherwise, false.</returns>
        public static bool TryGetTable(ObrerenArea area, byte moduleId, byte tableId, out ObrerenTableDescriptor descriptor)
        {
            // Every area other than General and ServiceTransfer is looked up in the device
            // tables.
            var dict = area == ObrerenArea.General ? s_generalTables : area == ObrerenArea.ServiceTransfer ? s_serviceTransferTables : s_deviceTables;
            // Example: TryGetTable(General, 0x00, 0x08) finds DeviceName, while
            // TryGetTable(Device, 0x00, 0x08) returns false because the device catalog has no such
            // key.
            return dict.TryGetValue((moduleId, tableId), out descriptor);
        }

        /// <summary>
        /// Attempts to find all table descriptors that belong to a given area.
        /// </summary>
        /// <param name="area">Addressing area (General or Device).</param>
        /// <param name="tables">Resulting enumerable of table descriptors, if found.</param>
        /// <returns>True if any table descriptors were found; otherwise, false.</returns>
        public static bool TryGetAreaTables(ObrerenArea area, out IEnumerable<ObrerenTableDescriptor> tables)
        {
            // Copies the selected catalog's values into a new list, using the same area mapping as
            // TryGetTable: General and ServiceTransfer by name, everything else to the device
            // tables.
            var list = new List<ObrerenTableDescriptor>(area == ObrerenArea.General ? s_generalTables.Values : area == ObrerenArea.ServiceTransfer ? s_serviceTransferTables.Values : s_deviceTables.Values);
            // An empty catalog gives a null out value and false. Each of the three catalogs built
            // above holds at least one table.
            tables = list.Count > 0 ? list : null;
            return list.Count > 0;
        }

        /// <summary>
        /// Gets all area-level table entries, including their module and table IDs.
        /// </summary>
        /// <param name="area">Addressing area (General, Device or ServiceTransfer).</param>
        /// <returns>Enumerable of tuples containing module ID, table ID, and descriptor.</returns>
        public static IEnumerable<(byte ModuleId, byte TableId, ObrerenTableDescriptor Descriptor)> GetAreaTableEntries(ObrerenArea area)
        {
            // Explicit arms plus a default arm to the device catalog give the same area mapping as
            // the other area methods.
            var dict = area switch
            {
                ObrerenArea.General => s_generalTables,
                ObrerenArea.Device => s_deviceTables,
                ObrerenArea.ServiceTransfer => s_serviceTransferTables,
                _ => s_deviceTables
            };

            var list = new List<(byte, byte, ObrerenTableDescriptor)>();
            foreach (var kv in dict)
            {
                // Each key tuple is split into ModuleId and TableId next to the descriptor, so
                // callers see the lookup key. In the Device area that key, for example (0x01,
                // 0x00), differs from the descriptor's own ID 0x10.
                list.Add((kv.Key.Item1, kv.Key.Item2, kv.Value));
            }

            return list;
        }

        #endregion

        #region Configuration Transfer Object Commands

        /// <summary>
        /// Attempts to get a transfer object descriptor from the configuration-level catalog,
        /// looked up by module type and table ID.
        /// </summary>
        public static bool TryGetTransferObject(ObrerenModuleType moduleType, byte tableId, [NotNullWhen(true)] out ObrerenTransferObjectDescriptor? descriptor)
        {
            // Direct key lookup. NotNullWhen(true) lets callers use descriptor without a null
            // check after a true result.
            return s_configurationTransferObjects.TryGetValue((moduleType, tableId), out descriptor);
        }

        /// <summary>
        /// Attempts to get a transfer object descriptor from the configuration-level catalog by module type and method name.
        /// </summary>
        /// <param name="moduleType">Module type (e.g., NIC, UserManagement).</param>
        /// <param name="methodName">Method name (e.g., "ReleaseRenewAddress", "AddUser").</param>
        /// <param name="descriptor">Resulting descriptor, if found.</param>
        /// <returns>True if a descriptor was found; otherwise, false.</returns>
        public static bool TryGetTransferObject(ObrerenModuleType moduleType, string methodName, out ObrerenTransferObjectDescriptor? descriptor)
        {
            bool ret = false;
            descriptor = null;
            // The name lookup reuses TryGetTransferObjects and scans the results instead of using
            // a name index. A module type with no transfer objects returns false right away.
            if (TryGetTransferObjects(moduleType, out IEnumerable<ObrerenTransferObjectDescriptor>? transferObjects))
            {
                foreach (ObrerenTransferObjectDescriptor transferObject in transferObjects)
                {
                    // Ordinal comparison ignoring case, and the first match wins. (FBWF, "apply")
                    // returns the 0x00 descriptor, while (Time, "Apply") returns false because
                    // Time has no transfer objects.
                    if (transferObject.MethodName.Equals(methodName, StringComparison.OrdinalIgnoreCase))
                    {
                        descriptor = transferObject;
                        ret = true;
                        break;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Attempts to get all transfer object descriptors from the configuration-level catalog for a given module type.
        /// </summary>
        /// <param name="moduleType">Module type (e.g., NIC, UserManagement).</param>
        /// <param name="transferObjects">Resulting enumerable of descriptors, if found.</param>
        /// <returns>True if any descriptors were found; otherwise, false.</returns>
        public static bool TryGetTransferObjects(ObrerenModuleType moduleType, out IEnumerable<ObrerenTransferObjectDescriptor>? transferObjects)
        {
            // Scans every transfer object and keeps those whose key has this module type, in
            // dictionary enumeration order.
            var list = new List<ObrerenTransferObjectDescriptor>();
            foreach (KeyValuePair<(ObrerenModuleType, byte), ObrerenTransferObjectDescriptor> kv in s_configurationTransferObjects)
            {
                if (kv.Key.Item1 == moduleType)
                {
                    list.Add(kv.Value);
                }
            }
            // No match gives a null out value and false. For example, CPU has a configuration
            // table but no transfer objects, so it lands here.
            transferObjects = list.Count > 0 ? list : null;
            return list.Count > 0;
        }
        #endregion
    }
}
