/*
 * Internal extension that lets this assembly try adding a member to a group.
 */
namespace TwinCAT.Measurement.Engine;

internal interface IModuleMemberGroupInternal : IModuleMemberGroup
{
    bool TryAddToGroup(IModuleMember member);
}
