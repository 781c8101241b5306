/*
 * Declares a two-member start-up mode enumeration with implicit underlying values 0 and 1.
 */
namespace TwinCAT.Analytics.StorageProvider
{
	public enum RecordingStartUpMode
	{
		/// <summary>
		/// Value 0, so an unassigned field of this type reads as Default.
		/// </summary>
		Default,
		OnlyDeviceDescCheck
	}
}
