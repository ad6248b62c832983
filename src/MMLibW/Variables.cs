namespace MMLibW
{
    public static class Variables
    {
        /// <summary>
        /// The session sent with service requests; a fresh one is made at each program start.
        /// </summary>
        public static WebServiceCommonModel sessionCommon = new WebServiceCommonModel();
    }
}
