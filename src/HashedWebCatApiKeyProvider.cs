/*
 * Produces an API key from the resolved license. A missing or invalid license gives null. A
 * customer whose Kind has its default value gets the date token from DocumentVersionTokenProvider.
 * Every other customer gets an MD5 hash of the license's SecondPart.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;
using Microsoft.Extensions.DependencyInjection;

internal class HashedWebCatApiKeyProvider : IWebCatApiKeyProvider
{
    private readonly LicenseInfoProvider _licenseInfoProvider;
    private readonly DocumentVersionTokenProvider _documentVersionTokenProvider;

    /// <summary>
    /// The same MD5 instance is reused for every call instead of being created per key.
    /// </summary>
    private readonly HashAlgorithm _md5 = MD5.Create();

    public HashedWebCatApiKeyProvider(IServiceProvider serviceProvider)
    {
        _licenseInfoProvider = serviceProvider.GetRequiredService<LicenseInfoProvider>();
        _documentVersionTokenProvider = serviceProvider.GetRequiredService<DocumentVersionTokenProvider>();
    }

    public async Task<string> GetApiKeyAsync()
    {
        var license = _licenseInfoProvider.ResolveLicense();
        if (license == null || license.Status.IsInvalid)
        {
            return null;
        }

        // Kind compared to default selects the date-token path instead of hashing the customer's
        // SecondPart.
        if (license.Customer.Kind == default)
        {
            return await _documentVersionTokenProvider.GetVersionTokenAsync();
        }

        // MD5 yields 16 bytes, which encode to a 24-character Base64 string.
        return Convert.ToBase64String(
            _md5.ComputeHash(Encoding.UTF8.GetBytes(license.Customer.SecondPart)));
    }
}
