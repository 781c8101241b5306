/*
 * Defines three attributes that attach device metadata to fields: one device group, one or more
 * fieldbus types, and a manufacturer name. Each attribute stores its constructor argument in a
 * public readonly field that is read through reflection.
 */
namespace TwinCAT.SystemService
{
    using TwinCAT.Services;
    using System;
    using TwinCAT.Ads;

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public class DevGroupAttribute : Attribute
    {
        public readonly DeviceGroup DeviceGroup;

        public DevGroupAttribute(DeviceGroup deviceGroup)
        {
            this.DeviceGroup = deviceGroup;
        }
    }

    /// <summary>
    /// AllowMultiple lets one field carry several fieldbus types, one attribute each.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class FieldbusAttribute : Attribute
    {
        public readonly FieldbusType Fieldbus;

        public FieldbusAttribute(FieldbusType fieldbus)
        {
            this.Fieldbus = fieldbus;
        }
    }

    /// <summary>
    /// Without AttributeUsage, the defaults apply: any target, at most one use per target, and the
    /// attribute is inherited.
    /// </summary>
    public class DeviceManufacturerAttribute : Attribute
    {
        public readonly string Manufacturer;

        public DeviceManufacturerAttribute(string manufacturer)
        {
            this.Manufacturer = manufacturer;
        }
    }
}
