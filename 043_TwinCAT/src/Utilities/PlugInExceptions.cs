/*
 * Defines the exceptions raised around loading and accessing plug-ins, plus one fatal error for a
 * route with no usable IP address. PlugInException records the plug-in's name as text and, when it
 * is built from an IPlugIn, also keeps that object. The derived classes differ only in which
 * resource message template they format and which name they pass down. Several constructors read
 * PlugInName or PlugInVersion from the given plug-in, so a null plug-in fails while the message is
 * still being built.
 */
namespace TwinCAT.Utilities
{
    using System;
    using System.Security.Permissions;
    using System.Globalization;
    using TwinCAT.Utilities.Properties;
    using TwinCAT.PlugInFramework;
    using TwinCAT.Core;

    /// <summary>
    ///    Represents the exception while loading an plug-in (dll).
    /// </summary>
    /// <threadsafety static="true" instance="true"/>
    [Serializable]
    public class PlugInException : TcErrorException
    {
        /// <summary>
        /// Set by every constructor, but for the lookup-failure cases it can hold a dependent
        /// component's name or an empty string rather than a plug-in's own name.
        /// </summary>
        public readonly string PlugInName;
        private IPlugIn _plugIn;

        /// <summary>
        /// Argument order is name first, message second, while the inner-exception overload below
        /// takes the message first. The plug-in object stays null here.
        /// </summary>
        public PlugInException(string plugInName, string message)
            : base(message)
        {
            this.PlugInName = plugInName;
        }

        public PlugInException(string message, string plugInName, Exception innerException)
            : base(message, innerException)
        {
            this.PlugInName = plugInName;
        }

        /// <summary>
        /// Builds the message from the plug-in's name and version plus inner.Message, so both
        /// arguments are dereferenced before the constructor body runs.
        /// </summary>
        public PlugInException(IPlugIn plugIn, Exception inner)
            : base(string.Format(CultureInfo.CurrentCulture, TwinCAT.Utilities.Properties.Resources.PlugInException_Message, plugIn.PlugInName, plugIn.PlugInVersion, inner.Message), inner)
        {
            PlugInName = plugIn.PlugInName;
            _plugIn = plugIn;
        }

        public PlugInException(IPlugIn plugIn, string message)
            : base(message)
        {
            PlugInName = plugIn.PlugInName;
            _plugIn = plugIn;
        }


        /// <summary>
        /// Returns null when the exception was created from a name rather than from an IPlugIn.
        /// </summary>
        public IPlugIn PlugIn 
        {
            get 
            {
                return _plugIn;
            }
        }
    }

    /// <summary>
    ///    Represents the exception while getting access to a uninitialized plug-in.
    /// </summary>
    /// <threadsafety static="true" instance="true"/>
    [Serializable]
    public sealed class PlugInNotInitializedException : PlugInException
    {
        public PlugInNotInitializedException(IPlugIn plugIn) : base(
            plugIn, string.Format(CultureInfo.CurrentCulture, TwinCAT.Utilities.Properties.Resources.PlugInNotInitializedException_Message, plugIn.PlugInName)) 
        { }
    }

    /// <summary>
    ///    Represents the exception while getting access to a not connected plug-in.
    /// </summary>
    /// <threadsafety static="true" instance="true"/>
    [Serializable]
    public sealed class PlugInNotConnectedException : PlugInException
    {
        public PlugInNotConnectedException(IPlugIn plugIn) :
            base(plugIn, string.Format(CultureInfo.CurrentCulture, TwinCAT.Utilities.Properties.Resources.PlugInNotConnectedException_Message, plugIn.PlugInName, plugIn.PlugInVersion)) 
        { }
    }
    
    /// <summary>
    ///    Represents the exception while accessing a communication during shutdown process..
    /// </summary>
    /// <threadsafety static="true" instance="true"/>
    [Serializable]
    public sealed class PlugInShutDownException : PlugInException 
    {
        /// <summary>
        /// Uses the resource text unformatted, so the message carries no plug-in name or version.
        /// </summary>
        public PlugInShutDownException(IPlugIn plugIn)
            : base(plugIn, TwinCAT.Utilities.Properties.Resources.PlugInShutDownException_Message) 
        { }
    }
    
