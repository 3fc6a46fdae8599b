internal enum LicenseType
{
    /// <summary>
    /// No licence key: the trial.
    /// </summary>
    none,
    valid
}
