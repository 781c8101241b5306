namespace TwinCAT.Ads
{
    /// <summary>
    /// Result of an RPC method call: the return value and the values of the out parameters.
    /// </summary>
    public class ResultRpcMethod : ResultValue<object>
    {
        public ResultRpcMethod(AdsErrorCode errorCode, object returnValue, object[] outValues) : base(errorCode, returnValue)
        {
            OutValues = outValues;
        }

        public object[] OutValues { get; }
    }
}
