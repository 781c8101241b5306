/*
 * Member collection whose removal lets the member validate first, then drops it from the list.
 */
using System.Collections.Generic;

namespace TwinCAT.Measurement.Engine {
    internal class EngineReferenceCollection<T> : EngineMemberCollection<T> where T: IEngineMember {
        private protected override void DueRemove(T rem) {
            rem.ValidateRemove();
            _SubMember.Remove(rem);
        }
    }
}
