/*
 * Exception for a file transfer that timed out. The parameterless form supplies a fixed message,
 * and the other forms pass the message and inner exception to Exception.
 */
namespace DraveTec
{
    using System;

    public class ModuleUpdaterFileTransferTimeoutException : Exception
    {
        public ModuleUpdaterFileTransferTimeoutException()
            : base("File Transfer is Timed Out")
        {
        }

        public ModuleUpdaterFileTransferTimeoutException(string message)
            : base(message)
        {
        }

        public ModuleUpdaterFileTransferTimeoutException(string message, Exception innerExc)
            : base(message, innerExc)
        {
        }
    }
}
