/*
 * Converts between a set of engine members and a payload in three directions: into the payload,
 * into parameters, and into input pointers. Each direction reports its outcome as a bool.
 */
using System.Collections.Generic;
using TwinCAT.Measurement.Server.Client;

namespace TwinCAT.Measurement.Engine
{
    public interface IParameterPayloadConverter
    {
        bool ToPayload(IEnumerable<IEngineMember> symbols, IPayloadContent payload);

        bool ToParameter(IEnumerable<IEngineMember> symbols, IPayloadContent payload);

        bool ToInputPointer(IEnumerable<IEngineMember> symbols, IPayloadContent payload);

    }
}
