namespace TwinCAT.Ads.SumCommand
{
    /// <summary>
    /// Result of a sum command that creates or deletes handles: one handle and one error code per entry.
    /// </summary>
    public class ResultSumHandles : ResultAds
    {
        public ResultSumHandles(AdsErrorCode errorCode, uint[] handles, AdsErrorCode[] subErrors) : base(errorCode)
        {
            Handles = handles;
            SubErrors = subErrors;
        }

        public uint[] Handles { get; }

        public AdsErrorCode[] SubErrors { get; }
    }
}
