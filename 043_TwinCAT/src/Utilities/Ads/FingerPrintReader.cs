/*
 * Reads a target's detailed info and its fingerprint over ADS through the system service port,
 * borrowing a session from the shared session pool and releasing it afterward. The XML target
 * description is read first and parsed into a DetailedTargetInfo. The fingerprint is read only
 * when that first read succeeds, and it is attached to the same object.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Xml;
using TwinCAT.Ads;
using TwinCAT.PlugInFramework;
using TwinCAT.Services;
using TwinCAT.TypeSystem;

namespace TwinCAT.Utilities.Ads
{
    internal class FingerPrintReader
    {
		internal static AdsErrorCode ReadFingerPrint(AmsNetId netId, [NotNullWhen(true)]out DetailedTargetInfo? targetInfo)
		{
			// An empty NetId is rejected the same way as null, both with ArgumentNullException.
			if (netId == null || netId.IsEmpty)
			{
				throw new ArgumentNullException(nameof(netId));
			}
			string fingerPrint = string.Empty;
			targetInfo = null;
			AdsErrorCode adsErrorCode = AdsErrorCode.NoError;
			byte[] targetInfoBuffer = new byte[2048];
			byte[] fingerPrintBuffer = new byte[129];
			StringMarshaler defaultStringMarshaler = StringMarshaler.Default;
			AmsAddress address = new AmsAddress(netId, AmsPort.SystemService);
			object uniqueOwnerTag = new object();
			AdsSessions _sessions = ((ICommunicationService)SingletonPlugIn<CommunicationService>.GetInstanceOrThrow()).EnsureSessions();
			try
			{
				if (!_sessions.TryGetSession(address, out var session))
				{
					// A missing session is added under a fresh owner tag, so the finally block can
					// tell a session created here from one another caller already held.
					_sessions.Add(netId, AmsPort.SystemService, uniqueOwnerTag);
				}

				session = _sessions[address];

				AdsConnection connectionOrThrow = session.GetConnectionOrThrow();
				adsErrorCode = connectionOrThrow.TryRead(700u, 1u, targetInfoBuffer, out int bytesRead);
				if (adsErrorCode.Succeeded())
				{
					defaultStringMarshaler.Unmarshal(targetInfoBuffer.AsSpan(0, bytesRead), out string value);
					XmlReader xmlReader = new XmlTextReader(value, XmlNodeType.Element, null) { XmlResolver = null };
					xmlReader.MoveToContent();
					targetInfo = new DetailedTargetInfo(null, xmlReader);
					// If this second read fails, targetInfo stays set but the returned code is the
					// failure.
					adsErrorCode = connectionOrThrow.TryRead(700u, 9u, fingerPrintBuffer, 200, out bytesRead);
					if (adsErrorCode.Succeeded())
					{
						defaultStringMarshaler.Unmarshal(fingerPrintBuffer, out string value2);
						fingerPrint = value2;
						targetInfo.SetFingerPrint(fingerPrint);
					}
				}
			}
			finally
			{
				_sessions.RemoveIfOwned(address, uniqueOwnerTag);
			}
			return adsErrorCode;
		}
	}
}
