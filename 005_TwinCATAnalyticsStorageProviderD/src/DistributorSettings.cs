using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using System.Text.Json;

namespace TwinCAT.Analytics.StorageProvider.Distributor
{
    /// <summary>
    /// Settings for the Distributor
    /// </summary>
    public class DistributorSettings
    {
        /// <summary>
        /// One serializer per instance. Read uses it to load the file into a temporary instance,
        /// and Write uses it to store this one.
        /// </summary>
        private XmlSerializer Serializer = new XmlSerializer(typeof(DistributorSettings));
        public DistributorSettings()
        {
            // Starts empty so that Copy and FromArguments can append users to it without a null
            // check.
            User = new List<(string username, string password)>();
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="filePath">Path of the settings.xml</param>
        public DistributorSettings(string filePath) : this()
        {
            // If the file does not exist, Read returns false and every setting keeps its default
            // value.
            Read(filePath);
        }

        /// <summary>
        /// Port of the MQTT server
        /// </summary>
        public int ServerPort { get; set; }

        /// <summary>
        /// Name of a server (e.g. 127.0.0.1)
        /// </summary>
        public string ServerName { get; set; }

        /// <summary>
        /// SSL/TLS Encryption with certificates used?
        /// If not the other paramter can by ignored.
        /// </summary>
        public bool WithCertificates { get; set; }

        /// <summary>
        /// Path of the CA Certificate
        /// </summary>
        public string CA_Certificate { get; set; }

        /// <summary>
        /// Path of the Client Certificate
        /// </summary>
        public string Cert_Certificate { get; set; }

        /// <summary>
        /// Path of the Client Key
        /// </summary>
        public string Key_Certificate { get; set; }

        /// <summary>
        /// Password to access client key
        /// </summary>
        public string Key_Pwd { get; set; }

        /// <summary>
        /// Enables user authentication if defined.
        /// The end user must be listed below.
        /// </summary>
        public List<(string username, string password)> User { get; set; }

        /// <summary>
        /// Enables detailed tracelogs of the MQTT client.
        /// </summary>
        public bool TraceLog { get; set; }


        /// <summary>
        /// Joins the arguments with single spaces into one command line that a helper process can
        /// receive.
        /// </summary>
        public string ToArguments(string settingsPath = null)
        {
            return string.Join(" ", ToArgumentList(settingsPath));
        }

        public IEnumerable<string> ToArgumentList(string settingsPath = null)
        {
            // String values are wrapped in quotes so that a path containing spaces stays one
            // value. FromArguments strips those quotes again.
            yield return $"-servername \"{ServerName}\"";
            yield return $"-serverport {ServerPort}";
            // The certificate arguments are only emitted when certificates are enabled. A reader
            // that never sees -certificates keeps WithCertificates false.
            if (WithCertificates)
            {
                // Writes bool.ToString, which gives "True" or "False". bool.Parse accepts either
                // case when the value is read back.
                yield return $"-certificates {WithCertificates}";
                yield return $"-ca_cert \"{CA_Certificate}\"";
                yield return $"-cert_cert \"{Cert_Certificate}\"";
                yield return $"-key_cert \"{Key_Certificate}\"";
                yield return $"-key_pwd \"{Key_Pwd}\"";
            }
            // Users are packed as name#password, with entries separated by '|'. For example,
            // [("a","x"),("b","y")] becomes a#x|b#y. A '\' or '|' in a password is escaped with
            // '\', so ("a","x|y") becomes a#x\|y.
            string list = "";
            foreach (var item in User)
            {
                list += item.username + "#" + item.password.Replace("\\", "\\\\").Replace("|", "\\|") + "|";
            }
            // Removes the separator left after the last entry. With no users the list is empty and
            // -user "" is still emitted.
            list = list.TrimEnd('|');
            yield return $"-user \"{list}\"";
            yield return $"-tracelog {TraceLog}";
        }

        /// <summary>
        /// Rebuilds the settings from the tokens produced by ToArgumentList. Keys are collected
        /// first and applied afterwards, and unknown keys are ignored.
        /// </summary>
        public void FromArguments(string[] args)
        {
            Dictionary<string, string> dic = new Dictionary<string, string>();
            string key = null;
            //Linux combines all tokens into more than one
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
            {
                foreach (var item in args)
                {
                    // A token starting with "-" opens a new key. The tokens that follow are
                    // appended to its value with no separator.
                    if (item.StartsWith("-"))
                    {
                        // Keys are lowercased here so they match the lowercase cases of the switch
                        // below.
                        key = item.ToLower();
                        dic.Add(key, "");
                    }
                    else
                    {
                        dic[key] += item;
                    }
                }
            }
            else
            {
                // Here each argument is expected to hold a whole "key value" pair. Arguments
                // without a space are skipped.
                foreach (var item in args)
                {
                    string[] arr = item.Split(' ');
                    if (arr.Length >= 2)
                    {
                        string k = arr[0];
                        // Quotes are trimmed from each piece, and the pieces are rejoined with
                        // single spaces. For example, "-ca_cert", "\"C:\\my", "ca.pem\"" gives the
                        // value C:\my ca.pem.
                        string v = arr[1].Trim('\"');
                        for (int i = 2; i < arr.Length; i++)
                        {
                            v += " " + arr[i].Trim('\"');
                        }
                        dic.Add(k, v);
                    }
                }
            }
            foreach (var item in dic)
            {
                switch (item.Key)
                {
                    case "-servername":
                        ServerName = item.Value;
                        break;
                    case "-serverport":
                        ServerPort = int.Parse(item.Value);
                        break;
                    case "-certificates":
                        WithCertificates = bool.Parse(item.Value);
                        break;
                    case "-ca_cert":
                        CA_Certificate = item.Value;
                        break;
                    case "-cert_cert":
                        Cert_Certificate = item.Value;
                        break;
                    case "-key_cert":
                        Key_Certificate = item.Value;
                        break;
                    case "-key_pwd":
                        Key_Pwd = item.Value;
                        break;
                    case "-user":
                        // Entries are split only at a '|' not escaped by '\'. A segment without
                        // '#', such as the empty value produced by an empty user list, adds no user.
                        var spl = Regex.Split(item.Value, @"(?<=(?:^|[^\\])(?:\\\\)*)\|");
                        for (int i = 0; i < spl.Length; i++)
                        {
                            var seg = spl[i];
                            if (seg.Contains("#"))
                            {
                                var segs = seg.Split(new[] { '#' }, 2);
                                if (segs.Length > 1)
                                {
                                    // Only the parts before and after the first '#' are used;
                                    // the password is unescaped.
                                    User.Add((segs[0], Regex.Replace(segs[1], @"\\([\\|])", "$1")));
                                }
                            }
                        }
                        break;
                    case "-tracelog":
                        TraceLog = bool.Parse(item.Value);
                        break;
                }
            }
        }

        /// <summary>
        /// Writes the content to a xml file (stated as filePath.
        /// </summary>
        /// <param name="filePath">Path to save the settings to.</param>
        public void Write(string filePath)
        {
            //Check of the directory exists otherwise create it
            if (!string.IsNullOrEmpty(Path.GetDirectoryName(filePath)) && !Directory.Exists(Path.GetDirectoryName(filePath)))
            {
                // Creates the target folder first so that File.Open does not fail on a new path.
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            }
            // OpenOrCreate does not truncate the file, and other readers may keep the file open
            // for reading while it is written.
            using (StreamWriter writer = new StreamWriter(File.Open(filePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read)))
            {
                //Clear file
                writer.BaseStream.SetLength(0);               
                // The length is reset to zero first. Otherwise the tail of a longer previous file
                // would remain after the new XML.
                Serializer.Serialize(writer, this);
                writer.Close();
            }
        }

        /// <summary>
        /// Reads in the XML settings and copies the values to this instance.
        /// </summary>
        /// <param name="path">Path of the file to read in.</param>
        /// <returns>True if the file could be read in otherwise false.</returns>
        private bool Read(string path)
        {
            if (File.Exists(path))
            {
                using (FileStream fs = File.Open(path, FileMode.Open, FileAccess.Read))
                {
                    // Deserializes into a separate instance and then copies the values into this
                    // one.
                    DistributorSettings tempSettings = (DistributorSettings)Serializer.Deserialize(fs);
                    return tempSettings.Copy(this);
                }
            }
            return false;
        }

        /// <summary>
        /// Copies the content of this instance to the target instance.
        /// </summary>
        /// <param name="settings">Instance to copy to.</param>
        /// <returns>True if the operation suceeded</returns>
        private bool Copy(DistributorSettings settings)
        {
            settings.ServerName = ServerName;
            settings.ServerPort = ServerPort;
            settings.WithCertificates = WithCertificates;
            settings.CA_Certificate = CA_Certificate;
            settings.Cert_Certificate = Cert_Certificate;
            settings.Key_Certificate = Key_Certificate;
            settings.Key_Pwd = Key_Pwd;
            // Appends to the target's users instead of replacing them. A new instance starts with
            // an empty list, so it ends up holding exactly the users from the file.
            settings.User.AddRange(User);
            settings.TraceLog = TraceLog;
            return true;
        }
    }
}
