/*
 * Holds a user name and a password kept as a SecureString. The clear-text constructor copies the
 * password character by character into a new SecureString through GetSecureString. Empty is built
 * on first access from empty strings and reused afterwards, while CXDefault returns a new instance
 * on every read.
 */
using System.Security;

namespace TwinCAT.Ads;

public class Credentials
{
    private string? _userName;

    private SecureString? _password;

    private static Credentials? _empty;

    public string? UserName => _userName;

    public SecureString? Password => _password;

    /// <summary>
    /// Syntactic sugar for CX User
    /// which is the default login
    /// </summary>
    public static Credentials CXDefault => new Credentials("Administrator", "1");

    public Credentials(string userName, SecureString password)
    {
        _userName = userName;
        _password = password;
    }

    public Credentials(string userName, string clearTextPassword)
    {
        _userName = userName;
        _password = GetSecureString(clearTextPassword);
    }

    public static SecureString GetSecureString(string clearTextPassword)
    {
        // A null password is rejected here; an empty string yields an empty SecureString.
        if (clearTextPassword == null)
        {
            throw new ArgumentNullException("clearTextPassword");
        }
        SecureString secureString = new SecureString();
        string text = clearTextPassword;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            secureString.AppendChar(c);
        }
        return secureString;
    }

    public static Credentials Empty
    {
        get
        {
            // Created lazily on the first read and cached in _empty for later reads.
            if (_empty == null)
            {
                _empty = new Credentials(string.Empty, GetSecureString(string.Empty));
            }
            return _empty;
        }
    }
}
