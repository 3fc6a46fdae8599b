namespace Oblatix.ManicTime.Shared.Teams;

/// <summary>
/// A membership; one with an environment counts only within that environment.
/// </summary>
public record TeamMember(int UserId, int? EnvironmentId = null);
