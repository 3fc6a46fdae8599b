using System.Reactive.Concurrency;
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Server.PrimaryTeams;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

public class PrimaryTeamTests
{
    [Fact]
    public async Task Start_UpdatesTenSecondsOn_TeamSavedOneSecondOn_StopEndsBoth()
    {
        // Time moves only through AdvanceBy. The static scheduler is put back in finally for later
        // tests.
        var scheduler = new HistoricalScheduler(DateTimeOffset.UtcNow);
        Schedulers.TaskPool = scheduler;
        try
        {
            using var host = TestHost.Create();
            var database = host.Get<ServerDatabase>();
            var alice = host.AddUser("alice");
            var bob = host.AddUser("bob");
            // alice's membership has no environment.
            var sales = AddTeam(database, "Sales", (alice.Id, null));
            // bob's only membership carries environment 3. After the first update he still has no
            // primary team.
            var support = AddTeam(database, "Support", (bob.Id, 3));

            // At 9.5 s the first update has not run yet.
            scheduler.AdvanceBy(TimeSpan.FromSeconds(9.5));
            var beforeTenSeconds = PrimaryTeamId(host, alice);
            scheduler.AdvanceBy(TimeSpan.FromSeconds(0.5));
            var afterTenSeconds = (PrimaryTeamId(host, alice), PrimaryTeamId(host, bob));
            // After this save, bob's new team shows up after a second, not after half a second.
            await host.Get<TeamDatabase>().UpdateAsync(new Team(support, "Support") { Members = [new TeamMember(bob.Id)] });
            scheduler.AdvanceBy(TimeSpan.FromSeconds(0.5));
            var halfSecondAfterSave = PrimaryTeamId(host, bob);
            scheduler.AdvanceBy(TimeSpan.FromSeconds(0.5));
            var secondAfterSave = PrimaryTeamId(host, bob);
            // Once stopped, nothing updates. The save below drops alice from Sales, yet she must
            // keep Sales as her primary team.
            await host.Get<StartupServiceController>().StopAllServicesAsync(TimeSpan.FromSeconds(5), CancellationToken.None);
            await host.Get<TeamDatabase>().UpdateAsync(new Team(sales, "Sales") { Members = [new TeamMember(bob.Id)] });
            scheduler.AdvanceBy(TimeSpan.FromSeconds(5));

            Assert.Null(beforeTenSeconds);
            Assert.Equal((sales, (int?)null), afterTenSeconds);
            Assert.Null(halfSecondAfterSave);
            Assert.Equal(support, secondAfterSave);
            Assert.Equal(sales, PrimaryTeamId(host, alice));
        }
        finally
        {
            Schedulers.TaskPool = TaskPoolScheduler.Default;
        }
    }

    [Fact]
    public void GroupByPrimaryTeam_GroupsByTheUsersPrimaryTeam_DropsItemsWithoutOne()
    {
        var sales = new Team(1, "Sales");
        var teams = new Dictionary<int, Team> { [1] = sales };
        // b has no primary team and d's team 9 is not in the dictionary, so both are dropped.
        var users = new[] { new ServerUser("a") { PrimaryTeamId = 1 }, new ServerUser("b"), new ServerUser("c") { PrimaryTeamId = 1 }, new ServerUser("d") { PrimaryTeamId = 9 } };

        var groups = users.GroupByPrimaryTeam(a => a, teams).ToArray();

        var group = Assert.Single(groups);
        Assert.Same(sales, group.Key);
        // Group members keep the input order.
        Assert.Equal(["a", "c"], group.Select(a => a.Username));
    }

    internal static int AddTeam(ServerDatabase database, string name, params (int UserId, int? EnvironmentId)[] members)
    {
        var id = (int)database.Insert("teams", ("name", name));
        foreach (var member in members)
            database.Insert("team_members", ("team_id", id), ("user_id", member.UserId), ("environment_id", member.EnvironmentId));
        return id;
    }

    private static int? PrimaryTeamId(TestHost host, ServerUser user) =>
        host.Get<IUserDatabase>().GetAsync(UserDatabaseQuery.All.WithUserIds(user.Id), CancellationToken.None).GetAwaiter().GetResult().Single().PrimaryTeamId;
}
