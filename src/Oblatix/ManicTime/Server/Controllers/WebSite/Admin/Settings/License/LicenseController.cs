/*
 * Serves the admin license settings API: Get reports the current license or trial, Check validates
 * a name and key without storing them, and Post stores a license or switches to trial. Every
 * action first checks the caller's token for ManageSystemSettings. Reading, validating and writing
 * each go through a separate service resolved in the constructor.
 */
using Oblatix.ManicTime.Shared.Security;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using SystemLicense = System.ComponentModel.License;
using LicenseException = Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License.Infralution.SHA1EncryptionNotSupportedException;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License
{
    [Route("ui-api/license")]
    public class LicenseController : Controller
    {
        private readonly ILicenseDataProvider _licenseDataProvider;
        private readonly LicenseInfoProvider _licenseReader;
        private readonly ILicenseWriter _licenseWriter;
        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

        /// <summary>
        /// GetRequiredService throws when a type is not registered, so a missing service fails
        /// construction instead of leaving a null field.
        /// </summary>
        public LicenseController(IServiceProvider serviceProvider, IAuthorizationTokenAccessor authorizationTokenAccessor)
        {
            _licenseDataProvider = serviceProvider.GetRequiredService<ILicenseDataProvider>();
            _licenseReader = serviceProvider.GetRequiredService<LicenseInfoProvider>();
            _licenseWriter = serviceProvider.GetRequiredService<ILicenseWriter>();
            _authorizationTokenAccessor = authorizationTokenAccessor;
        }

        [Authorize]
        [HttpGet]
        public LicenseViewModel? Get()
        {
            // Without the permission the response body is null rather than an error, the same as
            // when no license resolves.
            if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.ManageSystemSettings))
                return null;

            var license = _licenseReader.ResolveLicense();

            if (license == null)
                return null;

            // A customer whose Kind is the default value is treated as a trial, so only the seat
            // count is reported and the name, key and date stay null.
            if (license.Customer.Kind == default)
            {
                return new LicenseViewModel
                {
                    LicenseType = "trial",
                    Quantity = license.LicenseParameters.SeatCount
                };
            }

            // The DateOnly expiry becomes a DateTime at midnight via TimeOnly.MinValue, and a
            // missing expiry stays null.
            return new LicenseViewModel
            {
                LicenseType = "license",
                LicenseName = license.Customer.FirstPart,
                LicenseKey = license.Customer.SecondPart,
                FreeUpgradeExpirationDate = license.LicenseParameters.ExpiryDate?.ToDateTime(TimeOnly.MinValue),
                Quantity = license.LicenseParameters.SeatCount,
                LicenseKeyHash = license.LicenseParameters.HolderName
            };
        }

        [Authorize]
        [HttpGet]
        [Route("check")]
        public LicenseCheckResult Check(string? licenseName, string? licenseKey)
        {
            if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.ManageSystemSettings))
                return LicenseCheckResult.Null;

            try
            {
                // Trimming stops stray whitespace from invalidating a key; null inputs stay null.
                var lc = _licenseDataProvider.GetFromLicenseKey(licenseName?.Trim(), licenseKey?.Trim());
                if (lc == null)
                    return LicenseCheckResult.InvalidLicenseKey;
                // An inactive result is reported as expired.
                if (!lc.IsActive)
                    return LicenseCheckResult.Expired;
                // Success is signalled by a null ErrorMessage, with the expiry converted to
                // midnight and the seat count passed through.
                return new LicenseCheckResult(null, lc.ExpiryDate?.ToDateTime(TimeOnly.MinValue), lc.SeatCount);
            }
            catch (LicenseException)
            {
                // The provider's SHA1 encryption error is turned into a result code rather than a
                // server error.
                return LicenseCheckResult.SHA1NotSupported;
            }
        }

        [Authorize]
        [HttpPost]
        public async Task Post([FromBody] LicensePostViewModel viewModel, CancellationToken cancellationToken)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.ManageSystemSettings);

            LicenseKey key;
            switch (viewModel.LicenseType)
            {
                case "license":
                    key = LicenseKey.Create(viewModel.LicenseName, viewModel.LicenseKey);
                    break;
                // A trial is selected by writing LicenseKey.Empty in place of a real key.
                case "trial":
                    key = LicenseKey.Empty;
                    break;
                // Any other LicenseType, including null, ends the request without writing
                // anything.
                default:
                    return;
            }

            await _licenseWriter.WriteLicenseAsync(key, cancellationToken);
        }
    }

    public class LicenseViewModel
    {
        public string LicenseType { get; set; }
        public string LicenseName { get; set; }
        public string LicenseKey { get; set; }
        public DateTime? FreeUpgradeExpirationDate { get; set; }
        public int? Quantity { get; set; }
        public string LicenseKeyHash { get; set; }
    }

    public class LicensePostViewModel
    {
        public string LicenseType { get; set; }
        public string LicenseName { get; set; }
        public string LicenseKey { get; set; }
    }

    /// <summary>
    /// Returned by Check: ErrorMessage holds a short code such as Invalid or Expired, and the date
    /// and quantity are set only on success.
    /// </summary>
    public class LicenseCheckResult
    {
        public string? ErrorMessage { get; }
        public DateTime? FreeUpgradeExpirationDate { get; }
        public int? Quantity { get; }

        public LicenseCheckResult(string? errorMessage, DateTime? freeUpgradeExpirationDate, int? quantity)
        {
            ErrorMessage = errorMessage;
            FreeUpgradeExpirationDate = freeUpgradeExpirationDate;
            Quantity = quantity;
        }

        /// <summary>
        /// Null, with every field empty, is what Check returns when the permission is missing.
        /// </summary>
        public static LicenseCheckResult Null = new(null, null, null);
        public static LicenseCheckResult InvalidLicenseKey = new("Invalid", null, null);
        public static LicenseCheckResult Expired = new("Expired", null, null);
        public static LicenseCheckResult SHA1NotSupported = new("SHA1NotSupported", null, null);
    }
}

/// <summary>
/// Exposes a key, seat quantity and license name through the System.ComponentModel.License base;
/// Dispose is empty because the class holds no resources.
/// </summary>
internal class ProductLicense : SystemLicense
{
    private readonly string _key;
    private readonly int _quantity;
    private readonly string _licenseName;

    public ProductLicense(string key, int quantity, string licenseName)
    {
        _key = key;
        _quantity = quantity;
        _licenseName = licenseName;
    }

    public override string LicenseKey => _key;
    public string LicenseName => _licenseName;
    public int Quantity => _quantity;

    public override void Dispose()
    {
    }
}
