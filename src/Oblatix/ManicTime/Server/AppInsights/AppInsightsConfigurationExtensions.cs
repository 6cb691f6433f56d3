/*
 * Inserts sampling into the default Application Insights telemetry sink at application startup. It
 * reads AppInsightsSamplingSettings from options and builds the processor chain. The chain runs
 * ExtendedSamplingTelemetryProcessor first, so the items it exempts are marked before they reach
 * the fixed-percentage sampler.
 */
using Microsoft.ApplicationInsights.AspNetCore.Extensions;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.ApplicationInsights.Extensibility.Implementation;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.AppInsights;

public static class AppInsightsConfigurationExtensions {
    public static Microsoft.AspNetCore.Builder.IApplicationBuilder ConfigureAppInsights(this Microsoft.AspNetCore.Builder.IApplicationBuilder app) {
        var settings = app.ApplicationServices.GetService<Microsoft.Extensions.Options.IOptions<AppInsightsSamplingSettings>>().Value;
        // A null percentage fails this pattern, as does one outside 0 to 100 such as 150. In
        // either case no processors are added and nothing is logged.
        if (settings.Percentage is >= 0 and <= 100) {
            var telemetryProcessorChainBuilder = app.ApplicationServices
                .GetService<TelemetryConfiguration>().DefaultTelemetrySink.TelemetryProcessorChainBuilder;

            // The exemption processor is added only when at least one exclusion rule is
            // configured; otherwise the chain holds just the sampler.
            if (settings.ExcludedCategories != null || settings.ExcludedMinSeverityLevel != null) {
                telemetryProcessorChainBuilder.Use(
                    (next) => new ExtendedSamplingTelemetryProcessor(next, settings.ExcludedCategories, settings.ExcludedMinSeverityLevel));
            }
            
            // The sampler takes excluded telemetry types as one comma-separated string, so
            // ["Trace","Exception"] becomes "Trace,Exception".
            var excludedTypes = settings.ExcludedTypes == null ? null : string.Join(',', settings.ExcludedTypes);
            telemetryProcessorChainBuilder.UseSampling(
                settings.Percentage.Value,
                excludedTypes);

            // Build installs the configured chain on the sink; until it is called, the processors
            // added above do not take effect.
            telemetryProcessorChainBuilder.Build();

            var logger = app.ApplicationServices.GetService<Microsoft.Extensions.Logging.ILoggerFactory>().CreateLogger(typeof(AppInsightsConfigurationExtensions).FullName!);
            logger.LogInformation(
                "Sampling enabled: " + settings.ToJson(Newtonsoft.Json.Formatting.None));
        }

        return app;
    }
}
