/*
 * Finds the stored user for an external user source, or creates one, and reports whether the user
 * already existed. A lock keyed by user type and key covers the lookup, the creation and the save,
 * so concurrent calls for the same identity run one at a time. New users are archived when the
 * unarchived count has reached the license limit. The batch method resolves sources one by one, in
 * order.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task($"{nameof(UserService)}.{nameof(GetOrCreateUserAsync)}");

        // The lock is held until the method returns.
        using var __ = await this._getOrCreateUserLock.LockAsync(
            UserTypeAndKey.Format(userSource.UserType, userSource.UserKey),
            cancellationToken).ConfigureAwait(false);

        var existingUsers = await this._userDatabase.GetAsync(
            UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey),
            cancellationToken).ConfigureAwait(false);

        // SingleOrDefault throws if more than one user matches the type and key.
        ServerUser user = existingUsers.SingleOrDefault();

        if (user is null)
        {
            // The check matches ManicTimeUser exactly, so subclasses still fall through to
            // creation.
            if (userSource.GetType() == typeof(ManicTimeUser))
                throw new UserNotFoundException();

            using var _2 = Profiler.Task("CreateUser");

            // Details are requested with a ten-second timeout; null details give an empty name and
            // a null email.
            var userDetails = 
                await userSource.GetUserDetailsAsync(TimeSpan.FromSeconds(10), cancellationToken); 

            user = ServerUser.CreateNew(
                userSource.UserType,
                userSource.UserKey,
                userSource.Username ?? "",
                userDetails?.Name ?? "",
                userDetails?.Email,
                null,
                null,
                null,
                null,
                0,
                null);

            // The check runs before the save, so the new user is not counted yet: with a limit of
            // 5 and 5 unarchived users, 5 < 5 is false and the user is saved archived.
            var allowCreateUser = 
                await this.IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
            if (!allowCreateUser)
                user = user.Archive();

            user = await this._userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);

            // False marks a newly created user.
            return new GetOrCreateUserResult(user, false);
        }
        
        // if the user request contains a username, check if it is different from the one stored in the database
        // if it is, update the user to the new username
        if (!string.IsNullOrEmpty(userSource.Username) && user.Username != userSource.Username)
            user = await this._userDatabase.SaveAsync(
                user.Update(userSource.Username ?? "", user.Name, user.UserKey, null), cancellationToken).ConfigureAwait(false);

        // True marks a user that already existed.
        return new GetOrCreateUserResult(user, true);
    }
    
    public async Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task($"{nameof(UserService)}.{nameof(GetOrCreateUsersAsync)}");

        var users = new List<ServerUser>();

        foreach (var userSource in userSources)
        {
            // Calls are awaited in sequence, each taking its own lock.
            var serverUser = await this.GetOrCreateUserAsync(userSource, cancellationToken).ConfigureAwait(false);
            users.Add(serverUser.User);
        }

        return users.ToArray();
    }

    public async Task<bool> IsUserCountBelowLicenseLimitAsync(CancellationToken cancellationToken)
    {
        LicenseLimits? licenseLimits = this._licenseReader.ResolveLicense();

        ServerUser[] users = await this._userDatabase.GetAsync(
            UserDatabaseQuery.All with { IncludeArchived = false },
            cancellationToken).ConfigureAwait(false);
        int unarchivedUserCount = users.Length;

        // With no resolved license the limit is 1, so once one unarchived user exists, later new
        // users are archived.
        int userLimit = licenseLimits?.Users.MaxCount ?? 1;

        var isBelowLimit = unarchivedUserCount < userLimit;

        return isBelowLimit;
    }
}
