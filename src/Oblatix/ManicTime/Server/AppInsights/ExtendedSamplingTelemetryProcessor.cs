/*
 * Processes each telemetry item before sampling. Items that support sampling and match an
 * exclusion rule get their sampling percentage set to 100. Every item, matched or not, is then
 * passed to the next processor.
 */
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Oblatix.ManicTime.Shared.Helpers;

namespace Oblatix.ManicTime.Server.AppInsights;

public class ExtendedSamplingTelemetryProcessor : ITelemetryProcessor
{
    private readonly ITelemetryProcessor _next;
    private readonly string[]? _excludedCategories;
    private readonly SeverityLevel? _excludedMinSeverityLevel;
    
    public ExtendedSamplingTelemetryProcessor(
        ITelemetryProcessor next,
        string[]? excludedCategories,
        SeverityLevel? excludedMinSeverityLevel)
    {
        _next = next ?? throw new ArgumentNullException(nameof(next));
        _excludedCategories = excludedCategories;
        _excludedMinSeverityLevel = excludedMinSeverityLevel;
    }
    
    public void Process(ITelemetry telemetry)
    {
        if (telemetry is ISupportSampling ss)
        {
            if (IsExcludedSeverityLevel(telemetry) ||
                IsExcludedCategory(telemetry))
            {
                // Marking the item as 100 percent sampled is the only change made; it still goes
                // on down the chain.
                ss.SamplingPercentage = 100;
            }
        }
        _next.Process(telemetry);
    }

    private bool IsExcludedSeverityLevel(ITelemetry telemetry)
    {
        if (_excludedMinSeverityLevel != null && telemetry is TraceTelemetry tt)
        {
            // Uses the enum order, so a minimum of Error matches Error and Critical. A trace with
            // no severity level never matches.
            return tt.SeverityLevel >= _excludedMinSeverityLevel;
        }
        return false;
    }
    
    private bool IsExcludedCategory(ITelemetry telemetry)
    {
        if (_excludedCategories?.Any() == true && telemetry is ISupportProperties sp &&
            sp.Properties.TryGetValue("CategoryName", out var categoryName) &&
            !string.IsNullOrWhiteSpace(categoryName))
        {
            // Matches by case-insensitive prefix on the CategoryName property, so "microsoft"
            // matches "Microsoft.AspNetCore.Hosting".
            return _excludedCategories.Any(it => categoryName.StartsWith(it, StringComparison.OrdinalIgnoreCase));
        }
        return false;
    }
}
