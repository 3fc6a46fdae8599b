/*
 * Derives a token from the earliest update time found in the metadata for two named document sets
 * and caches it on first use. The date is turned into its day number, and that number is signed
 * with HMAC-SHA256 keyed by the fixed string set in the constructor. The result is the encoded day
 * bytes plus their signature, or null when no metadata exists.
 */
using System;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.DocumentDb;

internal class DocumentVersionTokenProvider
{
    private readonly DocumentDatabase _documentDatabase;
    private string _apiKey;

    /// <summary>
    /// Set after the first lookup so that later calls return the cached _apiKey, even when it is
    /// null, and skip the database.
    /// </summary>
    private bool _initialized;

    private readonly string _pepper;

    public DocumentVersionTokenProvider(DocumentDatabase documentDatabase)
    {
        _documentDatabase = documentDatabase;
        _pepper = "4d2d674c-4474-4e26-af50-1b01d8b97635";
    }
    
    public async Task<string> GetVersionTokenAsync()
    {
        if (!_initialized)
        {
            var timeZoneDateExpressionsMetadata = await _documentDatabase
                .GetMetadataAsync(
                    "_oblatixTimeZoneDateExpressions,_oblatixTimeZoneDateExpressionsDirty",
                    DocumentQuery.All)
                .ToArrayAsync();

            // With no metadata entries, minUpdateMetadata is null, so minUpdateDate is empty and
            // the token is null.
            var minUpdateMetadata = timeZoneDateExpressionsMetadata.MinBy(a => a.UpdatedUtcTime);
            var minUpdateTime = minUpdateMetadata?.UpdatedUtcTime;
            var minUpdateDate = minUpdateTime.HasValue
                ? DateOnly.FromDateTime(minUpdateTime.Value)
                : (DateOnly?)null;

            if (minUpdateDate.HasValue)
            {
                // DayNumber counts days from 1 January of year 1, so only the calendar date of the
                // earliest update is signed, not the time of day.
                var bytes = BitConverter.GetBytes(minUpdateDate.Value.DayNumber);

                _apiKey = ComputeChecksum(bytes);
            }
            else
            {
                _apiKey = null;
            }

            _initialized = true;
        }

        return _apiKey;
    }

    private string ComputeChecksum(byte[] bytes)
    {
        using var hmac = new System.Security.Cryptography.HMACSHA256(System.Text.Encoding.UTF8.GetBytes(_pepper));

        var hash = hmac.ComputeHash(bytes);
        
        // Four day bytes encode to 8 Base64 characters and the 32-byte hash to 44, so the token
        // looks like "xxxxxxxx.<44 chars>".
        return Convert.ToBase64String(bytes) + "." + Convert.ToBase64String(hash);
    }
}
