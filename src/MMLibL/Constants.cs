namespace MMLibL
{
    /// <summary>
    /// Settings of the program's log.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// How many daily log files are kept; the oldest go when a new one is started.
        /// </summary>
        public static int logFileCountLimit = 30;
    }
}
