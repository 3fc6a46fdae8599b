using System.Reflection;
using System.Security.Cryptography;

namespace Server.Tests;

public class CryptoTests
{
    [Fact]
    public void TripleDesCipher_ThrowsBeforeKeysAreLoaded_RoundTripsAfter()
    {
        // TestHost loads the keys for every host and tests run one at a time, so earlier tests
        // leave these providers set. Clearing them gives the unloaded state back.
        foreach (var name in new[] { "_secretKeyProvider", "_initVectorProvider" })
            typeof(TripleDesCipher).GetField(name, BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);

        Assert.Throws<InvalidOperationException>(() => TripleDesCipher.Encrypt("secret"));

        // Both key sets are loaded before encrypting.
        TripleDesKeyLoader.LoadPrimaryKeys();
        TripleDesKeyLoader.LoadSecondaryKeys();
        var encrypted = TripleDesCipher.Encrypt("secret");
        Assert.NotEqual("secret", encrypted);
        Assert.Equal("secret", TripleDesCipher.Decrypt(encrypted));
    }

    [Fact]
    public void SignData_IsVerified_ChangedByteFails()
    {
        using var rsa = new RSACryptoServiceProvider(2048);
        var data = "licence data"u8.ToArray();

        var signature = XmlCryptoHelper.SignData(rsa, data);
        // Flipping one bit makes the signature fail. Flipping it back restores the signed bytes
        // exactly.
        data[0] ^= 1;

        Assert.False(XmlCryptoHelper.VerifySignature(rsa, data, signature));
        data[0] ^= 1;
        Assert.True(XmlCryptoHelper.VerifySignature(rsa, data, signature));
    }
}
