namespace LEAL.Support
{
    public static class LEAL_Logger
    {
        public static bool LoggingEnabled { get; set; }
    }
}
