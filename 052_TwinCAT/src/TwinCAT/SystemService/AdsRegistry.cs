/*
 * Reads registry values from this machine or from a remote TwinCAT device, chosen by whether the
 * AMS NetId is local. Local reads open the subkey under the given base key with Microsoft.Win32.
 * Remote reads send ADS ReadWrite requests to the device's system service port at index group 200,
 * with the key path and value name marshaled back to back as the request. Each remote value read
 * creates a session with a fresh owner token if the address has none, and calls RemoveOwned with
 * that token in finally. ReadStaticRoutes walks the remote route subkeys by index and builds each
 * route from three value reads.
 */
namespace TwinCAT.SystemService
{
    using TwinCAT;
    using TwinCAT.Ads;
    using TwinCAT.Core;
    using TwinCAT.TypeSystem;
    using TwinCAT.Utilities;
    using System;
    using System.Globalization;
    using System.Runtime.InteropServices;
    using Microsoft.Win32;
    using System.Net;
    using System.Globalization;
    using System.Resources;

    /// <summary>
    /// Class for read and write actions in the registry of a (remote) system
    /// </summary>
    public static class AdsRegistry
    {
        /// <summary>
        /// ADS index group used by every request in this class; the index offset is 0 for a value
        /// read and the subkey position when ReadStaticRoutes enumerates subkeys.
        /// </summary>
        private const uint RemoteRegistryIndexGroup = 200;

        #region remote access methods
        
        /// <summary>
        /// Read the number of PLC systems configured
        /// </summary>
        public static int ReadNoOfPlcSystems(AmsNetId netid, TimeSpan timeout)
        {
            if (netid == null) throw new ArgumentNullException(nameof(netid));

            // Returns the DWORD from the PLC key under HKEY_LOCAL_MACHINE, read from this machine
            // for a local NetId and otherwise from the device, with ReadDWord's argument checks
            // and exceptions.
            return ReadDWord( netid, TcReg.KeyNamePathPlc, "NumberOfRunTimeSystems", Registry.LocalMachine, timeout);
        }

