/*
 * Immutable query description. Each With method returns a copy with one filter set, so calls chain
 * from the shared All instance without changing it.
 */
namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// All users but those marked as deleted, narrowed by the With methods.
/// </summary>
public record UserDatabaseQuery
{
    public static readonly UserDatabaseQuery All = new();

    public int[] UserIds { get; init; }
    public string[] OidcSubjects { get; init; }
    public UserTypeAndKey UserTypeAndKey { get; init; }
    /// <summary>
    /// Archived users are included unless a caller turns this off.
    /// </summary>
    public bool IncludeArchived { get; init; } = true;
    /// <summary>
    /// False by default, so users marked as deleted are left out.
    /// </summary>
    public bool IncludeMarkedAsDeleted { get; init; }

    public UserDatabaseQuery WithUserIds(params int[] userIds) => this with { UserIds = userIds };

    public UserDatabaseQuery WithOidcSubjects(params string[] oidcSubjects) => this with { OidcSubjects = oidcSubjects };

    public UserDatabaseQuery WithUserTypeAndKey(string userType, string key) =>
        this with { UserTypeAndKey = new UserTypeAndKey(userType, key) };
}
