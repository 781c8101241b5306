namespace TwinCAT.Obreren;

/// <summary>
/// Provides the interface for any input data types for when sending a Obreren request.
/// </summary>
public interface IObrerenTransferInput
{
    /// <summary>
    /// Serializes the object.
    /// </summary>
    /// <returns>A Byte array of the binary data that represents the object serialized.</returns>
    byte[ ] Serialize ( );
} // public interface IObrerenTransferInput
