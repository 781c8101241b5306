/*
 * Two uint index offsets, All and Count, with no zero member.
 */
namespace TwinCAT.Router
{
    internal enum IndexOffsetRemotes : uint
    {
        All = 1U,
        Count = 2U
    }
}
