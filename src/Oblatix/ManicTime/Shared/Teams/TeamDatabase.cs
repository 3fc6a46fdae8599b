/*
 * Reads teams with their members from the SQLite store, and rewrites a team's name and member rows
 * on update. Each successful update is announced to subscribers of TeamSaved. Every read of Teams
 * runs two queries and builds fresh objects, so FindActiveByNameAsync reloads all teams on each
 * call.
 */
using System.Reactive.Subjects;
using Oblatix.ManicTime.Server.Database;

namespace Oblatix.ManicTime.Shared.Teams;

/// <summary>
/// Teams and their members in the SQLite store; each saved team is announced on TeamSaved.
/// </summary>
public class TeamDatabase
{
    private readonly ServerDatabase _database;
    /// <summary>
    /// OnNext runs subscribers on the thread calling UpdateAsync, after the rows are written.
    /// </summary>
    private readonly Subject<TeamSaved> _teamSaved = new();

    public TeamDatabase(ServerDatabase database)
    {
        _database = database;
    }

    public IObservable<TeamSaved> TeamSaved => _teamSaved;

    public Team[] Teams
    {
        get
        {
            // All member rows are loaded once and grouped by team id. A team with no rows gets an
            // empty lookup group, so its Members becomes an empty array, not null.
            var members = _database.Query("SELECT * FROM team_members", r => (TeamId: ServerDatabase.Get<int>(r, "team_id"),
                    Member: new TeamMember(ServerDatabase.Get<int>(r, "user_id"), ServerDatabase.Get<int?>(r, "environment_id"))))
                .ToLookup(a => a.TeamId, a => a.Member);
            return _database.Query("SELECT id, name FROM teams ORDER BY id", r => new Team(ServerDatabase.Get<int>(r, "id"), ServerDatabase.Get<string>(r, "name")))
                .Select(team => team with { Members = members[team.Id].ToArray() })
                .ToArray();
        }
    }

    /// <summary>
    /// The comparison is exact and case-sensitive. The result is null when no name matches; with
    /// duplicate names, the lowest id wins.
    /// </summary>
    public Task<Team> FindActiveByNameAsync(string name, CancellationToken cancellationToken) =>
        Task.FromResult(Teams.FirstOrDefault(a => a.Name == name));

    /// <summary>
    /// Saves the team's name and members; false when there is no such team.
    /// </summary>
    public Task<bool> UpdateAsync(Team team)
    {
        // A count of zero from Update is taken to mean there is no team with this id. Members are
        // then left alone and nothing is announced.
        if (_database.Update("teams", team.Id, ("name", team.Name)) == 0)
            return Task.FromResult(false);
        // Members are replaced wholesale: old rows are deleted, then one row is inserted per
        // member. An empty Members array leaves the team with no members.
        _database.Execute("DELETE FROM team_members WHERE team_id = $id", ("$id", team.Id));
        foreach (var member in team.Members)
            _database.Insert("team_members", ("team_id", team.Id), ("user_id", member.UserId), ("environment_id", member.EnvironmentId));
        _teamSaved.OnNext(new TeamSaved(team));
        return Task.FromResult(true);
    }
}
