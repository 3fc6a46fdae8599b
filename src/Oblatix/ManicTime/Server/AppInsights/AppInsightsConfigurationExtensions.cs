/*
 * Sets up Application Insights sampling from the bound AppInsightsSamplingSettings options. When a
 * percentage is configured, it rebuilds the default telemetry sink's processor chain: first an
 * optional exclusion processor, then fixed-percentage sampling. It then logs the settings as JSON.
 * The builder is returned so calls can be chained.
 */
using Oblatix.ManicTime.Shared;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.ApplicationInsights.Extensibility.Implementation;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.AspNetCore.Builder;

namespace Oblatix.ManicTime.Server.AppInsights
{
    public static class AppInsightsConfigurationExtensions
    {
        public static IApplicationBuilder ConfigureAppInsights(this IApplicationBuilder app)
        {
            var settings = app.ApplicationServices.GetService<IOptions<AppInsightsSamplingSettings>>().Value;

            // A null percentage fails this pattern, as do values such as -1 or 150, so sampling
            // stays off and the chain is left as it was.
            if (settings.Percentage is >= 0 and <= 100)
            {
                var configuration = app.ApplicationServices.GetService<TelemetryConfiguration>();

                TelemetryProcessorChainBuilder telemetryProcessorChainBuilder =
                    configuration.DefaultTelemetrySink.TelemetryProcessorChainBuilder;

                // First, add custom processor for exclusion (to ensure that sampling will not drop excluded items)
                if (settings.ExcludedCategories != null || settings.ExcludedMinSeverityLevel.HasValue)
                {
                    telemetryProcessorChainBuilder.Use(next =>
                        new ExtendedSamplingTelemetryProcessor(
                            next,
                            excludedCategories: settings.ExcludedCategories,
                            excludedMinSeverityLevel: settings.ExcludedMinSeverityLevel
                        ));
                }

                // Now add sampling
                string excludedTypes = settings.ExcludedTypes == null
                    ? null
                    : string.Join(",", settings.ExcludedTypes);

                telemetryProcessorChainBuilder.UseSampling(settings.Percentage.Value, excludedTypes);
                // The processors added above only take effect on the sink once the chain is built.
                telemetryProcessorChainBuilder.Build();

                ILogger logger = app.ApplicationServices.GetService<ILoggerFactory>()
                    .CreateLogger(typeof(AppInsightsConfigurationExtensions).FullName);

                logger.LogInformation("Sampling enabled: " + settings.ToJson());
            }

            return app;
        }
    }
}
