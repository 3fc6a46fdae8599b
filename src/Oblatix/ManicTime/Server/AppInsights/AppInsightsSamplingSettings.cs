using Microsoft.ApplicationInsights.DataContracts;

namespace Oblatix.ManicTime.Server.AppInsights

{
    /// <summary>
    /// Used to setup application insights sampling settings.
    /// </summary> 
    public class AppInsightsSamplingSettings
    {
        /// <summary>
        /// Sampling percentage
        /// </summary>
        public double? Percentage { get; set; }

        /// <summary>
        /// Exclude certain types of telemetry items from sampling.
        /// </summary>
        public string[] ExcludedTypes { get; set; }

        /// <summary>
        /// Exclude specific categories of telemetry
        /// </summary>
        public string[] ExcludedCategories { get; set; }

        /// <summary>
        /// Exclude specific levels of severity
        /// </summary>
        public SeverityLevel? ExcludedMinSeverityLevel { get; set; }
    }
}
