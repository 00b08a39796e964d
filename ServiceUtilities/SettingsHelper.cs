/*
 * Reads a boolean appSetting; an absent or unparsable value yields defaultValue.
 */
using System.Configuration;

namespace ServiceUtilities
{
    public static class SettingsHelper
    {
        public static bool GetBoolean(string key, bool defaultValue)
        {
            bool value;
            return bool.TryParse(ConfigurationManager.AppSettings[key], out value) ? value : defaultValue;
        }
    }
}
