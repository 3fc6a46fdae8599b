/*
 * Feeds fixed key and IV material into the cipher and the key store. Each Load method must run
 * before the cipher uses what it stores.
 */
using System;
using System.Linq;

internal static class TripleDesKeyLoader
{
    private const string PrimaryKeyMaterial = "PLACEHOLDER-KEY-24-BYTES";
    private const string PrimaryStoreKeyBase64 = "UExBQ0VIT0xERVI=";
    private const string SecondaryKeyMaterial = "PLACEHIV";
    private const string SecondaryStoreKeyBase64 = "UExBQ0VIT0xERVI=";

    internal static void LoadPrimaryKeys()
    {
        string keyMaterial = PrimaryKeyMaterial;
        // Each char is cast to one byte, which truncates values above 255. Triple DES needs a 16-
        // or 24-byte key.
        TripleDesCipher.StoreKeyMaterial(keyMaterial.Select(c => (byte)c).ToArray());
        KeyStore.StorePrimaryKey(Convert.FromBase64String(PrimaryStoreKeyBase64));
    }

    internal static void LoadSecondaryKeys()
    {
        string ivMaterial = SecondaryKeyMaterial;
        // The IV for Triple DES must be 8 bytes, one per character here.
        TripleDesCipher.StoreIvMaterial(ivMaterial.Select(c => (byte)c).ToArray());
        KeyStore.StoreSecondaryKey(Convert.FromBase64String(SecondaryStoreKeyBase64));
    }
}
