/*
 * One stored document's set, key and last update time in UTC.
 */
namespace Oblatix.ManicTime.Shared.DocumentDb;

public record DocumentMetadata(string SetName, string Key, DateTime UpdatedUtcTime);