    /// <summary>
    ///    Represents the exception when the plug-in metadata is not found.
    /// </summary>
    /// <threadsafety static="true" instance="true"/>
    [Serializable]
    public sealed class PlugInMetadataNotFoundException : PlugInException
    {
        /// <summary>
        /// No plug-in is known here, so the name is passed as an empty string.
        /// </summary>
        public PlugInMetadataNotFoundException()
            : base(string.Empty, TwinCAT.Utilities.Properties.Resources.PlugInMetadataNotFoundException_Message) 
        { }
    }

    /// <summary>
    ///    Represents the exception when a plug-in is not found.
    /// </summary>
    /// <threadsafety static="true" instance="true"/>
    [Serializable]
    public sealed class PlugInNotFoundException : PlugInException
    {
        public PlugInNotFoundException(string plugInName) : base(
            plugInName, string.Format(CultureInfo.CurrentCulture, TwinCAT.Utilities.Properties.Resources.PlugInNotFoundException_Message, plugInName)) 
        { }

        public PlugInNotFoundException(string plugInName, string dependentComponent) : base(
            plugInName, string.Format(CultureInfo.CurrentCulture, TwinCAT.Utilities.Properties.Resources.PlugInNotFoundException_Message2, plugInName, dependentComponent)) 
        { }

        /// <summary>
        /// The caller's message is joined to the formatted template with a single space, so "Load
        /// failed" becomes "Load failed " followed by the template text.
        /// </summary>
        public PlugInNotFoundException(string message, string plugInName, string dependentComponent) : base(
            plugInName, message + " " + String.Format(CultureInfo.CurrentCulture, TwinCAT.Utilities.Properties.Resources.PlugInNotFoundException_Message2, plugInName, dependentComponent))
        { }

        /// <summary>
        /// PlugInName receives the dependent component, not the missing interface; the interface's
        /// short Type.Name appears only in the message.
        /// </summary>
        public PlugInNotFoundException(Type supportingInterface, string dependantComponent)
            : base(dependantComponent,
            String.Format(CultureInfo.CurrentCulture, TwinCAT.Utilities.Properties.Resources.PlugInNotFoundException_Message2, supportingInterface.Name, dependantComponent)) { }

        public PlugInNotFoundException(Type supportingInterface, Type dependantComponent)
            : base(dependantComponent.Name,
            String.Format(CultureInfo.CurrentCulture, TwinCAT.Utilities.Properties.Resources.PlugInNotFoundException_Message2, supportingInterface.Name, dependantComponent.Name)) { }

        /// <summary>
        /// Only the Guid goes into the message; the dependent component is kept solely as
        /// PlugInName.
        /// </summary>
        public PlugInNotFoundException(Guid guid, string dependantComponent)
            : base(dependantComponent,
                String.Format(CultureInfo.CurrentCulture, TwinCAT.Utilities.Properties.Resources.PlugInNotFoundException_Message, guid.ToString())) { }

        public PlugInNotFoundException(Guid guid, Type dependantComponent)
            : base(dependantComponent.Name,
                String.Format(CultureInfo.CurrentCulture, TwinCAT.Utilities.Properties.Resources.PlugInNotFoundException_Message, guid.ToString())) { }
    }
        
    /// <summary>
    ///    Represents the exception due to unconnectable ip address.
    /// </summary>
    /// <threadsafety static="true" instance="true"/>
    [Serializable]
    public sealed class NoIPAddressException : TcFatalErrorException
    {
        /// <summary>
        /// Derives from the fatal error base, not from PlugInException, and formats the route
        /// through its ToString.
        /// </summary>
        public NoIPAddressException(ConfiguredRoute target) : base(String.Format(CultureInfo.CurrentCulture, TwinCAT.Utilities.Properties.Resources.NoIPAddressException_Message, target.ToString())) {}
    }
}
