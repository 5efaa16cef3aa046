using System.Runtime.InteropServices;
using DraveTec;

namespace DraveTecUI
{
    /// <summary>
    /// Records which .NET runtime and operating system the application runs on.
    /// </summary>
    public static class CheckDotNet
    {
        /// <summary>
        /// Logs the runtime, the operating system and the process architecture.
        /// </summary>
        public static void Log()
        {
            PrivitixLogger.Info("CheckDotNet", "Runtime " + RuntimeInformation.FrameworkDescription + " on " + RuntimeInformation.OSDescription +
                " (" + RuntimeInformation.ProcessArchitecture + ")");
        }
    }
}
