/*
 * Gives a live, filtered view of the helper's module list, holding only ModuleInfo entries whose
 * ClassFactory equals the one given at construction.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace TwinCAT.Measurement.Engine.Definition;

internal class ModuleList : IEnumerable<ModuleInfo>, IEnumerable
{
    private readonly ModuleManagerHelper _Helper;

    private readonly string _ClassFactory;

    public ModuleList(ModuleManagerHelper helper, string classFactory)
    {
        _Helper = helper;
        _ClassFactory = classFactory;
    }

    public IEnumerator<ModuleInfo> GetEnumerator()
    {
        // The filter runs again on each enumeration, so later changes to the helper's list show
        // up. OfType drops entries that are not ModuleInfo.
        return _Helper.ModuleList.OfType<ModuleInfo>().Where((ModuleInfo x) => x.ClassFactory == _ClassFactory)
            .GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }
}
