/*
 * Reads and writes string values in the current user's registry hive, naming each value by a fixed
 * prefix, the application name and the key joined with no separator.
 */
using Microsoft.Win32;
using System.Security.Cryptography;

namespace Licensing
{
    /// <summary>
    /// Current user registry
    /// </summary>
    public class RegistryUtils
    {
        private static readonly string compPath = "Software/lanvaria/";

        private string AppName { get; set; }

        public RegistryUtils() { }
        public RegistryUtils(string path)
        {
            this.AppName = path;
        }

        public virtual string GetHKCUValue(string key) 
        {
            var reg = Registry.CurrentUser;
            // The joined string is a value name on the hive root, so app App with key UserSettings
            // gives the prefix plus AppUserSettings; non-string data returns null.
            var val = reg.GetValue(RegistryUtils.compPath + this.AppName + key);
            if (val is string)
                return val as string;

            return null;
        }

        public virtual void SetHKCUValue(string key, string value)
        {
            var reg = Registry.CurrentUser;
            reg.SetValue(RegistryUtils.compPath + this.AppName + key, value);
        }
    }
}