        /// <summary>
        /// Method to read the static(configured) routes on a remote device via registry
        /// </summary>
        /// <param name="netId">The ams netid to read the routes from</param>
        /// <param name="timeout">The timeout for the read operation</param>
        /// <returns>A collection of the ams routes</returns>
        /// <remarks>
        /// <note type = "warning" >
        /// The reading of routes is not available on the following devices:<br/>
        /// </note>
        /// <list type="bullet">
        ///  <item>CX51x0</item>
        ///  <item>CX78x0</item>
        ///  <item>C69x0</item>
        /// </list>
        /// <b>Examples</b><br/>
        /// <code>
        ///  [C#]
        ///  var netId = new AmsNetId("192.168.0.20.1.1");
        ///  var routes = AdsRegistry.ReadStaticRoutes( netId, TimeSpan.FromSeconds(5) );
        ///  foreach(var route in routes)
        /// {
        ///   // do something with the route
        /// }
        /// </code>
        /// </remarks>
        public static ConfiguredRouteCollection ReadStaticRoutes(AmsNetId netId, TimeSpan timeout)
        {
            // Routes in the result are compared by their NetId.
            var ret = new ConfiguredRouteCollection(RouteTargetEqualityComparer<RouteTarget>.NetId);

            // The read buffer receives one subkey name per request, and the marshaled key path
            // must fit in the 1024-byte write buffer.
            byte[] readBytes = new byte[1024];
            byte[] writeBytes = new byte[1024];
            AmsAddress address = new AmsAddress(netId, AmsPort.SystemService);
            object sessionOwner = new object();

            // A session is created only when none exists yet for this device's system service
            // address; either way its connection is used for every request in the loop.
            if (!Sessions.Contains(address))
            {
                Sessions.CreateSession(address, sessionOwner);
            }
            
            var connection = Sessions[address].GetConnectionOrThrow();

            int index = 0;
            int readBytesLength = 0;

            string key = TcReg.PathRemote;
            AdsErrorCode errorCode = AdsErrorCode.NoError;
            // Each pass asks for the subkey at position index under the routes path. Any error
            // code ends the loop instead of throwing, so a device that fails at index 0 yields an
            // empty collection, and with subkeys at 0, 1 and 2 and an error at 3, three routes are
            // returned.
            do
            {
                var marshaler = PrimitiveTypeMarshaler.Default;
                // The key does not change between passes, so the same request bytes go out each
                // time and only the index offset differs.
                int writeLength = marshaler.Marshal(key, writeBytes.AsSpan());

                errorCode = connection.TryReadWrite(
                    RemoteRegistryIndexGroup,
                    (uint)index, 
                    readBytes, 
                    writeBytes.AsMemory(0, writeLength), 
                    (int)timeout.TotalMilliseconds, 
                    out readBytesLength);

                if (errorCode == AdsErrorCode.NoError)
                {
                    // unmarshall the result
                    var pr = "";
                    // The subkey name is unmarshaled from the whole read buffer, not only from the
                    // first readBytesLength bytes.
                    marshaler.Unmarshal( readBytes, out pr);

                    // Builds the full path as the routes path, a backslash, then the subkey name,
                    // with invariant culture.
                    var fullKeyName = string.Format(CultureInfo.InvariantCulture, "{0}\\{1}", TcReg.PathRemote, pr);
                    byte[]? arrNetId;
                    string? strAddress;
                    long lVal;
                        // Each of the three values is read with its own call against the same
                        // device; for a remote device each call is a separate ADS request, and any
                        // failure there throws out of ReadStaticRoutes.
                        using( var localKey = Registry.LocalMachine )
                        {
                            arrNetId = ReadBinary(netId, fullKeyName, "AmsNetId", localKey, timeout);
                            strAddress = ReadString( netId, fullKeyName, "Address", localKey, timeout);
                            lVal = ReadDWord(netId, fullKeyName, "TransportType", localKey, timeout);
                        }

                    // The raw bytes of the AmsNetId value become the route's target NetId, and
                    // TransportType is cast directly to RouteProtocolType.
                    var remoteNetId = new AmsNetId(arrNetId!);

                    // The subkey name becomes the route name, no secure settings are set, and the
                    // queried device's NetId is passed as the last argument.
                    var route = new RegisteredRoute(pr, remoteNetId, AdsSecureSettings.None, string.Empty, strAddress!,
                        (RouteProtocolType)lVal, "", netId);

                    var configRoute =
                        new ConfiguredRoute(route, AdsSecureSettings.None, string.Empty, route.RouteProtocol, netId);
                    ret.Add(configRoute);
                    
                    // The index advances only after a successful read, so the next pass asks for
                    // the following subkey.
                    index++;
                }
            }
            while (errorCode == AdsErrorCode.NoError);

            return ret;
        }

        private static TwinCAT.Ads.AdsSessions Sessions
        {
            get
            {
                // Each access looks up the CommunicationService singleton plug-in and takes its
                // session collection, so all methods here work on the same collection.
                return PlugInFramework.SingletonPlugIn<TwinCAT.Services.CommunicationService>.GetInstanceOrThrow().EnsureSessions();
            }
        }

        #endregion

        #region remote access methods

