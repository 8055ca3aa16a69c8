using System;
using Microsoft.Win32;

namespace TreehouseUI
{
    /// <summary>
    /// Reads values under the program's own registry key, in HKEY_CURRENT_USER first and then in
    /// HKEY_LOCAL_MACHINE. Nothing is written. Safe to call from any thread.
    /// </summary>
    public static class RegistryUtils
    {
        private const string ProgramRegistryKey = @"Software\Treehouse";

        /// <summary>
        /// Returns the named value from the first hive that has it, or null when it is missing or
        /// cannot be read.
        /// </summary>
        private static object ReadValue(string name)
        {
            foreach (RegistryKey hive in new RegistryKey[] { Registry.CurrentUser, Registry.LocalMachine })
            {
                try
                {
                    using (RegistryKey key = hive.OpenSubKey(ProgramRegistryKey))
                    {
                        object value = (key == null) ? null : key.GetValue(name);
                        if (value != null)
                            return value;
                    }
                }
                catch (Exception)
                {
                    // An unreadable key counts as missing; the next hive is tried.
                }
            }
            return null;
        }

        /// <summary>
        /// True for a non-zero number or the text "1" or "true"; false when missing or unreadable.
        /// </summary>
        public static void GetRegistryValue(string name, out bool value)
        {
            object raw = ReadValue(name);
            if (raw is int)
            {
                value = (int)raw != 0;
            }
            else if (raw is long)
            {
                value = (long)raw != 0;
            }
            else
            {
                string text = (raw as string ?? "").Trim();
                value = text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// The text of a string value; "" when missing, unreadable or not a string.
        /// </summary>
        public static void GetRegistryValue(string name, out string value)
        {
            value = ReadValue(name) as string ?? "";
        }

        /// <summary>
        /// True when the install is marked as standalone, that is without the CAD system.
        /// </summary>
        public static bool StandaloneInstanceEnabled()
        {
            bool standalone;
            GetRegistryValue("StandaloneInstance", out standalone);
            return standalone;
        }
    }
}
