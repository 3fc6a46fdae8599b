using System.Reflection;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Server.Host;

public interface IWebHost : IDisposable
{
    /// <summary>
    /// The address the server listens on, once started.
    /// </summary>
    string Url { get; }

    void Initialize<TStartup>(Assembly[] additionalControllerAssemblies, FileLoggerWriter fileLoggerWriter)
        where TStartup : class;

    bool Start();

    void Stop(string reason);
}
