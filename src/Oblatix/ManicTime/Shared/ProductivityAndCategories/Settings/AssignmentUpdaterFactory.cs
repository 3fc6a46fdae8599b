namespace Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;

/// <summary>
/// Makes the updaters of category assignments. The user service holds it; nothing here calls a member of it.
/// </summary>
public class AssignmentUpdaterFactory
{
}
