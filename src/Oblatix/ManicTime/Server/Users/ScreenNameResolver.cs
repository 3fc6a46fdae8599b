using System.Security.Principal;

namespace Oblatix.ManicTime.Server.Users
{
    public static class ScreenNameResolver
    {
        /// <summary>
        /// The account name of a Windows security id; null off Windows or when it does not resolve.
        /// </summary>
        public static Task<string> ResolveAsync(string sid, CancellationToken cancellationToken)
        {
            if (!OperatingSystem.IsWindows())
                return Task.FromResult<string>(null);
            try
            {
                return Task.FromResult(new SecurityIdentifier(sid).Translate(typeof(NTAccount)).Value);
            }
            catch (IdentityNotMappedException)
            {
                return Task.FromResult<string>(null);
            }
        }
    }
}
