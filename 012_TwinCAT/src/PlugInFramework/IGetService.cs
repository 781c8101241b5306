namespace TwinCAT.PlugInFramework
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;

    /// <summary>
    /// Interface to provide possibility to query for services.
    /// </summary>
    public interface IGetService
    {
        /// <summary>
        /// Queries a service by its <see cref="Type"/>.
        /// The issuer has to cast the received <see cref="IPlugIn"/> to 
        /// the service it expects.
        /// A service is a hard interface that has to exist. There 
        /// must be only a version of the service in the whole <see cref="PlugInSystem"/>!
        /// </summary>
        /// <param name="type">The service's type.</param>
        /// <returns>Service reference to be casted or <see langword="null"/> if
        /// none is available.</returns>
        IPlugIn GetService(Type type);

        /// <summary>
        /// Gets a service via its id.
        /// The issuer has to cast the received <see cref="IPlugIn"/> to 
        /// the service it expects.
        /// </summary>
        /// <param name="serviceId">The services id.</param>
        /// <returns>Returns <see langword="null"/> if service not available.</returns>
        IPlugIn GetService(Guid serviceId);

        /// <summary>
        /// Gets a service via its full name.
        /// The issuer has to cast the received <see cref="IPlugIn"/> to 
        /// the service it expects.
        /// </summary>
        /// <param name="serviceName">The services id.</param>
        /// <returns>Returns <see langword="null"/> if service not available.</returns>
        IPlugIn GetService(string serviceName);

        /// <summary>
        /// Tries to get the service with the given name.
        /// </summary>
        /// <param name="serviceName">Name of the service.</param>
        /// <param name="service">The service.</param>
        /// <returns>
        /// true if the service is available, otherwise false.
        /// </returns>
        bool TryGetService(string serviceName, [NotNullWhen(true)] out IPlugIn? service);

        /// <summary>
        /// Tries to get the service with the given Id.
        /// </summary>
        /// <param name="serviceId">Id of the service.</param>
        /// <param name="service">The service.</param>
        /// <returns>true if the service is available, otherwise false.</returns>
        bool TryGetService(Guid serviceId, [NotNullWhen(true)] out IPlugIn? service);

        /// <summary>
        /// Tries to get the service with the given type.
        /// </summary>
        /// <param name="type">Type of the service.</param>
        /// <param name="service">The service.</param>
        /// <returns>true if the service is available, otherwise false.</returns>
        bool TryGetService(Type type, [NotNullWhen(true)] out IPlugIn? service);

        /// <summary>
        /// Looks up a list of all PlugIns that implement the given type. The <paramref name="type"/> can be an
        /// interface or a class.
        /// </summary>
        /// <param name="type">Type of the interface.</param>
        /// <returns>List of PlugIns that implement this interface or type or <see langword="null"/> if none available.</returns>
        IList<IPlugIn> LookupServices(Type type);
    }
}
