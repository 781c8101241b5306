/*
 * Supplies property-grid descriptions looked up by resource key, so an attribute such as
 * LocalizedDescription("CommunicationTimeout_Description") shows text in the current UI language.
 * One lazily created ResourceManager, shared by all instances, reads this assembly's Resources
 * table. The key given to the constructor is kept and resolved on every Description read.
 */
using System;
using System.ComponentModel;
using System.Resources;
using System.Threading;
using TwinCAT.Utilities.Properties;

namespace TwinCAT.Services
{
    [AttributeUsage(AttributeTargets.All)]
    public sealed class LocalizedDescriptionAttribute : DescriptionAttribute
    {
        #region | members |

        string _resourceString = string.Empty;

        static System.Resources.ResourceManager? resourceMan;
        #endregion

        #region | Properties |
        public string ResourceString
        {
            get { return _resourceString; }
        }

        static ResourceManager ResourceManager
        {
            get
            {
                // Created on first use without locking; the literal base name is used only if
                // typeof(Resources).FullName is null.
                if (resourceMan == null)
                    resourceMan = new ResourceManager(typeof(Resources).FullName?? "TwinCAT.Utilities.Properties.Resources", typeof(LocalizedDescriptionAttribute).Assembly);
                return resourceMan!;
            }
        }
        #endregion

        public LocalizedDescriptionAttribute(string resourceString)
        {
            _resourceString = resourceString;
        }

        public override string Description
        {
            get
            {
                // Reads the current thread's CurrentUICulture on each access; a missing key gives an
                // empty description, not the key.
                DescriptionValue = ResourceManager.GetString(_resourceString, Thread.CurrentThread.CurrentUICulture) ?? string.Empty;
                return DescriptionValue;
            }
        }
    }
}
