/*
 * Groups items by each user's primary team and drops any item that resolves to no team. The
 * user-based overload looks the team up by PrimaryTeamId and passes the lookup on to the general
 * overload.
 */
using Oblatix.ManicTime.Shared.Teams;

namespace Oblatix.ManicTime.Server.PrimaryTeams;

public static class PrimaryTeamAggregationExtensions
{
    public static IEnumerable<IGrouping<Team, T>> GroupByPrimaryTeam<T>(
        this IEnumerable<T> source,
        Func<T, Shared.Users.ServerUser> getUser,
        IReadOnlyDictionary<int, Team> teamById)
    {
        return source.GroupByPrimaryTeam(a =>
        {
            var user = getUser(a);
            // A null user, a user without PrimaryTeamId, or an id missing from teamById all give
            // null, so the item is filtered out.
            return user is { PrimaryTeamId: not null }
                ? teamById.GetValueOrDefault(user.PrimaryTeamId.Value)
                : null;
        });
    }

    public static IEnumerable<IGrouping<Team, T>> GroupByPrimaryTeam<T>(
        this IEnumerable<T> source,
        Func<T, Team> getPrimaryTeam)
    {
        // Execution is deferred, and getPrimaryTeam runs once per item on each enumeration. Groups
        // appear in the order their first item appears.
        return source
            .Select(a => new {Item = a, Team = getPrimaryTeam(a)})
            .Where(a => a.Team != null)
            .GroupBy(a => a.Team, a => a.Item);
    }
}
