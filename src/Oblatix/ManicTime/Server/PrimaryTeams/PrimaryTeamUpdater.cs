using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.PrimaryTeams;

/// <summary>
/// Keeps each user's primary team one that can be the user's primary team: the current one when it
/// can, else the first team that can, else none.
/// </summary>
public class PrimaryTeamUpdater
{
    private readonly IUserDatabase _userDatabase;
    private readonly TeamDatabase _teamDatabase;

    public PrimaryTeamUpdater(IUserDatabase userDatabase, TeamDatabase teamDatabase)
    {
        _userDatabase = userDatabase;
        _teamDatabase = teamDatabase;
    }

    public async Task UpdateAsync(CancellationToken cancellationToken)
    {
        var teams = _teamDatabase.Teams;
        foreach (var user in await _userDatabase.GetAsync(UserDatabaseQuery.All, cancellationToken))
        {
            var current = teams.FirstOrDefault(a => a.Id == user.PrimaryTeamId);
            var primaryTeam = current != null && current.CanBePrimaryTeamForUser(user.UserId)
                ? current
                : teams.FirstOrDefault(a => a.CanBePrimaryTeamForUser(user.UserId));
            if (primaryTeam?.Id != user.PrimaryTeamId)
                _userDatabase.SetPrimaryTeamId(user.UserId, primaryTeam?.Id);
        }
    }
}
