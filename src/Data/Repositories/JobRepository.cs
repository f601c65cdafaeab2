using Orion.Common.Jobs;
using Orion.Data.Interfaces;

namespace Orion.Data.Repositories;

public class JobRepository : Repository<OrionJob>, IJobRepository
{
    public JobRepository(OrionDbCentre dbCentre) : base(dbCentre.Jobs)
    {
    }

    public Task<OrionJob> UpdateJobAsync(OrionJob job) => UpdateAsync(job);

    /// <summary>
    /// Jobs of the status, tenant and schedule asked for (a null field does not filter); with a
    /// scheduled time, only jobs that have a schedule and are due by then.
    /// </summary>
    public async Task<OrionJobCollection> QueryJobsAsync(JobQuery query)
    {
        ArgumentNullException.ThrowIfNull(query);
        var matching = await Collection.FindAsync(j => (query.Status == null || j.Status == query.Status)
            && (query.TenantId == null || IsOwnedBy(j, query.TenantId))
            && (query.ScheduledTimeUtc == null || j.ScheduledForUtc <= query.ScheduledTimeUtc));

        var (page, total) = Page(matching.OrderBy(j => j.ScheduledForUtc ?? j.CreatedOnUtc), query.PageNumber, query.PageSize);
        var jobs = new OrionJobCollection { TotalRecordsCount = total };
        jobs.AddRange(page);
        return jobs;
    }
}
