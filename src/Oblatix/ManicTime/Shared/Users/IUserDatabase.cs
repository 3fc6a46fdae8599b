using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Shared.Teams;

namespace Oblatix.ManicTime.Shared.Users;

public interface IUserDatabase
{
    Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken);

    Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Inserts a user with no id, else overwrites the stored user; returns the stored user.
    /// </summary>
    Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken);

    Task<ServerUser> SaveAsync(ManicTimeUser user, CancellationToken cancellationToken);

    void InsertUser(ServerUser user);

    /// <summary>
    /// Overwrites the user's details: username, name, e-mails, manager, source id, primary team, lock
    /// state, password, configuration and the Windows flag. Type, key and secrets stay.
    /// </summary>
    void UpdateUser(ServerUser user);

    void DeleteUser(int userId);

    void LockUser(int userId);

    void UnlockUser(int userId);

    void SetPrimaryTeamId(int userId, int? primaryTeamId);

    Task<TeamRole[]> GetTeamRolesAsync(int userId);

    void InsertUserIdToBeDeleted(int userId);

    List<int> GetUserIdsToBeDeleted();

    /// <summary>
    /// Clears the queue of deleted users whose references are to be removed.
    /// </summary>
    void ResetDeletedUsersRemovalIndicator();

    DuplicateUsername[] GetDuplicateWindowsUsernames();

    WindowsUserAccount[] FindManyUsersByWindowsUsername(string username);

    /// <summary>
    /// Copies the password of one user to another; with keepExisting a password the target already
    /// has stays.
    /// </summary>
    void UpdateUserPasswords(int fromUserId, int toUserId, bool keepExisting);

    /// <summary>
    /// Gives the user the source cross-reference (user type and key) of the given source id type
    /// that the other user holds.
    /// </summary>
    void UpdateUserXrefSourceIDType(int userId, int sourceIdType, int fromUserId, bool isWindowsUser);

    /// <summary>
    /// Records an action done on the user.
    /// </summary>
    void InsertHistory(int userId, string performedBy, ServerHistoryActionType actionType, HistoryActionCategory category,
        string action, string detail, string value, DateTime time);
}
