namespace TwinCAT;

using System;
using System.Runtime.InteropServices;
using System.Security;

/// <summary>
/// Converts a <see cref="SecureString"/> to an normal <see cref="string" />.
/// </summary>
public static class SecureStringExtension
{
    /// <summary>
    /// <para>Converts a <see cref="SecureString"/> to an normal <see cref="string" /> to be used inside the <paramref name="action"/>.</para>
    /// <para>After the action is completed or an exception is thrown inside the action, the resulting <see cref="string" /> is overridden with zeros.</para>
    /// <para>The memory allocated for the <see cref="string" /> is bocked for moving by the GC via <see cref="GCHandle"/> and not overriden after the <paramref name="action"/> call.</para>
    /// </summary>
    /// <param name="secureString">The <see cref="SecureString"/> to be converted.</param>
    /// <param name="action">A Func which has a <see cref="string" /> as input parameter. The method will pass the decrypted <see cref="string" /> as parameter.
    /// Within the method <see cref="UseDecryptedSecureString{T}(SecureString, Func{string, T})"/> the Func gets executed and the <see cref="string" /> gets overwritten with 0's after the action or if an exception occurs.</param>
    /// <returns>The return value of the Func <paramref name="action"/> .</returns>
    public static T UseDecryptedSecureString<T>(this SecureString secureString, Func<string, T> action)
    {
        // The length is captured once, so the zeroing in finally clears exactly the buffer that
        // was allocated.
        int length = secureString.Length;
        IntPtr ptr = IntPtr.Zero;
        // A fresh string filled with zero chars is created and then written in place. A new
        // instance is needed because mutating an interned or shared string would corrupt other
        // users of it.
        string openString = new string((char)0, length);
        // The string is pinned so the GC cannot move it. A move would leave a plaintext copy
        // behind where the zeroing never reaches.
        GCHandle gch = GCHandle.Alloc(openString, GCHandleType.Pinned);
        IntPtr openPtr = gch.AddrOfPinnedObject();
        try
        {
            // The BSTR is obtained inside try so that finally always runs after it. If this call
            // throws, ptr stays IntPtr.Zero when ZeroFreeBSTR runs.
            ptr = Marshal.SecureStringToBSTR(secureString);
            for(int i = 0; i < secureString.Length; i++)
            {
                // UTF-16 characters are 2 bytes wide. For example, char 3 is at byte offset 6.
                short unicodeChar = Marshal.ReadInt16(ptr, i * 2);
                Marshal.WriteInt16(openPtr, i * 2, unicodeChar);
            }
            return action(openString);
        }
        finally
        {
            // The buffer is overwritten with length*2 zero bytes before the handle is freed. After
            // Free the address is no longer stable.
            Marshal.Copy(new byte[length * 2], 0, openPtr, length * 2);
            gch.Free();
            Marshal.ZeroFreeBSTR(ptr);
        }
    }

    /// <summary>
    /// <para>Converts a <see cref="SecureString"/> to an normal <see cref="string" /> to be used inside the <paramref name="action"/>.</para>
    /// <para>After the action is completed or an exception is thrown inside the action, the resulting <see cref="string" /> is overridden with zeros.</para>
    /// <para>The memory allocated for the <see cref="string" /> is bocked for moving by the GC via <see cref="GCHandle"/> and not overriden after the <paramref name="action"/> call.</para>
    /// </summary>
    /// <param name="secureString">The <see cref="SecureString"/> to be converted.</param>
    /// <param name="action">A Action which has a <see cref="string" /> as input parameter. The method will pass the decrypted <see cref="string" /> as parameter.
    /// Within the method <see cref="UseDecryptedSecureString(SecureString, Action{string})"/> the Action gets executed and the <see cref="string" /> gets overwritten with 0's after the action or if an exception occurs.</param>
    public static void UseDecryptedSecureString(this SecureString secureString, Action<string> action)
    {
        // The Action overload is routed through the Func overload with a dummy int result, so both
        // overloads share the same cleanup path.
        _ = UseDecryptedSecureString<int>(secureString, (s) =>
        {
            action(s);
            return 0;
        });
    }
}
