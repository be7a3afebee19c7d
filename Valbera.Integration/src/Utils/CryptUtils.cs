using System.Security.Cryptography;
using System.Text;

namespace Valbera.Integration.Utils;

/// <summary>
/// Signs request values with a shared secret (HMAC-SHA256), so both sides can tell a request or
/// response was made by someone holding the secret.
/// </summary>
public static class CryptUtils
{
    private const string KeyChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

    /// <summary>
    /// Hashes the values in the given order; the same values in another order give another hash.
    /// </summary>
    public static string HashForInput(object[] input, string secret)
    {
        var text = string.Join("|", input.Select(e => Convert.ToString(e, System.Globalization.CultureInfo.InvariantCulture) ?? ""));
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret ?? ""));
        return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(text)));
    }

    public static bool ValidateInput(object[] input, string secret, string hash)
    {
        if (string.IsNullOrEmpty(hash))
        {
            return false;
        }

        var expected = Encoding.UTF8.GetBytes(HashForInput(input, secret));
        return CryptographicOperations.FixedTimeEquals(expected, Encoding.UTF8.GetBytes(hash));
    }

    /// <summary>
    /// Random upper-case letters and digits, for example "K3Q9Z" for length 5.
    /// </summary>
    public static string GenerateRandomKey(int length)
    {
        return RandomNumberGenerator.GetString(KeyChars, length);
    }
}
