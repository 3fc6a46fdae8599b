/*
 * Encrypts and decrypts strings with Triple DES, treating text as UTF-8 and ciphertext as Base64.
 * The key and IV come from the two Store methods. Both must be stored before Encrypt or Decrypt is
 * called, otherwise those calls throw InvalidOperationException. The closures return the same
 * arrays that were passed in.
 */
using System;
using System.Security.Cryptography;
using System.Text;

internal static class TripleDesCipher
{
    private static Func<byte[]>? _secretKeyProvider;
    private static Func<byte[]>? _initVectorProvider;

    internal static void StoreKeyMaterial(byte[] key)
    {
        _secretKeyProvider = () => key;
    }

    internal static void StoreIvMaterial(byte[] key)
    {
        _initVectorProvider = () => key;
    }

    internal static string Encrypt(string text)
    {
        CheckKeysNotNull();
        using var tdes = TripleDES.Create();
        using var transform = tdes.CreateEncryptor(_secretKeyProvider!(), _initVectorProvider!());

        var bytes = Encoding.UTF8.GetBytes(text);
        // The default padding lengthens the output to a whole number of 8-byte blocks.
        var bytesEncrypted = transform.TransformFinalBlock(bytes, 0, bytes.Length);
        return Convert.ToBase64String(bytesEncrypted);
    }

    internal static string Decrypt(string encryptedBase64Text)
    {
        CheckKeysNotNull();
        using var tdes = TripleDES.Create();
        using var transform = tdes.CreateDecryptor(_secretKeyProvider!(), _initVectorProvider!());
        var bytes = Convert.FromBase64String(encryptedBase64Text);
        // A key, IV or padding that doesn't match the encryption makes this throw instead of
        // returning text.
        var bytesEncrypted = transform.TransformFinalBlock(bytes, 0, bytes.Length);
        return Encoding.UTF8.GetString(bytesEncrypted);
    }

    private static void CheckKeysNotNull()
    {
        if (_secretKeyProvider == null || _initVectorProvider == null)
        {
            throw new InvalidOperationException("Composition StringEncryptionService secret keys are null.");
        }
    }
}
