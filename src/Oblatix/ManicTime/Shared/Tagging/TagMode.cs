namespace Oblatix.ManicTime.Shared.Tagging;

public enum TagMode
{
    /// <summary>
    /// Imported tags are added beside the existing ones.
    /// </summary>
    Add,

    /// <summary>
    /// Imported tags take the place of the existing tags they overlap.
    /// </summary>
    Replace
}
