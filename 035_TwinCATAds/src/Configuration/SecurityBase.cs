/*
 * Provides a common base that tags each security configuration with its SecurityType. Also adds a
 * user-and-password variant whose password stays in a SecureString and is masked in Dump.
 */
using System.Collections.Generic;

namespace TwinCAT.Ads.Configuration
{
    public abstract class SecurityConfigBase
    {
        /// <summary>
        /// Set once through the protected constructor. Each derived class passes its fixed type, so
        /// Security never changes after construction.
        /// </summary>
        protected SecurityType securityType;

        protected SecurityConfigBase(SecurityType tp) { securityType = tp; }
        
        public SecurityType Security { get { return securityType; } }
    }

    public class UserSecurityConfig : SecurityConfigBase
    {
        private bool _caseSensitive;
        string user;
        System.Security.SecureString _securePassword;
        /// <summary>
        /// The SecureString is stored as passed, and callers such as MqttConfig share the same
        /// instance.
        /// </summary>
        public UserSecurityConfig(string user, System.Security.SecureString password, bool caseSensitive) : base(SecurityType.User)
        {
            this.user = user;
            _securePassword = password;
            _caseSensitive = caseSensitive;
        }
        public bool CaseSensitive { get { return _caseSensitive; } }
        public string User { get { return user; } set { user = value; } }
        public System.Security.SecureString Password { get { return _securePassword; } }

        /// <summary>
        /// For debugging purpose. No sensitive data are included.
        /// </summary>
        /// <returns>An array of strings.</returns>
        public string[] Dump()
        {
            var list = new List<string>();
            // The password is always written as a fixed mask, whatever its value or length.
            list.Add($"SecurityType: {securityType}");
            list.Add("User: " + User);
            list.Add("Password: ****");
            list.Add($"CaseSensitive: {_caseSensitive}");
            return list.ToArray();
        }
    }
}
