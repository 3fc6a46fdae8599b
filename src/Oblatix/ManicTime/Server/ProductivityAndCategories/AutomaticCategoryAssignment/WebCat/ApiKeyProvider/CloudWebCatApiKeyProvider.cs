/*
 * Supplies the categorization API key from global app settings. The key is read lazily and reused
 * until a settings change marks it stale. The next GetApiKeyAsync call then rereads the snapshot
 * under the lock and logs when the value changes.
 */
using Oblatix.ManicTime.Shared.AppSettings;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;

public class CloudWebCatApiKeyProvider : IWebCatApiKeyProvider, IDisposable
{
    private readonly GlobalAppSettings _appSettings;
    private readonly ILogger<CloudWebCatApiKeyProvider> _logger;

    private readonly IDisposable _appSettingsSubscription;

    private string _apiKey;
    private readonly object _syncRoot = new object();
    /// <summary>
    /// Starts true so the first call reads the settings. The settings callback sets it again on
    /// each change.
    /// </summary>
    private bool _refreshApiKey = true;

    public CloudWebCatApiKeyProvider(
        GlobalAppSettings appSettings,
        ILogger<CloudWebCatApiKeyProvider> logger)
    {
        _appSettings = appSettings;
        _logger = logger;
        _appSettingsSubscription = _appSettings.Subscribe(OnAppSettingsChanged);
    }

    public Task<string> GetApiKeyAsync()
    {
        // The lock keeps the flag and key consistent when a settings change arrives while the key
        // is being refreshed.
        lock (_syncRoot)
        {
            if (_refreshApiKey)
            {
                var prevKey = _apiKey;

                _apiKey = _appSettings.GetSnapshot()
                    .Get<string>("automaticCategoryAssignment.apiKey");
                // On the first call prevKey is null, so an empty setting logs "not set" once.
                // Unchanged values log nothing.
                if (_apiKey != prevKey)
                {
                    _logger.LogInformation(_apiKey == "" ? "WebCat API key is not set" : "WebCat API key has been set");
                }

                _refreshApiKey = false;
            }
        
            return Task.FromResult(_apiKey);
        }
    }

    /// <summary>
    /// Ends the settings subscription, so later changes no longer mark the key stale.
    /// </summary>
    public void Dispose()
    {
        _appSettingsSubscription.Dispose();
    }

    private void OnAppSettingsChanged(IGlobalAppSettingsSnapshot a)
    {
        lock (_syncRoot)
        {
            _refreshApiKey = true;
        }
    }
}
