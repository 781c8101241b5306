namespace TwinCAT
{
    using System;

    /// <summary>
    /// Inteface IIdentity provide identity functionality allowing equality comparison.
    /// </summary>
    /// <typeparam name="T">
    /// Generic parameter type name representing the unique identity value specification
    /// </typeparam>
    public interface IIdentity<T>
    {
        /// <summary>
        /// Gets the unique identifier of the screened entity.
        /// </summary>
        T UniqueID { get; }

        /// <summary>
        /// Gets an integer holding the xml content hashcode - used for fast lookup purposes
        /// ar runtime. Not to be used as a permanent reference possibly outside the process
        /// space
        /// </summary>
        int RuntimeID { get; }

        /// <summary>
        /// Determines whether the specified <see cref="System.Object" />, is equal to this instance 
        /// using internal runtime ID for fast comparison. Don't use if you want to get equality
        /// persisting across process boundaries
        /// </summary>
        /// <param name="b">The <see cref="System.Object" /> to compare with this instance.</param>
        /// <returns>
        ///   <c>true</c> if the specified <see cref="System.Object" /> is equal to this instance;
        /// otherwise, <c>false</c>.
        /// </returns>
        bool EqualsRuntimeID(IIdentity<T> b);

        /// <summary>
        /// Determines whether the specified <see cref="System.Object" />, is uniquely equal to
        /// this instance using the unique ID specification using. Don't use if you want to get equality
        /// persisting across process boundaries
        /// </summary>
        /// <param name="b">The other.</param>
        /// <returns>
        ///   <c>true</c> if the specified <see cref="System.Object" /> is equal to this instance;
        /// otherwise, <c>false</c>.
        /// </returns>
        bool EqualsUniqueID(IIdentity<T> b);

        /// <summary>
        /// Gets the runtime id hash, for fast lookup purposes. Two entities can have the same
        /// hash.
        /// </summary>
        /// <returns></returns>
        int GetRuntimeIDHash();

        /// <summary>
        /// Gets the unique id hash for persisiting savment.
        /// </summary>
        /// <returns></returns>
        int GetUniqueIDHash();
    }

    /// <summary>
    /// Represents a named identity
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public interface INamedIdentity<T> : IIdentity<T>
    {
        /// <summary>
        /// Name adds nothing to equality; comparisons still go through the identity members.
        /// </summary>
        string Name { get; } 
    }
}
