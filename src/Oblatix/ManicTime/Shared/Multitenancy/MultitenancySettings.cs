namespace Oblatix.ManicTime.Shared.Multitenancy;

/// <summary>
/// The server's multitenancy settings. The user service holds it; nothing here calls a member of it.
/// </summary>
public class MultitenancySettings : IMultitenancySettings
{
}
