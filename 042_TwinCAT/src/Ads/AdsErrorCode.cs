namespace TwinCAT.Ads
{
    /// <summary>
    /// ADS return codes as they travel in the AMS header and in the ADS response payloads.
    /// Several codes are known under two names (e.g. <see cref="NoError"/>, <see cref="None"/> and <see cref="Success"/>).
    /// </summary>
    public enum AdsErrorCode
    {
        /// <summary>No error.</summary>
        NoError = 0x0,
        /// <summary>No error (alias of <see cref="NoError"/>).</summary>
        None = NoError,
        /// <summary>No error (alias of <see cref="NoError"/>).</summary>
        Success = NoError,
        /// <summary>Internal error.</summary>
        InternalError = 0x1,
        /// <summary>Target port not found, possibly the ADS server is not started.</summary>
        TargetPortNotFound = 0x6,
        /// <summary>Target machine not found, possibly missing ADS routes.</summary>
        TargetMachineNotFound = 0x7,
        /// <summary>Port not connected.</summary>
        PortNotConnected = 0xD,
        /// <summary>Invalid AMS length.</summary>
        InvalidAmsLength = 0xE,
        /// <summary>Invalid AMS NetId.</summary>
        InvalidAmsNetId = 0xF,
        /// <summary>Port disabled.</summary>
        PortDisabled = 0x12,
        /// <summary>Invalid AMS port.</summary>
        InvalidAmsPort = 0x18,
        /// <summary>No memory.</summary>
        NoMemory = 0x19,
        /// <summary>Invalid AMS fragment.</summary>
        InvalidAmsFragment = 0x1C,
        /// <summary>Unknown AMS error.</summary>
        UnknownAmsError = 0x1F,
        /// <summary>The port is already in use at the router.</summary>
        RouterPortAlreadyInUse = 0x506,
        /// <summary>The port is not registered at the router.</summary>
        RouterNotRegistered = 0x507,
        /// <summary>Not connected to the AMS router.</summary>
        NotConnectedToAmsRouter = 0x50A,
        /// <summary>General device error.</summary>
        DeviceError = 0x700,
        /// <summary>Service is not supported by the server.</summary>
        DeviceServiceNotSupported = 0x701,
        /// <summary>Invalid index group.</summary>
        DeviceInvalidGroup = 0x702,
        /// <summary>Invalid index offset.</summary>
        DeviceInvalidOffset = 0x703,
        /// <summary>Reading or writing not permitted.</summary>
        DeviceInvalidAccess = 0x704,
        /// <summary>Parameter size not correct.</summary>
        DeviceInvalidSize = 0x705,
        /// <summary>Invalid data values.</summary>
        DeviceInvalidData = 0x706,
        /// <summary>Device is not ready to operate.</summary>
        DeviceNotReady = 0x707,
        /// <summary>Device is busy.</summary>
        DeviceBusy = 0x708,
        /// <summary>Out of memory.</summary>
        DeviceNoMemory = 0x70A,
        /// <summary>Invalid parameter values.</summary>
        DeviceInvalidParam = 0x70B,
        /// <summary>Not found (files, ...).</summary>
        DeviceNotFound = 0x70C,
        /// <summary>Object already exists.</summary>
        DeviceExists = 0x70F,
        /// <summary>Symbol not found.</summary>
        DeviceSymbolNotFound = 0x710,
        /// <summary>Invalid symbol version.</summary>
        DeviceSymbolVersionInvalid = 0x711,
        /// <summary>Device is in an invalid state.</summary>
        DeviceInvalidState = 0x712,
        /// <summary>The notification transmission mode is not supported.</summary>
        DeviceTransModeNotSupported = 0x713,
        /// <summary>Notification handle is invalid.</summary>
        DeviceNotifyHandleInvalid = 0x714,
        /// <summary>Notification client not registered.</summary>
        DeviceClientUnknown = 0x715,
        /// <summary>No further handle available.</summary>
        DeviceNoMoreHandles = 0x716,
        /// <summary>Device has a timeout.</summary>
        DeviceTimeOut = 0x719,
        /// <summary>Request is aborted.</summary>
        DeviceAborted = 0x71F,
        /// <summary>Access denied.</summary>
        DeviceAccessDenied = 0x723,
        /// <summary>Missing license.</summary>
        DeviceLicenseNotFound = 0x724,
        /// <summary>Missing license (alias of <see cref="DeviceLicenseNotFound"/>).</summary>
        DeviceMissingLicense = DeviceLicenseNotFound,
        /// <summary>License expired.</summary>
        DeviceLicenseExpired = 0x725,
        /// <summary>Exception at system startup.</summary>
        DeviceException = 0x72C,
        /// <summary>Invalid signature.</summary>
        DeviceSignatureInvalid = 0x72E,
        /// <summary>Invalid certificate.</summary>
        DeviceCertificateInvalid = 0x72F,
        /// <summary>Public key not known from OEM.</summary>
        DeviceLicenseOemNotFound = 0x730,
        /// <summary>Invalid function id.</summary>
        DeviceInvalidFunctionId = 0x733,
        /// <summary>Out of range.</summary>
        DeviceOutOfRange = 0x734,
        /// <summary>Invalid alignment.</summary>
        DeviceInvalidAlignment = 0x735,
        /// <summary>License not valid for the platform.</summary>
        DeviceLicensePlatform = 0x736,
        /// <summary>Client error.</summary>
        ClientError = 0x740,
        /// <summary>Invalid client parameter.</summary>
        ClientInvalidParameter = 0x741,
        /// <summary>Timeout of the synchronous request.</summary>
        ClientSyncTimeout = 0x745,
        /// <summary>Timeout of the synchronous request (alias of <see cref="ClientSyncTimeout"/>).</summary>
        ClientSyncTimeOut = ClientSyncTimeout,
        /// <summary>The client port is not open.</summary>
        ClientPortNotOpen = 0x748,
        /// <summary>The request was cancelled.</summary>
        ClientRequestCancelled = 0x756,
        /// <summary>Socket: connection refused.</summary>
        WSA_ConnRefused = 10061,
    }
}
