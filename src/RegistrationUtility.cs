using System.Collections.Generic;
using Microsoft.Win32;

namespace WPFForm.Utilities.RegistryTool
{
    /// <summary>
    /// Reads and writes registry keys under a root given by name, such as "HKEY_CLASSES_ROOT".
    /// </summary>
    public static class RegistrationUtility
    {
        private static readonly Dictionary<string, RegistryKey> _roots = new Dictionary<string, RegistryKey>
        {
            { "HKEY_CLASSES_ROOT", Registry.ClassesRoot },
            { "HKEY_LOCAL_MACHINE", Registry.LocalMachine },
        };

        private static RegistryKey GetRoot(string root)
        {
            return _roots[root];
        }

        public static bool IsRegeditKeyExist(string root, string subKey)
        {
            using (RegistryKey key = GetRoot(root).OpenSubKey(subKey))
            {
                return key != null;
            }
        }

        public static void SetRegistryKey(string root, string subKey, string name, RegistryValueKind kind, object value)
        {
            using (RegistryKey key = GetRoot(root).CreateSubKey(subKey))
            {
                key.SetValue(name, value, kind);
            }
        }

        /// <summary>
        /// Deletes the value <paramref name="name"/> of subKey; the name "" deletes subKey with all its subkeys.
        /// </summary>
        public static void DeleteRegistryKey(string root, string subKey, string name)
        {
            if (name == "")
            {
                GetRoot(root).DeleteSubKeyTree(subKey, false);
                return;
            }
            using (RegistryKey key = GetRoot(root).OpenSubKey(subKey, true))
            {
                key?.DeleteValue(name, false);
            }
        }
    }
}
