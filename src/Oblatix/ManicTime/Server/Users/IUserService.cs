namespace Oblatix.ManicTime.Server.Users
{
    /// <summary>
    /// The service that manages the server's users.
    /// </summary>
    public interface IUserService
    {
    }
}
