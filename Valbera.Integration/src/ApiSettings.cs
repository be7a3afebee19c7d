/*
 * Builds a new settings object from a string dictionary by reflection. GetApiSettingsName maps
 * each property carrying an ApiSettingNameAttribute to its key, Parse looks each key up and sets
 * the property, and TryParse wraps Parse so that any exception becomes false.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Valbera.Integration
{
    public static class ApiSettings
    {
        public static bool TryParse<T>(Dictionary<string, string> settings, out T t) where T : class, new()
        {
            try
            {
                t = Parse<T>(settings);
                return true;
            }
            catch
            {
                t = default(T);
                return false;
            }
        }

        public static T Parse<T>(Dictionary<string, string> settings) where T : class, new()
        {
            if (settings == null) throw new ArgumentNullException("settings", "settings object with appsettings needs to be set");
            Dictionary<string, string> settingsNames = GetApiSettingsName<T>();
            var t = typeof(T);
            T returnItem = new T();
            foreach (var propertyName in settingsNames.Keys)
            {
                var property = t.GetProperty(propertyName);
                string keyValue;
                // For a property Key marked [ApiSettingName("api.key")], the lookup uses
                // "api.key", and a missing key throws with that name.
                if (!settings.TryGetValue(settingsNames[propertyName], out keyValue))
                    throw new KeyNotFoundException(settingsNames[propertyName]);
                // Values are set as raw strings, so each marked property must accept a string.
                property.SetValue(returnItem, keyValue);
            }
            return returnItem;
         
        }
        public static Dictionary<string, string> GetApiSettingsName<T>()
        {
            var pairs = new Dictionary<string, string>();

            var props = typeof(T).GetProperties();
            foreach (PropertyInfo p in props)
            {
                foreach (var a in p.GetCustomAttributes(true))
                {
                    var attr = a as ApiSettingNameAttribute;
                    if (attr != null)
                    {
                        var key = p.Name;

                        var val = attr.Name;
                        pairs.Add(key, val);
                    }
                }
            }
            return pairs;
        }
    }
}
