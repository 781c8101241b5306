/*
 * Finds and builds the storage-type-specific subclass of SlaveSettings_WithType that plugin
 * assemblies supply, using reflection. Every lookup rescans the "Storages" subfolders under the
 * service folder. It picks a class by its StorageTypeAttribute or, when that attribute is missing,
 * by building the class and reading its DataStorageType. The factory methods differ only in which
 * constructor signature they call: Guid, StorageSetting_V2, parameterless, or XML deserialization
 * through the typed instance's own Serializer. They log any failure and return null.
 * GetConfigSerializer instead builds one XmlSerializer once, covering every SlaveSettings subclass
 * found, and rethrows on failure.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Helper.Definitions;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Settings;

namespace TwinCAT.Analytics.StorageProvider.Settings
{
    public static class SlaveSettingsFactory
    {
        /// <summary>
        /// Set on the first successful GetConfigSerializer call and reused afterwards. It stays
        /// null if building throws, so the next call tries again.
        /// </summary>
        static XmlSerializer _cachedSerializer;

        public static SlaveSettings_WithType CreateFromFile(Guid storageGuid)
        {
            try
            {
                // The untyped SlaveSettings built from the guid string is used only for its
                // DataStorageType, which selects the plugin class. The typed object is then built
                // from the guid again.
                SlaveSettings rawSett = new SlaveSettings(storageGuid.ToString(), null);

                Type? pluginType = GetSpecificSlaveSettingsClass(rawSett.StorageInfos.DataStorageType);
                if (pluginType == null) throw new Exception("Cannot create Slave Settings because type.dll is not available");

                ConstructorInfo? ctor = pluginType.GetConstructor(new[] { typeof(Guid) });
                // A plugin class without a Guid constructor falls through to null without any log
                // entry. Only thrown exceptions are logged, and at warning level.
                if (ctor != null)
                {
                    return (SlaveSettings_WithType)ctor.Invoke(new object[] { storageGuid });
                }
            }
            catch (Exception ex)
            {
                ASP_Logging.LogServerWarning($"Error while reading SlaveSettings('{storageGuid}') from file: {ex.Message}");
            }
            return null;
        }

        public static SlaveSettings_WithType CreateFromLegacySettings(StorageSetting_V2 storageSettings)
        {
            try
            {
                Type? ctypeFromAssembly = GetSpecificSlaveSettingsClass(storageSettings.StoreType);
                if (ctypeFromAssembly == null) throw new Exception("Cannot create Slave Settings because type.dll is not available");
                // Legacy conversion needs the plugin class to have a constructor that takes
                // StorageSetting_V2. The type is selected from the legacy StoreType.
                ConstructorInfo? ctor = ctypeFromAssembly.GetConstructor(new[] { typeof(StorageSetting_V2) });
                if (ctor != null)
                {
                    return (SlaveSettings_WithType)ctor.Invoke(new object[] { storageSettings });
                }
            }
            catch (Exception ex)
            {
                ASP_Logging.LogServerError("Error creating non specific Slavesettings: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Fallback Creatorfunction
        /// </summary>
        public static SlaveSettings_WithType CreateByType(eStoreType storageType)
        {
            try
            {
                Type? ctypeFromAssembly = GetSpecificSlaveSettingsClass(storageType);
                if (ctypeFromAssembly == null) throw new Exception("Cannot Create Typespecific Slave Settings because type is not available");
                // Requires a public parameterless constructor. A class without one yields null
                // here even though the type lookup succeeded.
                ConstructorInfo? ctor = ctypeFromAssembly.GetConstructor(Type.EmptyTypes);
                if (ctor != null)
                {
                    return (SlaveSettings_WithType)ctor.Invoke(Array.Empty<object>());
                }
            }
            catch (Exception ex)
            {
                ASP_Logging.LogServerError("Error creating SlaveSettings by type: " + ex.Message);
            }
            return null;
        }

        public static SlaveSettings_WithType CreateFromXml(eStoreType storageType, string xml)
        {
            try
            {
                // The typed instance is used only for its Serializer. If CreateByType returns
                // null, reading Serializer throws, and that is caught below, so the method returns
                // null.
                var settings = CreateByType(storageType);
                using (var sr = new StringReader(xml))
                {
                    
                    // XML whose root resolves to a different class fails the cast. That failure is
                    // caught and logged with the full exception text.
                    return (SlaveSettings_WithType)settings.Serializer.Deserialize(sr);
                }
            }
            catch (Exception ex)
            {
                ASP_Logging.LogStorageError($"Error Creating Typespecific Slave Settings for type {storageType} due to: {ex.Message} | {ex.ToString()}");
            }
            return null;
        }

        public static XmlSerializer GetConfigSerializer()
        {
            if (_cachedSerializer != null) return _cachedSerializer;

            try
            {
                // Every concrete SlaveSettings subclass, not only SlaveSettings_WithType ones, is
                // registered as an extra type. This lets one serializer rooted at SlaveSettings
                // handle any plugin subclass found at the first call. Plugins that appear later
                // are not picked up while the cache is set.
                List<Type> settingsTypes = LoadStorageAssemblies()
                    .SelectMany(a => a.GetTypes())
                    .Where(t => t.IsClass && !t.IsAbstract && t.IsSubclassOf(typeof(SlaveSettings)))
                    .ToList();

                _cachedSerializer = new System.Xml.Serialization.XmlSerializer(typeof(SlaveSettings), settingsTypes.ToArray());
                return _cachedSerializer;
            }
            catch (Exception ex)
            {
                ASP_Logging.LogServerError("GetConfigSerializer - " + ex.Message);
                throw;
            }
        }
        /// <summary>
        /// The first match in folder and file enumeration order wins. A class whose attribute names
        /// another type is skipped without being built. A class without the attribute is built
        /// through its parameterless constructor just to read its type. Any exception, from
        /// GetTypes or a throwing constructor, ends the whole search and returns null.
        /// </summary>
        static Type? GetSpecificSlaveSettingsClass(eStoreType storageType)
        {
            try
            {
                Type? tType = null;
                foreach (Assembly assembly in LoadStorageAssemblies())
                {
                    List<Type> allTypes = assembly.GetTypes()
                      .Where(t => t.IsClass && !t.IsAbstract && t.IsSubclassOf(typeof(SlaveSettings_WithType)))
                      .ToList();

                    foreach (Type classTypeItem in allTypes)
                    {
                        StorageTypeAttribute attr = classTypeItem.GetCustomAttribute<StorageTypeAttribute>();
                        if (attr != null)
                        {
                            if (attr.StorageType == storageType) return classTypeItem;
                            else continue;
                        }

                        ConstructorInfo ctor = classTypeItem.GetConstructor(Type.EmptyTypes);

                        if (ctor != null)
                        {
                            var setting = (SlaveSettings_WithType)ctor.Invoke(Array.Empty<object>());
                            if (setting.StorageInfos.DataStorageType == storageType)
                            {
                                tType = classTypeItem;
                                return tType;
                            }
                        }

                    }


                }
            }
            catch (Exception ex)
            {
                ASP_Logging.LogServerError(ex.Message);
            }
            return null;
        }


        private static IEnumerable<Assembly> LoadStorageAssemblies()
        {
            // Only the immediate subfolders of "Storages" are scanned. Files directly in
            // "Storages" or deeper down are ignored, and a missing folder throws, which the
            // callers catch.
            var binDir = Path.Combine(ASPDefinitions.sServiceFolder, "Storages");
            foreach (var dir in Directory.EnumerateDirectories(binDir))
            {
                // A file matches when its full path starts with the folder path joined to the
                // fixed assembly name prefix and ends with ".dll". For example,
                // "Storages\X\TwinCAT.Analytics.StorageProvider.StorageSlave.Storages.X.dll"
                // matches.
                foreach (var file in
                    Directory.GetFiles(dir)
                    .Where(f => f.StartsWith(Path.Combine(dir, "TwinCAT.Analytics.StorageProvider.StorageSlave.Storages")) && f.EndsWith(".dll")))
                {
                    // The iterator yields lazily, so a search that returns early stops loading the
                    // remaining assemblies.
                    yield return Assembly.LoadFrom(string.Format(CultureInfo.InvariantCulture, file));
                }
            }
        }
    }


    /// <summary>
    /// Lets GetSpecificSlaveSettingsClass match a class by its declared type without calling its
    /// constructor. Only one attribute is allowed per class.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class StorageTypeAttribute : Attribute
    {
        public eStoreType StorageType { get; }

        public StorageTypeAttribute(eStoreType storageType)
        {
            this.StorageType = storageType;
        }
    }


}
