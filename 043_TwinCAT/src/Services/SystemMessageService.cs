using System;
using System.Collections.Generic;
using TwinCAT.Core;
using TwinCAT.PlugInFramework;
using TwinCAT.Utilities;

namespace TwinCAT.Services
{
    /// <summary>
    /// Class SystemMessageService implements the <see cref="ISystemMessageService"/> access.
    /// </summary>
    public class SystemMessageService : SingletonPlugIn<SystemMessageService>, ISystemMessageService, IOutputMessageConsumer
    {
        /// <summary>
        /// Property <see cref="ServiceName">ServiceName</see> stores the plug-in's name.
        /// </summary>
        public static string ServiceName = "TwinCAT.SystemMessageService";
        /// <summary>
        /// Property <see cref="ServiceGuid">ServiceGuid</see> stores the plug-in's unique ID.
        /// </summary>
        public static Guid ServiceGuid = new Guid("{8C8A1B31-4FFB-4E7F-B33F-515D441F63A1}");
        /// <summary>
        /// Property <see cref="ServiceVersion">ServiceVersion</see> stores the plug-in's version.
        /// </summary>
        public static Version ServiceVersion = new Version(1, 0);

        /// <summary>
        /// Every access to this list is made under lock(this), so registration and message delivery
        /// do not overlap.
        /// </summary>
        private List<IOutputMessageConsumer> _consumers = new List<IOutputMessageConsumer>();

        /// <summary>
        /// Initializes a new instance of the <see cref="SystemMessageService"/> class.
        /// </summary>
        public SystemMessageService()
            : base(ServiceName, ServiceGuid, ServiceVersion)
        {
            // The plug-in registers itself with the container rather than waiting for an outside
            // registration.
            this.selfRegistering = true;
        }

        /// <summary>
        /// Interface method, called when the container is startup complete.
        /// </summary>
        /// <param name="progress">Progress monitor.</param>
        public override void OnStartupComplete(IProgressProvider progress)
        {
            base.OnStartupComplete(progress);
        }

        /// <summary>
        /// Registers the specified output consumer.
        /// </summary>
        /// <param name="outputConsumer">The output consumer.</param>
        public void Register(IOutputMessageConsumer outputConsumer)
        {
            // The same consumer can be added twice and then receives each message twice.
            lock (this)
            {
                _consumers.Add(outputConsumer);
            }
        }

        /// <summary>
        /// Unregisters the specified output consumer.
        /// </summary>
        /// <param name="outputConsumer">The output consumer.</param>
        public void Unregister(IOutputMessageConsumer outputConsumer)
        {
            lock (this)
            {
                // Removes only one registration when a consumer was added more than once.
                _consumers.Remove(outputConsumer);
            }
        }
        /// <summary>
        /// Unregisters all.
        /// </summary>
        public void UnregisterAll()
        {
            lock (this)
            {
                _consumers.Clear();
            }
        }

        /// <summary>
        /// Clears this instance.
        /// </summary>
        public void Clear()
        {
            lock (this)
            {
                // Consumers are called while the lock is held, so a consumer that registers or
                // unregisters from another thread blocks until this finishes.
                foreach (IOutputMessageConsumer consumer in _consumers)
                {
                    consumer.Clear();
                }
            }
        }

        /// <summary>
        /// Adds the message.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="messageType">Type of the message.</param>
        public void AddMessage(string message, MessageType messageType)
        {
            // Delegates with nonBlocking set to false, so the message is shown directly when no
            // consumer is registered.
            AddMessage(message, messageType, false);
        }

        /// <summary>
        /// With nonBlocking true and no consumers, the message is dropped instead of shown.
        /// </summary>
        public void AddMessage(string message, MessageType messageType, bool nonBlocking)
        {
            lock (this)
            {
                if (_consumers.Count > 0)
                {
                    // All consumers run under the lock; an exception from one stops delivery to
                    // the rest.
                    foreach (IOutputMessageConsumer consumer in _consumers)
                    {
                        consumer.AddMessage(message, messageType);
                    }
                }
                else if (!nonBlocking)
                {
                    // Shown directly only when no consumer is registered, and while the lock is
                    // held, so other callers wait until Report.ShowMessage returns.
                    Report.ShowMessage(message, messageType);
                }
            }
        }


        /// <summary>
        /// Adds the error.
        /// </summary>
        /// <param name="ex">The ex.</param>
        public void AddError(Exception ex)
        {
            // Only the exception's Message is passed on; the stack trace and inner exceptions are
            // not.
            AddMessage(ex.Message, MessageType.Error);
        }

        /// <summary>
        /// Adds the error.
        /// </summary>
        /// <param name="message">The message.</param>
        public void AddError(string message)
        {
            AddMessage(message, MessageType.Error);
        }

        /// <summary>
        /// Adds the warning.
        /// </summary>
        /// <param name="ex">The ex.</param>
        public void AddWarning(Exception ex)
        {
            AddMessage(ex.Message, MessageType.Warning);
        }

        /// <summary>
        /// Adds the warning.
        /// </summary>
        /// <param name="message">The message.</param>
        public void AddWarning(string message)
        {
            AddMessage(message, MessageType.Warning);
        }

        /// <summary>
        /// Adds the information.
        /// </summary>
        /// <param name="message">The message.</param>
        public void AddInformation(string message)
        {
            AddMessage(message, MessageType.Info);
        }

        /// <summary>
        /// Adds the error.
        /// </summary>
        /// <param name="ex">The ex.</param>
        public void AddError(Exception ex, bool nonBlocking)
        {
            // Like AddError(Exception), but lets the caller skip the direct display when no
            // consumer is registered.
            AddMessage(ex.Message, MessageType.Error, nonBlocking);
        }
    }
}
