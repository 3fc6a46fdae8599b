/*
 * Reads and writes the custom work time list at workTime.customWorkTimes in a settings updater; a
 * missing entry reads as an empty list that callers can fill and set back.
 */
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Settings;

public static class CustomWorkTimeSettingsExtensions
{
    private const string Path = "workTime.customWorkTimes";

    public static List<CustomWorkTime> GetWorkTimeCustomWorkTime(this GlobalAppSettingsUpdater updater) =>
        updater.Get<List<CustomWorkTime>>(Path) ?? new List<CustomWorkTime>();

    public static void SetWorkTimeCustomWorkTime(this GlobalAppSettingsUpdater updater, List<CustomWorkTime> workTimes) =>
        updater.Set(Path, workTimes);
}
