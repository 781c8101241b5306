namespace TwinCAT.SystemService.UI
{
    using System.Collections.Generic;

    /// <summary>
    /// ADS PLC Information
    /// </summary>
    internal class AdsPlcInfo
	{
		public string ProjectName;
		/// <summary>
		/// A byte, so the count ranges from 0 to 255.
		/// </summary>
		public byte NumberOfTasks;

		public List<AdsTaskInfo> TaskInfos;
	}
}
