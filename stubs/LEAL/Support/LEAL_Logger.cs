// Stand-in for the welder maker's LEAL device library: the library's logging switch.

namespace LEAL.Support
{
    /// <summary>
    /// Logging switch of the LEAL library.
    /// </summary>
    public static class LEAL_Logger
    {
        /// <summary>
        /// Whether the library writes its own trace output.
        /// </summary>
        public static bool LoggingEnabled { get; set; }
    }
}
