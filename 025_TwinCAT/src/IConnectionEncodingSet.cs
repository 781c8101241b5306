/*
 * Sets a connection's symbol-name and value encodings and its target pointer size.
 */
using System.Text;

namespace TwinCAT
{
    public interface IConnectionEncodingSet
    {
        void SetEncodings(Encoding symbolNameEncoding, Encoding valueEncoding, int targetPointerSize);

        int TargetPointerSize { get; }

    }
}
