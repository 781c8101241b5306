/*
 * Reads the COM running object table and collects each registered object under its moniker display
 * name. GetRunningObjectTable drives the enumeration: for each moniker it creates a bind context
 * and reads the display name. It then fetches the live object and appends it to that name's list.
 */
namespace TwinCAT
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;
    using TwinCAT.Core;

    public static class ROTAccess
    {
        public static IDictionary<string, List<object>> GetRunningObjectTable()
        {
            var dictionary = new Dictionary<string, List<object>>();
            nint zero = 0;
            IRunningObjectTable ppunk;
            int runningObjectTable = NativeMethods.GetRunningObjectTable(0, out ppunk);
            // A failure here is raised as ErrorException with the hex HRESULT. Later failures
            // inside the loop are handled the same way for CreateBindCtx.
            if (HRESULT.FAILED(runningObjectTable))
            {
                throw new ErrorException(string.Format(CultureInfo.CurrentCulture, "Cannot get RunningObjectTable. Native call 'GetRunningObjectTable' failed with hr '{0:x}'", runningObjectTable));
            }
            ppunk.EnumRunning(out var ppenumMoniker);
            ppenumMoniker.Reset();
            var rgelt = new IMoniker[1];
            // Next returns 0 only when it fetched the requested single moniker, so the loop ends
            // at the first non-zero result. Passing a zero pointer for the fetched count is
            // allowed because only one element is requested.
            while (ppenumMoniker.Next(1, rgelt, zero) == 0)
            {
                IBindCtx ppbc;
                // A new bind context is created for every moniker and used only for its
                // GetDisplayName call.
                runningObjectTable = NativeMethods.CreateBindCtx(0, out ppbc);
                if (HRESULT.FAILED(runningObjectTable))
                {
                    throw new ErrorException(string.Format(CultureInfo.CurrentCulture, "Cannot get RunningObjectsTable. CreateBindCtx failed with hr '{0:x}'!", runningObjectTable));
                }
                rgelt[0].GetDisplayName(ppbc, null, out string text);
                // The result of GetObject is not checked, so whatever obj2 holds is added to the
                // list.
                runningObjectTable = ppunk.GetObject(rgelt[0], out var obj2);
                List<object> list = null;
                // Several objects can share a display name. They collect in one list in
                // enumeration order instead of overwriting each other.
                if (!dictionary.TryGetValue(text, out list))
                {
                    list = new List<object>();
                    dictionary.Add(text, list);
                }
                list.Add(obj2);
            }
            return dictionary;
        }

        /// <summary>
        /// Imports of the two ole32 functions. Both return an HRESULT, which callers test with
        /// HRESULT.FAILED.
        /// </summary>
        private static class NativeMethods
        {
            [DllImport("ole32.dll", EntryPoint="CreateBindCtx")]
            public static extern int CreateBindCtx(int reserved, out IBindCtx bindContext);

            [DllImport("ole32.dll", EntryPoint="GetRunningObjectTable")]
            public static extern int GetRunningObjectTable(int reserved, out IRunningObjectTable rot);
        }
    }
}
