/*
 * Bundles several exceptions into one error. Its message is rebuilt on each read of Message, from
 * a resource header followed by one tab-indented line per wrapped exception.
 */
namespace TwinCAT.Core
{
    using System;
    using System.Globalization;
    using System.Collections.Generic;
    using System.Text;
    using TwinCAT.Core.Properties;

    /// <summary>
    /// A exception that wraps further exceptions
    /// </summary>
    [Serializable]
    public sealed class MultipleErrorException : TcErrorException
    {
        public readonly IEnumerable<Exception> Exceptions;

        public MultipleErrorException(IEnumerable<Exception> exceptions)
        {
            // A null sequence is rejected here, so the Message getter can enumerate Exceptions
            // without a check.
            if (exceptions == null)
                throw new ArgumentNullException("exceptions");
            this.Exceptions = exceptions;
            IEnumerator<Exception> iter = exceptions.GetEnumerator();
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(Resources.MultipleErrorException_MessageHeader);
            while (iter.MoveNext())
            {
                sb.AppendLine(iter.Current.Message);
            }
        }

        /// <summary>
        /// The sequence is stored as given, so each read enumerates it again. For example, inner
        /// messages "A" and "B" give the header, then "\tA" and "\tB", each on its own line.
        /// </summary>
        public override string Message
        {
            get
            {
                IEnumerator<Exception> iter = Exceptions.GetEnumerator();
                StringBuilder sb = new StringBuilder();
                sb.AppendLine(Resources.MultipleErrorException_MessageHeader);
                while (iter.MoveNext())
                {
                    sb.AppendLine(string.Format(CultureInfo.CurrentCulture, "\t{0}", iter.Current.Message));
                }
                return sb.ToString();
            }
        }
    }
}
