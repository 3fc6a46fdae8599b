/*
 * Turns a license key string into its UTF-8 bytes, hashes them with MD5 and returns the digest as
 * Base64, always 24 characters.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Oblatix.ManicTime.Server.Licensing;

public static class LicenseKeyHashGenerator
{
    static readonly HashAlgorithm HashAlgorithm = MD5.Create();
    
    public static string GenerateHash(string licenseKey)
    {
        return Convert.ToBase64String(HashAlgorithm.ComputeHash(Encoding.UTF8.GetBytes(licenseKey)));
    }
}
