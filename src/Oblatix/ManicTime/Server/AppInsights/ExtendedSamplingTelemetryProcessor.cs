/*
 * Marks selected telemetry so sampling keeps it, and passes every item on to the next processor
 * unchanged otherwise. An item is marked only if it supports sampling and either is a trace at or
 * above a configured minimum severity, or has a CategoryName property that starts with a
 * configured prefix. Nothing is dropped here; the processor only sets the sampling percentage
 * before the next processor in the chain sees the item.
 */
using System;
using System.Linq;
using Oblatix.ManicTime.Shared.Helpers;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;

namespace Oblatix.ManicTime.Server.AppInsights
{
    /// <summary>
    /// Exempts telemetry of excluded categories or severity levels from sampling.
    /// </summary> 
    public class ExtendedSamplingTelemetryProcessor : ITelemetryProcessor
    {
        private readonly ITelemetryProcessor _next;
        private readonly string[] _excludedCategories;
        private readonly SeverityLevel? _excludedMinSeverityLevel;

        public ExtendedSamplingTelemetryProcessor(
            ITelemetryProcessor next,
            string[] excludedCategories,
            SeverityLevel? excludedMinSeverityLevel)
        {
            _next = next ?? throw new ArgumentNullException(nameof(next));
            _excludedCategories = excludedCategories;
            _excludedMinSeverityLevel = excludedMinSeverityLevel;
        }

        public void Process(ITelemetry telemetry)
        {
            if (telemetry is ISupportSampling supportSampling)
            {
                // An excluded item's sampling percentage is set to 100; items that do not support
                // sampling are forwarded untouched.
                if (this.IsExcludedSeverityLevel(telemetry) || this.IsExcludedCategory(telemetry))
                    supportSampling.SamplingPercentage = 100;
            }

            _next.Process(telemetry);
        }

        private bool IsExcludedSeverityLevel(ITelemetry telemetry)
        {
            if (_excludedMinSeverityLevel.HasValue)
            {
                if (telemetry is TraceTelemetry { SeverityLevel: { } } traceTelemetry)
                {
                    // This compares the enum order, so with a minimum of Warning, traces at
                    // Warning, Error and Critical match but Information does not. Traces without a
                    // severity never match.
                    return traceTelemetry.SeverityLevel >= _excludedMinSeverityLevel;
                }
            }

            return false;
        }

        private bool IsExcludedCategory(ITelemetry telemetry)
        {
            // A null or empty category list turns category exclusion off.
            if (_excludedCategories?.Any() == true)
            {
                // The item needs a non-blank CategoryName property; a missing or whitespace value
                // is never excluded.
                if (telemetry is ISupportProperties { Properties: var properties } &&
                    properties.TryGetValue("CategoryName", out var categoryName) && !string.IsNullOrWhiteSpace(categoryName))
                {
                    // Prefix match ignoring case, so "Oblatix.Sync" also keeps
                    // "oblatix.sync.Upload".
                    return _excludedCategories.Any(c =>
                        categoryName.StartsWith(c, StringComparison.OrdinalIgnoreCase));
                }
            }

            return false;
        }
    }
}
