namespace Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;

/// <summary>
/// The tag combination lists. The user service holds it; nothing here calls a member of it.
/// </summary>
public class TagCombinationListDatabase
{
}
