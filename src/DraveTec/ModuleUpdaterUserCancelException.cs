/*
 * Exception for a module update cancelled by the user. The parameterless form supplies a fixed
 * message, and the others pass the message and inner exception on.
 */
namespace DraveTec
{
    using System;

    public class ModuleUpdaterUserCancelException : Exception
    {
        public ModuleUpdaterUserCancelException()
            : base("Module update has been canceled by the user")
        {
        }

        public ModuleUpdaterUserCancelException(string message)
            : base(message)
        {
        }

        public ModuleUpdaterUserCancelException(string message, Exception innerExc)
            : base(message, innerExc)
        {
        }
    }
}
