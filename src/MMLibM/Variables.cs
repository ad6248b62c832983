namespace MMLibM
{
    /// <summary>
    /// State of the running program shared by its windows.
    /// </summary>
    public static class Variables
    {
        public static string traceLocale = "";
        public static bool GoHome = false;
        public static string homeReturningMessage = "";
        public static int companyId = 0;
        public static string licenseeShortName = "";
        public static int userId = 0;
    }
}
