/*
 * Whether screenshot files are listed oldest first or newest first.
 */
namespace Oblatix.ManicTime.Shared.Screenshots.Storage;

public enum CaptureFileOrder
{
    TimeAscending,
    TimeDescending
}
