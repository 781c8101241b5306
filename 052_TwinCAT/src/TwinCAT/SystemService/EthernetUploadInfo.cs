/*
 * Holds an IP address, ten ushort values, five fixed-length ushort arrays and a MAC id as one
 * sequential record, so source order sets the marshaled field order.
 */
using System.Runtime.InteropServices;
using System.Net;
using TwinCAT;
using TwinCAT.Ads;

namespace TwinCAT.SystemService
{
	/// <summary>
	/// Sequential layout keeps declaration order, so inserting or reordering fields shifts every
	/// later offset.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	internal class EthernetUploadInfo
	{
		/// <summary>
		/// Starts as IPAddress.None rather than null.
		/// </summary>
		internal IPAddress ipAddr = IPAddress.None;

		[MarshalAs(UnmanagedType.U2)]
		internal ushort nT0_1;

		[MarshalAs(UnmanagedType.U2)]
		internal ushort oT0_1;

		[MarshalAs(UnmanagedType.U2)]
		internal ushort nT0_2;

		[MarshalAs(UnmanagedType.U2)]
		internal ushort oT0_2;

		[MarshalAs(UnmanagedType.U2)]
		internal ushort nT1;

		[MarshalAs(UnmanagedType.U2)]
		internal ushort oT1;

		[MarshalAs(UnmanagedType.U2)]
		internal ushort nT9;

		[MarshalAs(UnmanagedType.U2)]
		internal ushort oT9;

		[MarshalAs(UnmanagedType.U2)]
		internal ushort nT100;

		[MarshalAs(UnmanagedType.U2)]
		internal ushort oT100;

		/// <summary>
		/// The initializer length must match SizeConst, since marshaling fails when an embedded
		/// array's length differs.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
		internal ushort[] arrT0_1 = new ushort[4];

		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
		internal ushort[] arrT0_2 = new ushort[3];

		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 100)]
		internal ushort[] arrT1 = new ushort[100];

		/// <summary>
		/// At 256 elements (512 bytes inline), this is the largest block.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
		internal ushort[] arrT9 = new ushort[256];

		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
		internal ushort[] arrT100 = new ushort[10];

		/// <summary>
		/// Starts as MacId.Empty, so a new instance has no null here.
		/// </summary>
		internal MacId macAddr = MacId.Empty;
	}
}
