namespace MMLibD
{
    /// <summary>
    /// State shared by the data library's callers.
    /// </summary>
    public static class Variables
    {
        public static bool clientIsWindowsApp = false;
    }
}