        /// <summary>
        /// Method to read a DWORD value from the registry of a remote device
        /// </summary>
        /// <param name="netId">the ams netid to read</param>
        /// <param name="key">the registry key</param>
        /// <param name="value">the registry value to read</param>
        /// <param name="keyBase">The base registry key (e.g. HKEY_LOCAL_MACHINE) to read the key from</param>
        /// <param name="timeout">the timeout</param>
        /// <returns>The value read from the registry</returns>
        public static int ReadDWord(AmsNetId netId, string key, string value, Microsoft.Win32.RegistryKey keyBase, System.TimeSpan timeout)
        {
            // Null arguments throw ArgumentNullException and an empty NetId, key or value name
            // throws ArgumentOutOfRangeException; ReadString and ReadBinary do not check their
            // arguments like this.
            if (netId == null) throw new ArgumentNullException(nameof(netId));
            if (key == null) throw new ArgumentNullException(nameof(key));
            if (value == null) throw new ArgumentNullException(nameof(value));
            if (keyBase == null) throw new ArgumentNullException(nameof(keyBase));
            if (netId == AmsNetId.Empty) throw new ArgumentOutOfRangeException(nameof(netId));
            if (key == string.Empty) throw new ArgumentOutOfRangeException(key);
            if (value == string.Empty) throw new ArgumentOutOfRangeException(value);

            // Local branch: a missing subkey throws RegistryKeyNotFoundException and a missing
            // value RegistryValueNotFoundException; the value is unboxed as int, so a value that
            // is not a REG_DWORD raises InvalidCastException.
            if (netId.IsLocal)
            {
                using (var local = keyBase.OpenSubKey(key))
                {
                    if (local == null)
                        throw new RegistryKeyNotFoundException(nameof(key));

                    object objVal = local.GetValue(value);
                    if (objVal != null)
                        return (int)objVal;
                    else
                        throw new RegistryValueNotFoundException(key, value);
                }
            }
            else
            {
                // Remote branch: requests go to the system service port of the given device.
                AmsAddress localAddress = new AmsAddress(netId, AmsPort.SystemService);
                object sessionOwner = new object();

                if (!Sessions.Contains(localAddress))
                {
                    Sessions.CreateSession(localAddress, sessionOwner);
                }

                var connection = Sessions[localAddress].GetConnectionOrThrow();

                // The write buffer is sized to exactly the marshaled key plus the marshaled value
                // name.
                var marshaler = PrimitiveTypeMarshaler.Default;

                //  initialize buffer with some SYS service commands
                byte[] writeBytes = new byte[marshaler.MarshalSize(key) + marshaler.MarshalSize(value)];

                try
                {
                    int i = connection.Client.Timeout;
                    // The key is marshaled into its own span and the value name directly after it
                    // at writeLength, so the request carries the two strings back to back.
                    int writeLength = marshaler.Marshal(key, writeBytes.AsSpan(0, marshaler.MarshalSize(key)));
                                        writeLength += marshaler.Marshal(value, writeBytes.AsSpan(writeLength));
                    // Requests four bytes from index offset 0, enough for one DWORD.
                    ResultReadWriteBytes result = connection.ReadWriteAsResult(
                        RemoteRegistryIndexGroup,
                        0,
                        4,
                        writeBytes.AsMemory(),
                        (int)timeout.TotalMilliseconds);
                    result.ThrowOnError();

                    // The first four reply bytes are decoded little-endian and cast to int: bytes
                    // 01 00 00 00 give 1, and FF FF FF FF give -1.
                    var val = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(result.Data.Span);
                    return (int)val;
                }
                catch (Exception ex)
                {
                    // Any failure here, including an ADS error from ThrowOnError or a reply
                    // shorter than four bytes, becomes an ErrorException naming the NetId, key,
                    // value and the type DWORD, with the original as inner exception.
                    throw new ErrorException(string.Format(CultureInfo.CurrentCulture, Properties.Resources.AdsRegistry_CannotReadValue, netId.ToString(), key, value, ("DWORD")), ex);
                }
                finally
                {
                    // Runs on success and on failure, so sessions tagged with this call's owner
                    // token are removed either way.
                    Sessions.RemoveOwned(sessionOwner);
                }
            }
        }

