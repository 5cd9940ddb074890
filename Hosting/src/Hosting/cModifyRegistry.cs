using System;
using System.Linq;
using Microsoft.Win32;

namespace Hosting
{
    /// <summary>
    /// Reads and writes registry keys and values below a root key. Callers join key paths with
    /// Path.DirectorySeparatorChar, so '/' is taken as the registry's '\'.
    /// </summary>
    public class cModifyRegistry
    {
        private static string KeyPath(string sPath)
        {
            return sPath.Replace('/', '\\').Trim('\\');
        }

        public static bool IsExistSubKey(RegistryKey root, string sPath)
        {
            using (RegistryKey key = root.OpenSubKey(KeyPath(sPath)))
            {
                return null != key;
            }
        }

        public bool CreateSubkey(RegistryKey root, string sPath)
        {
            try
            {
                using (RegistryKey key = root.CreateSubKey(KeyPath(sPath)))
                {
                    return null != key;
                }
            }
            catch (Exception e)
            {
                cLog.Warning(e.Message);
            }
            return false;
        }

        /// <summary>
        /// The names of the keys one step below sPath, sorted; null when sPath is missing.
        /// </summary>
        public string[] GetSortedListSubKeyOneStep(RegistryKey root, string sPath)
        {
            using (RegistryKey key = root.OpenSubKey(KeyPath(sPath)))
            {
                return null == key ? null : key.GetSubKeyNames().OrderBy(s => s).ToArray();
            }
        }

        /// <summary>
        /// The value, or null when the key or the value is missing.
        /// </summary>
        public object Read(RegistryKey root, string sPath, string sValueName)
        {
            using (RegistryKey key = root.OpenSubKey(KeyPath(sPath)))
            {
                return null == key ? null : key.GetValue(sValueName);
            }
        }

        /// <summary>
        /// Creates the key when it is missing.
        /// </summary>
        public bool Write(RegistryKey root, string sPath, string sValueName, object oValue)
        {
            try
            {
                using (RegistryKey key = root.CreateSubKey(KeyPath(sPath)))
                {
                    key.SetValue(sValueName, oValue.ToString());
                    return true;
                }
            }
            catch (Exception e)
            {
                cLog.Warning(e.Message);
            }
            return false;
        }

        /// <summary>
        /// Deletes the value sValueName of the key sPath.
        /// </summary>
        public bool DeleteKey(RegistryKey root, string sPath, string sValueName)
        {
            try
            {
                using (RegistryKey key = root.OpenSubKey(KeyPath(sPath), true))
                {
                    if (null == key)
                    {
                        return false;
                    }
                    key.DeleteValue(sValueName, false);
                    return true;
                }
            }
            catch (Exception e)
            {
                cLog.Warning(e.Message);
            }
            return false;
        }
    }
}
