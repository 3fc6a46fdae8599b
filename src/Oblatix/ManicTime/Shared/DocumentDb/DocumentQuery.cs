namespace Oblatix.ManicTime.Shared.DocumentDb;

public record DocumentQuery
{
    /// <summary>
    /// Every document of the named sets.
    /// </summary>
    public static readonly DocumentQuery All = new();
}
