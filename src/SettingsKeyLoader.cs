using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Fills in the key data and hash of protected settings from the key material in KeyStore: the data
/// follows the description and priority, the hash follows the data.
/// </summary>
internal static class SettingsKeyLoader
{
    internal static void Load(ProtectedSettings settings)
    {
        settings.KeyData = HMACSHA256.HashData(KeyStore.PrimaryKey, Encoding.UTF8.GetBytes(settings.Description + "|" + settings.Priority));
        settings.KeyHash = HMACSHA256.HashData(KeyStore.SecondaryKey, settings.KeyData);
    }
}
