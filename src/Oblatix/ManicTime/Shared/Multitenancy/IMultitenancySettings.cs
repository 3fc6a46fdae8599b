namespace Oblatix.ManicTime.Shared.Multitenancy;

/// <summary>
/// The user service holds it; nothing here calls a member of it.
/// </summary>
public interface IMultitenancySettings
{
}
