// Stand-in for the welder maker's LEAL device library: the exceptions its requests end with.
using System;
using LEAL.ArcLink;

namespace LEAL
{
    /// <summary>
    /// An ArcLink request that the device answered with an error.
    /// </summary>
    public class ArcLinkError : Exception
    {
        /// <summary>
        /// Creates the error from the device's answer.
        /// </summary>
        public ArcLinkError(string message, ErrorCode error, int alid) : base(message)
        {
            this.error = error;
            ALID = alid;
        }

        /// <summary>
        /// Error code the device answered.
        /// </summary>
        public ErrorCode error { get; }

        /// <summary>
        /// Alert id of the answer (an AlertCode value).
        /// </summary>
        public int ALID { get; }
    }

    /// <summary>
    /// A request the device did not answer in time, or whose answer could not be read.
    /// </summary>
    public class ServerException : Exception
    {
        /// <summary>
        /// Creates the exception.
        /// </summary>
        public ServerException(string message, Exception innerException = null) : base(message, innerException)
        {
        }
    }
}
