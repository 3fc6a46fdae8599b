/*
 * Stores a licence key as an awaitable operation that can be cancelled.
 */
namespace Oblatix.ManicTime.Server;

internal interface ILicenseWriter
{
    Task WriteLicenseAsync(LicenseKey key, CancellationToken cancellationToken);
}
