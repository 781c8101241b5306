namespace TwinCAT.SystemService.UI
{
	/// <summary>
	/// ADS Task Information
	/// </summary>
	internal class AdsTaskInfo
	{
		public string TaskName;
		/// <summary>
		/// TaskNode exposes these fields unchanged as TaskName, CycleTime and Priority.
		/// </summary>
		public int CycleTime;
		public int Priority;
	}
}
