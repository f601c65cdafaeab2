/*
 * Job lifecycle states and three priorities; Pending and Low hold the zero value of their enums.
 */
namespace Orion.Common.Jobs.Enums;

public enum JobStatus
{
    Pending,
    Running,
    Completed,
    Failed,
    Cancelled
}

public enum JobPriority
{
    Low,
    Normal,
    High
}
