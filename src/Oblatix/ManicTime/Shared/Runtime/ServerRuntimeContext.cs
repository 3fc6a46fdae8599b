namespace Oblatix.ManicTime.Shared.Runtime;

/// <summary>
/// What the running server shares with its parts: the clock they read.
/// </summary>
public class ServerRuntimeContext
{
    public TimeProvider TimeProvider { get; init; } = TimeProvider.System;
}
