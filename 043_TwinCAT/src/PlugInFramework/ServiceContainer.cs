using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using TwinCAT.Core;
using TwinCAT.Utilities;

namespace TwinCAT.PlugInFramework
{
    /// <summary>
    /// Static container with services, that are guaranteed to be singletons
    /// </summary>
    public class ServiceContainer
    {
        /// <summary>
        /// Created on first use and kept for the process unless SetNew swaps it while it is still
        /// empty.
        /// </summary>
        private static IServiceContainer? compCont;

        /// <summary>
        /// Gets the current instance of the component-container
        /// </summary>
        public static IServiceContainer Instance
        {
            get
            {
                // The null check and assignment are not locked, so two threads on first access can
                // each create a container and one of them is dropped.
                compCont ??= new SimpleServiceContainer(true);
                return compCont;
            }
        }

        /// <summary>
        /// Gets the service from the container
        /// </summary>
        /// <param name="serviceName">PlugInName of the service</param>
        /// <returns>the searched-for service</returns>
        /// <exception>the service could not be found</exception>
        public static IPlugIn GetService(string serviceName)
        {
            // All static members go through Instance, so any call creates the default container
            // when none has been set.
            return Instance.GetService(serviceName);
        }

        /// <summary>
        /// Gets the service from the container
        /// </summary>
        /// <param name="service">Interface type expected</param>
        /// <returns>the searched-for service</returns>
        /// <exception>the service could not be found</exception>
        public static IPlugIn GetService(Type service)
        {
            return Instance.GetService(service);
        }

        public static IPlugIn GetService(Guid service)
        {
            return Instance.GetService(service);
        }


        /// <summary>
        /// Gets the service from the container
        /// </summary>
        /// <param name="serviceName">PlugInName of the service</param>        
        /// <returns>the searched-for service, or <c>null</c> if not found.</returns>
        public static IPlugIn? LookupService(string serviceName)
        {
            IPlugIn? plugIn;
            // The bool result is ignored; plugIn is null when nothing matched.
            Instance.TryGetService(serviceName, out plugIn);
            return plugIn;
        }

        public static IPlugIn? LookupService(Guid guid)
        {
            IPlugIn? plugIn;
            Instance.TryGetService(guid, out plugIn);
            return plugIn;
        }

        /// <summary>
        /// Tries to get the service from the list
        /// </summary>
        /// <param name="serviceName">PlugInName of the service</param>
        /// <param name="plugIn">found plug-in, or <c>null</c> if not found</param>
        /// <returns><c>true</c> if container has service</returns>
        public static bool TryGetService(string serviceName, [NotNullWhen(returnValue: true)] out IPlugIn? plugIn)
        {
            return Instance.TryGetService(serviceName, out plugIn);
        }

        /// <summary>
        /// Tries to get the service from the list
        /// </summary>
        /// <param name="serviceGuid">Guid of the service</param>
        /// <param name="plugIn">found plug-in, or <c>null</c> if not found</param>
        /// <returns><c>true</c> if container has service</returns>
        public static bool TryGetService(Guid serviceGuid, [NotNullWhen(returnValue: true)] out IPlugIn? plugIn)
        {
            return Instance.TryGetService(serviceGuid, out plugIn);
        }

        /// <summary>
        /// Tries to lookup a service supporting an interface or an object that derives from the type
        /// </summary>
        /// <param name="type">Interface type expected</param>
        /// <param name="plugIn">found plug-in, or <c>null</c> if not found</param>
        /// <returns><c>true</c> if a service has been found.</returns>
        public static bool TryGetService(Type type, [NotNullWhen(returnValue: true)] out IPlugIn? plugIn)
        {
            return Instance.TryGetService(type, out plugIn);
        }

        /// <summary>
        /// Tries to lookup services supporting an interface or an object that derives from the type
        /// </summary>
        /// <param name="type">Interface type expected</param>
        /// <returns>found plug-ins, or <c>null</c> if none are found</returns>
        /// <remarks>
        /// If the plug-in has more than one returned interface it may appear more than once in the list
        /// </remarks>
        public static IList<IPlugIn> LookupServices(Type type)
        {
            return Instance.LookupServices(type);
        }

        /// <summary>
        /// Tries to lookup a service that supports an interface or an object that derives from the type
        /// </summary>
        /// <param name="type">Interface type expected</param>
        /// <returns>found plug-in, or null if none were found</returns>
        /// <remarks>
        /// If the same object returns more than one interface it will arppear more than once in the list
        /// </remarks>
        public static IPlugIn? LookupService(Type type)
        {
            // This takes the first of possibly several matches. GetService(Type) instead throws
            // unless exactly one matches.
            var plugInList = Instance.LookupServices(type);
            if (plugInList != null && plugInList.Count > 0)
            {
                return plugInList[0];
            }
            return null;
        }

        /// <summary>
        /// Tries to lookup a service that supports an interface or an object that derives from the type
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns>first service found, or null if none are found</returns>
        public static T? LookupService<T>()
            where T : class
        {
            var unk = LookupService(typeof(T));
            // Returns null both when no service matches and when the first match cannot be cast to
            // T. A later match that could be cast is not tried.
            return unk as T;
        }

        /// <summary>
        /// Sets a new component container.
        /// </summary>
        /// <param name="componentContainer">new container</param>
        /// <exception cref="FatalErrorException">cannot replace a container that already holds components</exception>
        public static void SetNew(IServiceContainer componentContainer)
        {
            // Replacing is allowed only while nothing is registered, so components already handed
            // out are never moved to a different container. A null or empty container may be
            // replaced.
            if (compCont != null && compCont.Count > 0)
            {
                throw new FatalErrorException("ServiceContainer cannot be initialized, because it is already used!");
            }
            else
            {
                compCont = componentContainer;
            }
        }
    }
}
