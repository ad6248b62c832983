using System.Collections.Generic;
using Microsoft.Win32;

namespace ObbeVel
{
    /// <summary>
    /// Finds the SQL Server instances installed on this machine. Windows only.
    /// </summary>
    public class DbLookupInstanceFunctions
    {
        private const string instanceKey = @"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL";

        /// <summary>
        /// Adds the instance names listed in the registry, in both the 64- and 32-bit views;
        /// a name listed in both is added twice.
        /// </summary>
        internal void SearchServerByRegistry(ref List<string> servers)
        {
            foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (RegistryKey? key = baseKey.OpenSubKey(instanceKey))
                {
                    if (key != null)
                    {
                        servers.AddRange(key.GetValueNames());
                    }
                }
            }
        }
    }
}
