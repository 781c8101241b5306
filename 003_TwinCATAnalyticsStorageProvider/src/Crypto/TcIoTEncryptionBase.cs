using TwinCAT.IoT.Definition;
using TwinCAT.Analytics.StorageProvider.Helper.Definitions;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;

namespace TwinCAT.Analytics.StorageProvider.Crypto
{
    /// <summary>
    /// This class should be used for accessing the external TwinCAT Encryption class.
    /// Invoking the constructor with another Encryption class could be used to use 
    /// a custom Encryption Method (useful for testing purposes or other application based on this library)
    /// </summary>
    public class TcIoTEncryptionBase
    {
        private ITcIoTEncryption CryptoClass;
        public TcIoTEncryptionBase()
        {
            string dllPath = "";
            // first check wether Tool folder contains assembly 
            if (Directory.Exists(ASPDefinitions.sToolsFolder) && File.Exists(Path.Combine(ASPDefinitions.sToolsFolder, "TwinCAT.IoT.dll")))
            {
                dllPath = Path.Combine(ASPDefinitions.sToolsFolder, "TwinCAT.IoT.dll");
            }
            // then check if Service folder contains assembly 
            // as fallback in case Tool folder has wrong or old Assembly
            else if (Directory.Exists(ASPDefinitions.sServiceFolder) && File.Exists(Path.Combine(ASPDefinitions.sServiceFolder, "TwinCAT.IoT.dll")))
            {
                dllPath = Path.Combine(ASPDefinitions.sServiceFolder, "TwinCAT.IoT.dll");
            }
            // otherwise try to use the current folder
            else
            {
                dllPath = Path.Combine(GetExecutingPath(), "TwinCAT.IoT.dll");
            }            

            // Tried in order: Tools folder, then Service folder, then this assembly's folder. The
            // last path is not checked, so LoadFrom throws when the file is missing there.
            Assembly asm = Assembly.LoadFrom(dllPath);
            // CreateInstance returns null when the type is absent, leaving CryptoClass null so
            // Encrypt and Decrypt pass values through unchanged.
            CryptoClass = (ITcIoTEncryption)asm.CreateInstance("TwinCAT.IoT.Encryption");
        }

        /// <summary>
        /// A null argument gives the same pass-through behaviour.
        /// </summary>
        public TcIoTEncryptionBase(ITcIoTEncryption encryptClass)
        {
            CryptoClass = encryptClass;
        }

        public string Encrypt(string value)
        {
            // Without an encryption class the value is returned as plain text.
            if (CryptoClass != null)
            {
                return CryptoClass.Encrypt(value);
            }
            else
            {
                return value;
            }
        }

        public string Decrypt(string value)
        {
            if (CryptoClass != null)
            {
                return CryptoClass.Decrypt(value);
            }
            else
            {
                return value;
            }
        }

        private string GetExecutingPath()
        {
            return System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
        }
    }
}
