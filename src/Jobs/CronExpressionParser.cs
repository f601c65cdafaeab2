using Cronos;

namespace Orion.Services.Jobs;

/// <summary>
/// Next run times of standard five-field cron expressions, in UTC.
/// </summary>
public static class CronExpressionParser
{
    /// <summary>The first occurrence after <paramref name="fromUtc"/>, or null when there is none.</summary>
    public static DateTime? GetNextOccurrence(string expression, DateTime fromUtc)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(expression);
        return CronExpression.Parse(expression).GetNextOccurrence(DateTime.SpecifyKind(fromUtc, DateTimeKind.Utc));
    }
}
