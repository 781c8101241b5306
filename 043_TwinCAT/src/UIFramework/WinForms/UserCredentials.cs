namespace TwinCAT.Security
{
    using System.Security;

    /// <summary>A user name and password of a system, as a password safe keeps them.</summary>
    public class UserCredentials
    {
        public UserCredentials(string user, SecureString password)
        {
            this.User = user;
            this.Password = password;
        }

        public string User { get; }

        public SecureString Password { get; }
    }
}
