using Orion.Common.RegionalCompliance;
using Orion.Common.RegionalCompliance.Requests;
using Orion.Common.RegionalCompliance.Responses;
using OElite;

namespace Orion.Services.Interfaces;

/// <summary>
/// Service for managing regional data residency and compliance
/// </summary>
public interface IRegionalComplianceService : IOEliteService
{
    /// <summary>
    /// Get compliance status for a tenant
    /// </summary>
    Task<ComplianceStatusResponse> GetComplianceStatusAsync(string tenantId, CancellationToken ct = default);

    /// <summary>
    /// Update data residency preferences
    /// </summary>
    Task<ComplianceStatusResponse> UpdateResidencyPreferencesAsync(
        string tenantId,
        ResidencyPreferencesRequest request,
        CancellationToken ct = default);

    /// <summary>
    /// Get where a tenant's data is currently stored
    /// </summary>
    Task<DataLocationResponse> GetDataLocationAsync(string tenantId, CancellationToken ct = default);

    /// <summary>
    /// Initiate data migration to a new region
    /// </summary>
    Task<DataMigrationResponse> InitiateDataMigrationAsync(
        string tenantId,
        DataMigrationRequest request,
        CancellationToken ct = default);

    /// <summary>
    /// Get status of an ongoing migration
    /// </summary>
    Task<DataMigrationResponse> GetMigrationStatusAsync(
        string tenantId,
        string migrationId,
        CancellationToken ct = default);

    /// <summary>
    /// Get compliance audit trail
    /// </summary>
    Task<ComplianceAuditResponse> GetComplianceAuditTrailAsync(
        string tenantId,
        AuditRequest request,
        CancellationToken ct = default);

    /// <summary>
    /// Validate compliance before data operation
    /// </summary>
    Task<bool> ValidateComplianceAsync(
        string tenantId,
        CancellationToken ct = default);

    /// <summary>
    /// Log a compliance event
    /// </summary>
    Task LogComplianceEventAsync(
        string tenantId,
        string operationType,
        string region,
        string entityType,
        OElite.DbObjectId? entityId,
        Dictionary<string, object>? metadata = null,
        CancellationToken ct = default);
}
