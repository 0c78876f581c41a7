using System;
using Microsoft.Win32;

namespace Lanrator.Data
{
    public static class RegAccess
    {
        private const string kKeyName = @"SOFTWARE\Lanrator";

        /// <summary>
        /// The DefaultDomain value of HKEY_LOCAL_MACHINE\SOFTWARE\Lanrator, or null when absent.
        /// </summary>
        public static string GetSystemDefaultDomain()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(kKeyName))
                return key == null ? null : key.GetValue("DefaultDomain") as string;
        }
    }
}
