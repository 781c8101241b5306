using System;

namespace TwinCAT.Ads;

/// <summary>
/// Typed value notification.
/// </summary>
public class ValueNotification : Notification
{
    /// <summary>
    /// Value
    /// </summary>
    protected object? value;

    /// <summary>
    /// <see cref="Notification"/>
    /// </summary>
    public ValueNotification(uint handle, DateTimeOffset timeStamp, object userData, ReadOnlyMemory<byte> data, object value)
:base(handle, timeStamp, userData, data)
        => this.value = value;




    /// <summary>
    /// Initializes a new instance of the <see cref="ValueNotification"/> class.
    /// </summary>
    public ValueNotification(INotification notification, object value)
: base(notification) => this.value = value;



    /// <summary>
    /// Called when creating the value.
    /// </summary>
    protected virtual object? OnCreateValue()
        => value;

    /// <summary>
    /// Value.
    /// </summary>
    public object? Value
    {
        get
        {
            // Every read calls OnCreateValue and stores its result in the field, so an override
            // can build the value on demand; the base version returns the stored value unchanged.
            value = OnCreateValue();
            // A null result throws, so this getter never returns null despite its nullable type.
            if (value is null)
            {
                throw new Exception("Value not created!");
            }
            return value;
        }
    }

}
