namespace ServiceMonitor.Core;

/// <summary>Compact text for time spans.</summary>
internal static class Durations
{
    /// <summary>Renders a span as seconds, minutes, hours or days; <c>-</c> when not positive.</summary>
    public static string Describe(TimeSpan span)
    {
        if (span <= TimeSpan.Zero)
            return "-";

        // Each unit applies only below the next one, so 90 seconds renders as "2m" and 36 hours as
        // "1.5d".
        if (span.TotalMinutes < 1)
            return $"{span.TotalSeconds:0}s";

        if (span.TotalHours < 1)
            return $"{span.TotalMinutes:0}m";

        if (span.TotalDays < 1)
            return $"{span.TotalHours:0.#}h";

        return $"{span.TotalDays:0.#}d";
    }
}
