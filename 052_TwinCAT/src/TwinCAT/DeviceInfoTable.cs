/*
 * Builds two lookup tables describing every DeviceType enum member, one keyed by the member's
 * value and one by its name. The static constructor reflects over the enum's members and reads the
 * group, fieldbus and manufacturer attributes on each. It feeds one IODeviceInfo per member into
 * both tables through Add. The GetDeviceInfo overloads then only read those tables.
 */
namespace TwinCAT
{
    using System;
    using System.Collections.Generic;

    public static class DeviceInfoTable
    {
        static Dictionary<DeviceType, IODeviceInfo> typeDictionary;
        static Dictionary<string, IODeviceInfo> nameDictionary;

        static DeviceInfoTable()
        {
            typeDictionary = new Dictionary<DeviceType, IODeviceInfo>(128);
            nameDictionary = new Dictionary<string, IODeviceInfo>(128);
            Type deviceTypeType = typeof(DeviceType);
            // Only the public static fields are the enum members (the instance field value__ is
            // not), so each member yields exactly one entry; enum members sharing a value would
            // make Add throw on the duplicate type key.
            foreach (System.Reflection.FieldInfo fieldInfo in deviceTypeType.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
            {
                Object[] attrs = fieldInfo.GetCustomAttributes(false);
                // A member that lacks one of the three attributes keeps these defaults, so a
                // member with only a fieldbus attribute gets DeviceGroup.Unknown and manufacturer
                // "Unknown".
                DeviceGroup devGroup = DeviceGroup.Unknown;
                FieldbusType busType = FieldbusType.Unknown;
                string manufacturer = "Unknown";
                foreach (object o in attrs)
                {
                    if (o is SystemService.DevGroupAttribute)
                        devGroup = (DeviceGroup)((SystemService.DevGroupAttribute)o).DeviceGroup;
                    else if (o is SystemService.FieldbusAttribute)
                        busType = (FieldbusType)((SystemService.FieldbusAttribute)o).Fieldbus;
                    else if (o is SystemService.DeviceManufacturerAttribute)
                        manufacturer = ((SystemService.DeviceManufacturerAttribute)o).Manufacturer;
                }
                // Enum.Parse on the field's own name turns the reflected field back into its
                // DeviceType value, which becomes the type key.
                Add(new IODeviceInfo(fieldInfo.Name, (DeviceType)Enum.Parse(typeof(DeviceType), fieldInfo.Name), devGroup, manufacturer, busType));
            }
        }

        static void Add(IODeviceInfo info)
        {
            typeDictionary.Add(info.Type, info);
            nameDictionary.Add(info.Name, info);
        }

        public static IODeviceInfo GetDeviceInfo(DeviceType type)
        {
            // An unlisted value throws KeyNotFoundException instead of returning null.
            return typeDictionary[type];
        }
        
        public static IODeviceInfo GetDeviceInfo(string name)
        {
            // The name table uses the default string comparer, so the lookup is ordinal and
            // case-sensitive, and an unknown name throws KeyNotFoundException.
            return nameDictionary[name];
        }
    }
}
