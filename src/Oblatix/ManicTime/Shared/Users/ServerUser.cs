/*
 * Holds one stored user account as a mutable record. Its change methods return modified copies
 * through with-expressions and leave the original untouched; the caller saves the copy. Setting
 * PrimaryTeam or User also sets the matching id property, but setting an id alone leaves the
 * object reference as it was. As a user source, it reports its name and e-mail as details.
 */
using Oblatix.ManicTime.Shared.Teams;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// A user account as the user database keeps it. The methods return changed copies to be saved.
/// </summary>
public record ServerUser(string Username) : IUserSource
{
    /// <summary>
    /// Backing field for PrimaryTeam. A with-copy keeps a reference to the same Team object, and
    /// record equality compares this field too.
    /// </summary>
    private Team _primaryTeam;
    private ServerUser _user;

    public int Id { get; set; }
    /// <summary>
    /// UserId is a read-only alias of Id, not a separate value, so it follows Id in copies.
    /// </summary>
    public int UserId => Id;
    public string UserType { get; set; }
    public string UserKey { get; set; }
    public string Name { get; set; }

    /// <summary>
    /// DisplayName is another view of Name, so setting either one sets both.
    /// </summary>
    public string DisplayName
    {
        get => Name;
        set => Name = value;
    }

    public string Email { get; set; }
    public string SourceEmail { get; set; }
    public string MailError { get; set; }
    public string SourceUserId { get; set; }
    public string OidcSubject { get; set; }
    public string Password { get; set; }
    public string Token { get; set; }
    public string CookieSecret { get; set; }
    public string LockSecret { get; set; }
    public string PasswordResetSecret { get; set; }
    public DateTime? PasswordResetDate { get; set; }
    public string Configuration { get; set; }
    public bool Locked { get; set; }
    public bool Archived { get; set; }
    public bool Deleted { get; set; }
    public bool IsWindowsUser { get; set; }
    public int? PrimaryTeamId { get; set; }
    public int? ManagerId { get; set; }

    public Team PrimaryTeam
    {
        get => _primaryTeam;
        set
        {
            _primaryTeam = value;
            // Only this setter keeps PrimaryTeamId in step with the object; a null team gives a
            // null id.
            PrimaryTeamId = value?.Id;
        }
    }

    /// <summary>
    /// The user's manager.
    /// </summary>
    public ServerUser User
    {
        get => _user;
        set
        {
            _user = value;
            // ManagerId follows the manager object here, and a null manager clears it. Setting
            // ManagerId directly does not touch _user.
            ManagerId = value?.Id;
        }
    }

    public Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken) =>
        Task.FromResult(new UserDetails(Name, Email));

    /// <summary>
    /// Properties not listed keep their defaults: not locked, archived or deleted, and with no
    /// team, manager or reset secret.
    /// </summary>
    public static ServerUser CreateNew(string userType, string userKey, string username, string name, string email,
        string password, string token, string cookieSecret, string lockSecret, int id, string oidcSubject) =>
        new(username)
        {
            Id = id,
            UserType = userType,
            UserKey = userKey,
            Name = name,
            Email = email,
            Password = password,
            Token = token,
            CookieSecret = cookieSecret,
            LockSecret = lockSecret,
            OidcSubject = oidcSubject
        };

    /// <summary>
    /// A null DisplayName keeps the current Name, and the e-mail is kept. For example, source "Bob"
    /// with no display name gives Username "Bob", UserKey "bob" and the same Name.
    /// </summary>
    public ServerUser Update(ManicTimeUser source) =>
        Update(source.Username, source.DisplayName ?? Name, source.UserKey);

    /// <summary>
    /// A null email keeps the current one, so this method cannot clear the e-mail.
    /// </summary>
    public ServerUser Update(string username, string name, string userKey, string email = null) =>
        this with { Username = username, Name = name, UserKey = userKey, Email = email ?? Email };

    public ServerUser Delete() => this with { Deleted = true };

    public ServerUser Archive() => this with { Archived = true };

    public ServerUser ForgetPassword(string passwordResetSecret, DateTime passwordResetDate) =>
        this with { PasswordResetSecret = passwordResetSecret, PasswordResetDate = passwordResetDate };

    public ServerUser RemoveResetPassword() => this with { PasswordResetSecret = null, PasswordResetDate = null };

    /// <summary>
    /// The pending reset secret and date are cleared first, then the new password, token and cookie
    /// secret are set.
    /// </summary>
    public ServerUser ResetPassword(string password, string token, string cookieSecret) =>
        RemoveResetPassword() with { Password = password, Token = token, CookieSecret = cookieSecret };
}
