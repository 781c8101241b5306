/*
 * Declares four processing states, numbered 0 to 3 in listed order.
 */
namespace TwinCAT.Analytics.StorageProvider.UI
{
	/// <summary>
	/// None is 0, so an uninitialized Processing value reads as None.
	/// </summary>
	public enum Processing{None,Starting,Run,Stopping}
}
