namespace Oblatix.ManicTime.Server.Screenshots;

/// <summary>
/// Diagnostics of screenshot processing. The user service holds it; nothing here calls a member of it.
/// </summary>
public class ScreenshotsDiagnosticsService
{
}
