namespace Oblatix.ManicTime.Shared.AppSettings;

public interface IGlobalAppSettingsSnapshot
{
    /// <summary>
    /// Reads the value at a dotted path, such as "screenshots.keepDays"; a missing value gives the
    /// type's default.
    /// </summary>
    T Get<T>(string path);

    /// <summary>
    /// Resolves a path from the settings relative to the settings file's folder.
    /// </summary>
    string ResolvePath(string path);
}
