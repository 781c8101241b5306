/*
 * Checks that Encryption.DecryptString restores what EncryptString produced, and that the
 * encrypted text differs from the input. Strings that EncryptString never produced decrypt to an
 * empty string.
 */
using TwinCAT.IoT;
using Xunit;

namespace TF3520.Tests.Mqtt
{
    public class EncryptionTests
    {
        [Fact]
        public void EncryptedPasswordComesBack()
        {
            string crypted = Encryption.EncryptString("s3cret#pwd");
            Assert.NotEqual("s3cret#pwd", crypted);
            Assert.Equal("s3cret#pwd", Encryption.DecryptString(crypted));
        }

        [Fact]
        public void TextThatIsNotItsOutputGivesEmpty()
        {
            Assert.Equal("", Encryption.DecryptString("plain password"));
            Assert.Equal("", Encryption.DecryptString("AAAAAAAAAAAAAAAAAAAAAA=="));
        }
    }
}
