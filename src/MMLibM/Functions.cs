using System;

namespace MMLibM
{
    public static class Functions
    {
        /// <summary>
        /// Version and release come from the build date: the version is year + month / 100 and
        /// the release day + hour / 100, so 2024-03-07 14:00 gives version 2024.03, release 7.14.
        /// </summary>
        public static string VersionReleaseString(DateTime buildDate, out decimal version, out decimal release)
        {
            version = buildDate.Year + buildDate.Month / 100m;
            release = buildDate.Day + buildDate.Hour / 100m;
            return $"Version {version:0.00} Release {release:0.00}";
        }
    }
}
