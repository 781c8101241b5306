namespace TwinCAT.Measurement.Server.Client.Attributes;

/// <summary>
/// Attribute to define a explicit property order which is used during (de)serialization
/// </summary>
public class PropertyOrderAttribute : Attribute
{
    public int PropertyID { get; }
    /// <summary>
    /// Nothing here checks uniqueness, so duplicate IDs on one type are accepted.
    /// </summary>
    public PropertyOrderAttribute(int PropertyID)
    {
        this.PropertyID = PropertyID;
    }
}
