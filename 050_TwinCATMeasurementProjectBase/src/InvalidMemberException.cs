/*
 * Exception type that carries only a message, passed to Exception.
 */
using System;

namespace TwinCAT.Measurement.ProjectBase
{
    public class InvalidMemberException : Exception
    {
        public InvalidMemberException(string Message)
            : base(Message)
        {
        }
    }
}
