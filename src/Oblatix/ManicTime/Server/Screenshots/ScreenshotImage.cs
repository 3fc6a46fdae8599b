namespace Oblatix.ManicTime.Server.Screenshots;

/// <summary>
/// An image in the desktop screenshot list of a computer.
/// </summary>
public record ScreenshotImage(string Computer, string Image);
