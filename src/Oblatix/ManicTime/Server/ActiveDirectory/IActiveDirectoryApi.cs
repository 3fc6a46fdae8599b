namespace Oblatix.ManicTime.Server.ActiveDirectory
{
    /// <summary>
    /// Access to the Windows domain's directory; registered on Windows only.
    /// </summary>
    public interface IActiveDirectoryApi
    {
    }
}