        /// <summary>
        /// Read a string value from the registry of a local or remote device
        /// </summary>
        /// <param name="netId">the ams netid to read</param>
        /// <param name="key">the registry key</param>
        /// <param name="value">the registry value to read</param>
        /// <param name="keyBase">The base registry key (e.g. HKEY_LOCAL_MACHINE) to read the key from</param>
        /// <param name="timeout">the timeout</param>
        /// <returns>the value read from the registry value</returns>
        public static string? ReadString(AmsNetId netId, string key, string value, Microsoft.Win32.RegistryKey keyBase, System.TimeSpan timeout)
        {
            // Local branch: a missing subkey is traced and thrown as ErrorException; a missing
            // value returns null, and a value that is not a string raises InvalidCastException
            // from the cast.
            if (netId.IsLocal)
            {
                using( var local = keyBase.OpenSubKey(key) )
                {
                    if( local == null )
                    {
                        var err = new ErrorException(string.Format(CultureInfo.CurrentCulture, Properties.Resources.AdsRegistry_CannotReadValue, netId.ToString(), key, value, ("String")));
                        SystemServiceModule.Trace.TraceError(string.Format(CultureInfo.CurrentCulture, "AdsRegistry.ReadString(NetId:{0},Key:{1},Value:{2},Timeout: {3})", netId, key, value, timeout), err);
                        throw err;
                    }
                
                    return (string?)local.GetValue(value);                    
                }
            }
            else
            {
                // Remote branch: builds the same key-then-value request as ReadDWord and accepts
                // up to 1000 reply bytes.
                var marshaler = PrimitiveTypeMarshaler.Default;

                //  initialize buffer with some SYS service commands
                byte[] writeBytes = new byte[marshaler.MarshalSize(key) + marshaler.MarshalSize(value)];
                
                AmsAddress localAddress = new AmsAddress(netId, AmsPort.SystemService);
                object sessionOwner = new object();
                
                if (!Sessions.Contains(localAddress))
                {
                    Sessions.CreateSession(localAddress, sessionOwner);
                }
                
                var connection = Sessions[localAddress].GetConnectionOrThrow();

                try
                {
                    int writeLength = marshaler.Marshal(key, writeBytes);
                    writeLength += marshaler.Marshal(value, writeBytes.AsSpan(writeLength));
                    
                    ResultReadWriteBytes result = connection.ReadWriteAsResult(
                        RemoteRegistryIndexGroup,
                        0,
                        1000,
                        writeBytes.AsMemory(),
                        (int)timeout.TotalMilliseconds);
                    result.ThrowOnError();

                    // The reply bytes are unmarshaled into one string with the same marshaler that
                    // encoded the request.
                    marshaler.Unmarshal(result.Data.Span, out string str);

                    return str;
                }
                catch (Exception ex)
                {
                    // Failures are wrapped with the type String, traced, and then thrown to the
                    // caller.
                    var err = new ErrorException(string.Format(CultureInfo.CurrentCulture, Properties.Resources.AdsRegistry_CannotReadValue, netId.ToString(), key, value, ("String")), ex);
                    SystemServiceModule.Trace.TraceError(string.Format(CultureInfo.CurrentCulture, "AdsRegistry.ReadString(NetId:{0},Key:{1},Value:{2},Timeout: {3})", netId, key, value, timeout), err);
                    throw err;
                }
                finally
                {
                    Sessions.RemoveOwned(sessionOwner);
                }
            }
        }
        #endregion

        /// <summary>
        /// Read a binary value from the registry of a local or remote device
        /// </summary>
        public static byte[]? ReadBinary(AmsNetId netId, string key, string value, Microsoft.Win32.RegistryKey keyBase, System.TimeSpan timeout)
        {
            // Local branch: a missing subkey or value returns null instead of throwing; a value
            // that is not binary raises InvalidCastException from the cast.
            if (netId.IsLocal)
            {
                using (var local = keyBase.OpenSubKey(key))
                {
                    object? obj = null;
                    if( local != null ) obj = local.GetValue(value);
                    return (byte[]?)obj;                    
                }
            }
            else
            {
                var marshaler = PrimitiveTypeMarshaler.Default;

                //  initialize buffer with some SYS service commands
                byte[] writeBytes = new byte[marshaler.MarshalSize(key) + marshaler.MarshalSize(value)];
                
                AmsAddress localAddress = new AmsAddress(netId, AmsPort.SystemService);
                object sessionOwner = new object();
                
                if (!Sessions.Contains(localAddress))
                {
                    Sessions.CreateSession(localAddress, sessionOwner);
                }
                
                var connection = Sessions[localAddress].GetConnectionOrThrow();

                try
                {
                    int writeLength = marshaler.Marshal(key, writeBytes.AsSpan());
                    writeLength += marshaler.Marshal(value, writeBytes.AsSpan(writeLength));
                    // Same request layout as ReadDWord and ReadString, with up to 8192 reply bytes
                    // allowed.
                    ResultReadWriteBytes result = connection.ReadWriteAsResult(
                        RemoteRegistryIndexGroup,
                        0,
                        8192,  // 8 KB buffer for binary data
                        writeBytes.AsMemory(),
                        (int)timeout.TotalMilliseconds);
                    result.ThrowOnError();

                    // Returns a new array holding the reply data.
                    return result.Data.ToArray();
                }
                catch (Exception ex)
                {
                    // Unlike ReadString, failures here are wrapped with the type Binary and thrown
                    // without tracing.
                    throw new ErrorException(string.Format(CultureInfo.CurrentCulture, Properties.Resources.AdsRegistry_CannotReadValue, netId.ToString(), key, value, ("Binary")), ex);
                }
                finally
                {
                    Sessions.RemoveOwned(sessionOwner);
                }
            }
        }
    }

}
