namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// The operations allowed on one user: the built-in admin and the current user can't be deleted or
/// locked; an archived user can be taken back while the user count is below the licence limit; the
/// password and e-mail of the server's own users are changed only under the server's own sign-in.
/// </summary>
public class UserAllowedOperationsBuilder
{
    private readonly string _authenticationType;
    private readonly int _currentUserId;
    private readonly bool _isUserCountBelowLicenseLimit;

    public UserAllowedOperationsBuilder(string authenticationType, int currentUserId, bool isUserCountBelowLicenseLimit)
    {
        _authenticationType = authenticationType;
        _currentUserId = currentUserId;
        _isUserCountBelowLicenseLimit = isUserCountBelowLicenseLimit;
    }

    public IReadOnlySet<ServerUserOperation> Build(ServerUser user)
    {
        var operations = new HashSet<ServerUserOperation>();
        var isAdmin = user.UserType == UserTypes.Web && user.UserKey == ManicTimeUser.Admin.UserKey;
        if (!isAdmin && user.UserId != _currentUserId)
        {
            operations.Add(new ServerUserOperation(ServerUserOperationType.Delete));
            operations.Add(new ServerUserOperation(user.Locked ? ServerUserOperationType.Unlock : ServerUserOperationType.Lock));
        }

        if (user.Archived && _isUserCountBelowLicenseLimit)
            operations.Add(new ServerUserOperation(ServerUserOperationType.Unarchive));

        if (_authenticationType == UserTypes.Web && user.UserType == UserTypes.Web)
        {
            operations.Add(new ServerUserOperation(ServerUserOperationType.ResetPassword));
            operations.Add(new ServerUserOperation(ServerUserOperationType.ChangeEmail));
        }

        return operations;
    }
}
