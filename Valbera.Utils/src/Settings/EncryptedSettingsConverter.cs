using System;
using System.ComponentModel;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Valbera.Utils.Settings
{
    /// <summary>
    /// Converts an <see cref="EncryptedSetting"/> to and from its persisted form: AES with a key bound to
    /// this user on this machine, stored as Base64 (IV first).
    /// </summary>
    public class EncryptedSettingsConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
            => sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);

        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
            => destinationType == typeof(string) || base.CanConvertTo(context, destinationType);

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if (value is not string text)
                return base.ConvertFrom(context, culture, value);
            // Empty text becomes a setting with a null value, matching ConvertTo's empty output
            // for null.
            if (string.IsNullOrEmpty(text))
                return new EncryptedSetting(null);
            var data = Convert.FromBase64String(text);
            using var aes = _CreateAes();
            // The first 16 bytes, one AES block, are the IV; the rest is the ciphertext.
            aes.IV = data[..16];
            // The key depends on the machine and user names, so text saved under another account
            // or machine fails to decrypt or gives other bytes.
            return new EncryptedSetting(Encoding.UTF8.GetString(aes.DecryptCbc(data[16..], aes.IV)));
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType != typeof(string) || value is not EncryptedSetting setting)
                return base.ConvertTo(context, culture, value, destinationType);
            if (setting.Value == null)
                return string.Empty;
            using var aes = _CreateAes();
            // A fresh random IV each time, so the same value encrypts to different text on every
            // save.
            aes.GenerateIV();
            var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(setting.Value), aes.IV);
            return Convert.ToBase64String([.. aes.IV, .. cipher]);
        }

        private static Aes _CreateAes()
        {
            var aes = Aes.Create();
            // SHA-256 gives 32 bytes, so the key is AES-256; the NUL between the names keeps pairs
            // like "ab"+"c" and "a"+"bc" apart.
            aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName + "\0" + Environment.UserName));
            return aes;
        }
    }
}
