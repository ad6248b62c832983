using System;

namespace MMLibW
{
    public static class Constants
    {
        /// <summary>
        /// Base address of the company web service: the MM_WEB_ENDPOINT setting, else the local
        /// default. A static field, so a change reaches WebCall instances made afterwards.
        /// </summary>
        public static string webEndpoint =
            Environment.GetEnvironmentVariable("MM_WEB_ENDPOINT") ?? "http://localhost:5080";
    }
}
