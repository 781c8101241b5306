namespace TwinCAT.Core.Properties
{
    using System.CodeDom.Compiler;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Globalization;
    using System.Resources;

    /// <summary>
    /// A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [DebuggerNonUserCode]
    internal class Resources
    {
        private static ResourceManager resourceMan;

        private static CultureInfo resourceCulture;

        internal Resources()
        {
        }

        /// <summary>
        /// Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new ResourceManager("TwinCAT.Core.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        /// <summary>
        /// Overrides the current thread's CurrentUICulture property for all
        /// resource lookups using this strongly typed resource class.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }

        internal static string CancelWarningException_Message
        {
            get
            {
                return ResourceManager.GetString("CancelWarningException_Message", resourceCulture);
            }
        }

        internal static string CancelWarningException_Message2
        {
            get
            {
                return ResourceManager.GetString("CancelWarningException_Message2", resourceCulture);
            }
        }

        internal static string Command_UnkownError_Message
        {
            get
            {
                return ResourceManager.GetString("Command_UnkownError_Message", resourceCulture);
            }
        }

        internal static string CommandCollection_Progress_Status
        {
            get
            {
                return ResourceManager.GetString("CommandCollection_Progress_Status", resourceCulture);
            }
        }

        internal static string CommandRunningException_Message
        {
            get
            {
                return ResourceManager.GetString("CommandRunningException_Message", resourceCulture);
            }
        }

        internal static string CommandUndoException_Message
        {
            get
            {
                return ResourceManager.GetString("CommandUndoException_Message", resourceCulture);
            }
        }

        internal static string MultipleErrorException_MessageHeader
        {
            get
            {
                return ResourceManager.GetString("MultipleErrorException_MessageHeader", resourceCulture);
            }
        }

        internal static string NoProcessingResultException_Message
        {
            get
            {
                return ResourceManager.GetString("NoProcessingResultException_Message", resourceCulture);
            }
        }

        internal static string SingletonAlreadyInstantiatedException_Message
        {
            get
            {
                return ResourceManager.GetString("SingletonAlreadyInstantiatedException_Message", resourceCulture);
            }
        }
    }
}
