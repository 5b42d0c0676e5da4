/*
 * Reads and writes typed values under a subkey of HKEY_CURRENT_USER, each public pair handling one
 * registry kind through the shared Load and Save. Loads return null when the key or value is
 * missing or holds a different kind, because the as-casts fail quietly.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace TimeNetConnector.Util
{
    /**
     * Values of the program under HKEY_CURRENT_USER.
     */
    public class RegistryHelper
    {
        public const string _REGISTRY_KEY = "SOFTWARE\\DALDEMEX-TIMING\\Time.NET_Connector";
        public const string _SERVER_REGISTRY_VALUE = "TEST_SYSTEM";
        public const string _COL_MAPPING_REGISTRY_VALUE = "COLUMN_MAPPING";

        public static int? LoadRegistryValueDword(string key, string name)
        {
            // A DWORD comes back as a boxed int, so the cast succeeds. A string stored under the
            // same name gives null instead.
            return Load(key, name) as int?;
        }

        public static void SaveRegistryValueDword(string key, string name, int value)
        {
            Save(key, name, value, RegistryValueKind.DWord);
        }

        public static string LoadRegistryValue(string key, string name)
        {
            return Load(key, name) as string;
        }

        public static void SaveRegistryValue(string key, string name, string value)
        {
            // Null is stored as an empty string because SetValue rejects null.
            Save(key, name, value ?? string.Empty, RegistryValueKind.String);
        }

        public static List<string> LoadRegistryListValue(string key, string name)
        {
            string[] values = Load(key, name) as string[];
            return values?.ToList();
        }

        public static void SaveRegistryValue(string key, string name, List<string> values)
        {
            // Null items become empty strings because a MultiString cannot hold null entries. A
            // null list itself throws.
            Save(key, name, values.Select(v => v ?? string.Empty).ToArray(), RegistryValueKind.MultiString);
        }

        private static object Load(string key, string name)
        {
            // OpenSubKey opens the key read-only and returns null for a missing key, which the ?.
            // operator turns into a null result.
            using (RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(key))
            {
                return registryKey?.GetValue(name);
            }
        }

        private static void Save(string key, string name, object value, RegistryValueKind kind)
        {
            using (RegistryKey registryKey = Registry.CurrentUser.CreateSubKey(key))
            {
                registryKey.SetValue(name, value, kind);
            }
        }
    }
}
