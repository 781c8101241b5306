using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Security;
using System.Xml;
using System.Xml.Linq;
using TwinCAT;

namespace TwinCAT.Ads.Configuration
{
    /// <summary>
    /// Pre-shared key (PSK)
    /// </summary>
    public class PskConfig : SecurityConfigBase
    {
        private string _internalName;
        private string _identity;
        private string _key;
        private SecureString _encryptedPassword;
        private bool _identityCaseSensitive;

        /// <summary>
        /// Creates a new <see cref="PskConfig"/> instance
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public PskConfig() : base(SecurityType.PSK)
        {
        }

        /// <summary>
        /// Creates a new <see cref="PskConfig"/> instance with password.
        /// </summary>
        /// <param name="identity">PSK identity.</param>
        /// <param name="internalName">PSK internal name.</param>
        /// <param name="password">PSK password.</param>
        /// <param name="identityCaseSensitive">Indicates that this identity should be compared case sensitive when matching identity and certificate CN.</param>
        /// <remarks>PSK does not compare identity case sensitive by default (i.e. backwards compatibility).</remarks>
        public PskConfig(string identity, string internalName, SecureString password, bool? identityCaseSensitive) : base(SecurityType.PSK)
        {
            _identity = identity;
            _internalName = internalName;
            _encryptedPassword = password;
            // A null flag keeps the field at its default of false, so identities are compared
            // case-insensitively unless the caller asks otherwise.
            if (identityCaseSensitive.HasValue)
            {
                _identityCaseSensitive = identityCaseSensitive.Value;
            }
        }

        /// <summary>
        /// Creates a new <see cref="PskConfig"/> instance with key.
        /// </summary>
        /// <param name="identity">PSK identity.</param>
        /// <param name="internalName">PSK internal name.</param>
        /// <param name="key">PSK key.</param>
        /// <remarks>PSK does not compare identity case sensitive by default (i.e. backwards compatibility).</remarks>
        public PskConfig(string identity, string internalName, string key) : base(SecurityType.PSK)
        {
            _identity = identity;
            _key = key;
            _internalName = internalName;
        }

        /// <summary>
        /// Gets or sets the PSK internal name.
        /// </summary>
        public string InternalName
        {
            get => _internalName;
            set => _internalName = value;
        }

        /// <summary>
        /// Gets or sets the PSK identity.
        /// </summary>
        public string Identity
        {
            get => _identity;
            set => _identity = value;
        }

        /// <summary>
        /// Gets or sets the PSK key.
        /// </summary>
        public string Key
        {
            get { return _key; }
            set { _key = value; }
        }

        /// <summary>
        /// Gets or sets the PSK password.
        /// </summary>
        public string Password
        {
            get
            {
                string password = null;
                if (_encryptedPassword != null)
                {
                    // Decrypts only for the duration of the callback; the copy returned is a plain
                    // managed string that stays in memory after the SecureString is left alone.
                    password = _encryptedPassword.UseDecryptedSecureString(ss => string.Copy(ss));
                }
                return password;
            }

            set
            {
                // Assigning null clears the stored password so Dump stops listing it and the
                // getter returns null again.
                if (value != null)
                {
                    // A fresh SecureString is built on every set rather than appending to the old
                    // one, so a shorter new password never keeps trailing characters.
                    _encryptedPassword = new SecureString();
                    foreach (char c in value)
                    {
                        _encryptedPassword.AppendChar(c);
                    }
                }
                else
                {
                    _encryptedPassword = null;
                }
            }
        }

        /// <summary>
        /// Gets or sets the indication that this identity should be compared case sensitive when matching identity and certificate CN.
        /// </summary>
        public bool IdentityCaseSensitive
        {
            get => _identityCaseSensitive;
            set => _identityCaseSensitive = value;
        }

        /// <summary>
        /// Reads only Identity, Key and Pwd; the internal name is not taken from the element and
        /// stays null.
        /// </summary>
        internal PskConfig(XElement pskElement) : base(SecurityType.PSK)
        {
            _identity = pskElement.Element("Identity")?.Value;
            _key = pskElement.Element("Key")?.Value;
            var pwdElem = pskElement.Element("Pwd");
            if (pwdElem != null)
            {
                Password = pwdElem.Value;
                // The case-sensitivity flag is read only when a Pwd element exists, so a Key-only
                // entry always keeps the case-insensitive default.
                if (pwdElem.Attribute("IdentityCaseSensitive") != null)
                {
                    string caseSensitive = pwdElem.Attribute("IdentityCaseSensitive").Value;
                    // XmlConvert accepts only "true", "false", "1" or "0" and throws
                    // FormatException for anything else, so a malformed attribute aborts
                    // construction.
                    _identityCaseSensitive = XmlConvert.ToBoolean(caseSensitive);
                }
            }
        }

        /// <summary>
        /// Creates a dump of the AdsClient settings represented in this instance.
        /// </summary>
        /// <returns>Returns an array of strings with dumped settings.</returns>
        public string[] Dump()
        {
            List<string> dump = new List<string>();

            dump.Add($"SecurityType: {securityType}");

            if (_encryptedPassword != null)
            {
                // The password is masked, as is the key further down.
                dump.Add("Password: ****");
            }
            if (_identity != null)
            {
                dump.Add("Identity: " + _identity);
            }
            // Always listed, even when no identity is set, because the flag has no null state.
            dump.Add($"IdentityCaseSensitive: {_identityCaseSensitive}");
            if (_internalName != null)
            {
                dump.Add("InternalName: " + _internalName);
            }
            if (_key != null)
            {
                dump.Add("Key: ****");
            }

            return dump.ToArray();
        }
    }
}
