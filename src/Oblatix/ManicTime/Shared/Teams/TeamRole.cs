/*
 * Refers to one team by its id; a user's team roles come as these.
 */
namespace Oblatix.ManicTime.Shared.Teams;

public record TeamRole(int TeamId);
