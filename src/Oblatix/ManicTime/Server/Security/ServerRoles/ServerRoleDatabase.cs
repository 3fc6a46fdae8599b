namespace Oblatix.ManicTime.Server.Security.ServerRoles;

/// <summary>
/// The server roles. The user service holds it; nothing here calls a member of it.
/// </summary>
public class ServerRoleDatabase
{
}
