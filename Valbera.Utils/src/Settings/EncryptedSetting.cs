/*
 * Wraps one string value so the settings system stores it as a plain string, converted by a
 * dedicated type converter.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using Valbera.Utils.Settings;

namespace Valbera.Utils.Settings
{
    [SettingsSerializeAs(System.Configuration.SettingsSerializeAs.String)]
    [TypeConverter(typeof(EncryptedSettingsConverter))]
    public class EncryptedSetting
    {
        public EncryptedSetting(string value)
        {
            Value = value;
        }

        public string Value { get; set; }
    }
}
