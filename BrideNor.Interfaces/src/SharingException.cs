/*
 * Exception for sharing failures that can carry an error code or an inner exception.
 */
using System;
namespace BrideNor.Interfaces
{
    public class SharingException : Exception
    {
        public SharingException (string Message) : base (Message)
        {
        }

        public SharingException(string Message, int ErrorCode) : base(Message)
        {
            // The numeric code is kept in the standard HResult property.
            HResult = ErrorCode;
        }

        public SharingException(string Message, Exception InnerException) : base(Message, InnerException)
        {
        }
    }
}
