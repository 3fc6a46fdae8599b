/*
 * Offers one shared instance that reports the running assembly's version as text.
 */
namespace Oblatix.ManicTime.Shared.SystemInformation;

public class SystemInfo
{
    public static SystemInfo Current { get; } = new();

    public string ApplicationVersionString => typeof(SystemInfo).Assembly.GetName().Version!.ToString();
}
