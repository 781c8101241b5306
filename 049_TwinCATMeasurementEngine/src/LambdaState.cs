/*
 * Four named states; None is zero, so default(LambdaState) is None.
 */
namespace TwinCAT.Measurement.Engine
{
    public enum LambdaState
    {
        None,
        Testing,
        Release,
        Master
    }
}
