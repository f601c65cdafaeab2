using Orion.Common.Jobs.Enums;

namespace Orion.Common.Jobs;

public class OrionJob : OrionEntity
{
    public string? Name { get; set; }
    public string? Description { get; set; }
    public string JobType { get; set; } = string.Empty;

    /// <summary>The job's input, as JSON text.</summary>
    public string? Payload { get; set; }

    /// <summary>The job's result, as JSON text.</summary>
    public string? Result { get; set; }

    public JobPriority Priority { get; set; } = JobPriority.Normal;
    public JobStatus Status { get; set; } = JobStatus.Pending;
    public DateTime? ScheduledForUtc { get; set; }
    public DateTime? NextScheduledUtc { get; set; }
    public string? CronExpression { get; set; }
    public int MaxRetries { get; set; }
    public int RetryCount { get; set; }
    public DateTime? StartedOnUtc { get; set; }
    public DateTime? CompletedOnUtc { get; set; }
    public string? ErrorMessage { get; set; }
    public string? CreatedBy { get; set; }
    public List<string> Tags { get; set; } = new();
}

public class OrionJobCollection : List<OrionJob>
{
    public int TotalRecordsCount { get; set; }
}

/// <summary>
/// A unit of work handed to task composition; its type names the job and the instance is its payload.
/// </summary>
public interface IJob
{
}

public class JobQuery
{
    public JobStatus? Status { get; set; }

    /// <summary>When set, only jobs scheduled for this time or earlier.</summary>
    public DateTime? ScheduledTimeUtc { get; set; }

    public string? TenantId { get; set; }
    public int PageNumber { get; set; } = 1;
    public int PageSize { get; set; } = 50;
}
