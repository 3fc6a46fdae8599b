/*
 * A team with an id and a name; Members starts as an empty array.
 */
namespace Oblatix.ManicTime.Shared.Teams;

public record Team(int Id, string Name)
{
    public TeamMember[] Members { get; set; } = [];
}
