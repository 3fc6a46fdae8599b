namespace Oblatix.ManicTime.Shared.StartupServices;

public enum StartupServiceStartResult
{
    /// <summary>
    /// The work is done and nothing runs on.
    /// </summary>
    Completed,

    /// <summary>
    /// The service may have started work that runs on until it is stopped.
    /// </summary>
    RunMayHaveStarted
}
