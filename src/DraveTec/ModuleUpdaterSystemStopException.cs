/*
 * Exception for a module update stopped by a system fault. The parameterless form supplies a fixed
 * message, and the others pass the message and inner exception on.
 */
namespace DraveTec
{
    using System;

    public class ModuleUpdaterSystemStopException : Exception
    {
        public ModuleUpdaterSystemStopException()
            : base("Module update is stopped due to system fault")
        {
        }

        public ModuleUpdaterSystemStopException(string message)
            : base(message)
        {
        }

        public ModuleUpdaterSystemStopException(string message, Exception innerExc)
            : base(message, innerExc)
        {
        }
    }
}
