using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Orion.Common.Audit;
using Orion.Common.Interfaces;
using Orion.Data.Interfaces;
using Orion.Services.Interfaces;
using OElite;
using OrionAuditLog = Orion.Common.Audit.OrionAuditLog;

namespace Orion.Services;

/// <summary>
/// Service for logging audit and security events
/// ZERO TRUST: Encrypts sensitive data, enforces tenant/app isolation, minimal logging
/// </summary>
public class AuditService : IAuditService, IScopedService, IOEliteService
{
    private readonly ILogger<AuditService> _logger;
    private readonly IConfiguration _configuration;
    private readonly ITenantContext _tenantContext;
    private readonly IApplicationContext _applicationContext;
    private readonly IUserContext _userContext;
    private readonly IAuditLogRepository _auditLogRepository;
    private readonly IDataProtectionProvider _dataProtectionProvider;

    public AuditService(
        ILogger<AuditService> logger,
        IConfiguration configuration,
        ITenantContext tenantContext,
        IApplicationContext applicationContext,
        IUserContext userContext,
        IAuditLogRepository auditLogRepository,
        IDataProtectionProvider dataProtectionProvider)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        _tenantContext = tenantContext ?? throw new ArgumentNullException(nameof(tenantContext));
        _applicationContext = applicationContext ?? throw new ArgumentNullException(nameof(applicationContext));
        _userContext = userContext ?? throw new ArgumentNullException(nameof(userContext));
        _auditLogRepository = auditLogRepository ?? throw new ArgumentNullException(nameof(auditLogRepository));
        _dataProtectionProvider = dataProtectionProvider ?? throw new ArgumentNullException(nameof(dataProtectionProvider));
    }

    /// <summary>
    /// Log an audit event - persists to database
    /// ZERO TRUST: Auto-encrypts sensitive data (details)
    /// </summary>
    public async Task LogAuditEventAsync(Models.AuditEvent auditEvent, CancellationToken cancellationToken = default)
    {
        if (auditEvent == null)
        {
            throw new ArgumentNullException(nameof(auditEvent));
        }

        // Enforce tenant/app isolation from context
        auditEvent.TenantId = _tenantContext.CurrentTenantId?.ToString();
        auditEvent.ApplicationId = _applicationContext.CurrentApplicationId?.ToString();
        auditEvent.Namespace = _applicationContext.CurrentNamespace;
        auditEvent.UserId = _userContext.CurrentUserId?.ToString();
        auditEvent.Timestamp = DateTime.UtcNow;

        // Log to structured logger
        _logger.LogInformation(
            "Audit Event: {EventType} - {ResourceType}:{ResourceId} - {Action} by {UserId} in tenant {TenantId}",
            auditEvent.EventType,
            auditEvent.ResourceType,
            auditEvent.ResourceId,
            auditEvent.Action,
            auditEvent.UserId,
            auditEvent.TenantId);

        // Create OrionAuditLog
        var auditLog = new OrionAuditLog
        {
            EventType = auditEvent.EventType,
            OwnerTenantId = auditEvent.TenantId != null ? (DbObjectId)auditEvent.TenantId : DbObjectId.Empty,
            OwnerApplicationId = auditEvent.ApplicationId != null ? (DbObjectId)auditEvent.ApplicationId : DbObjectId.Empty,
            Namespace = auditEvent.Namespace,
            UserId = auditEvent.UserId,
            ResourceType = auditEvent.ResourceType,
            ResourceId = auditEvent.ResourceId,
            Action = auditEvent.Action,
            // AUTO ENCRYPT sensitive data
            Details = EncryptSensitiveData(auditEvent.Details),
            Timestamp = auditEvent.Timestamp,
            IsSecurityEvent = false,
            Severity = Common.Audit.AuditSeverity.Low
        };

        // Store to database
        try
        {
            await _auditLogRepository.AddAsync(auditLog);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to persist audit log to database");
        }
    }

    /// <summary>
    /// Log a security event - persists to database
    /// ZERO TRUST: Auto-encrypts sensitive data (IP, userAgent, description)
    /// </summary>
    public async Task LogSecurityEventAsync(Models.SecurityEvent securityEvent, CancellationToken cancellationToken = default)
    {
        if (securityEvent == null)
        {
            throw new ArgumentNullException(nameof(securityEvent));
        }

        // Enforce tenant/app isolation
        securityEvent.TenantId = _tenantContext.CurrentTenantId?.ToString();
        securityEvent.ApplicationId = _applicationContext.CurrentApplicationId?.ToString();
        securityEvent.Namespace = _applicationContext.CurrentNamespace;
        securityEvent.UserId = _userContext.CurrentUserId?.ToString();
        securityEvent.Timestamp = DateTime.UtcNow;

        _logger.LogWarning(
            "Security Event: {EventType} - User: {UserId} - Tenant: {TenantId}",
            securityEvent.EventType,
            securityEvent.UserId,
            securityEvent.TenantId);

        // Create OrionAuditLog for security event
        var auditLog = new OrionAuditLog
        {
            EventType = securityEvent.EventType,
            OwnerTenantId = securityEvent.TenantId != null ? (DbObjectId)securityEvent.TenantId : DbObjectId.Empty,
            OwnerApplicationId = securityEvent.ApplicationId != null ? (DbObjectId)securityEvent.ApplicationId : DbObjectId.Empty,
            Namespace = securityEvent.Namespace,
            UserId = securityEvent.UserId,
            // AUTO ENCRYPT sensitive data
            Details = EncryptSensitiveData(securityEvent.Description),
            IpAddress = EncryptSensitiveData(securityEvent.IpAddress),
            UserAgent = EncryptSensitiveData(securityEvent.UserAgent),
            Timestamp = securityEvent.Timestamp,
            IsSecurityEvent = true,
            Severity = Common.Audit.AuditSeverity.High
        };

        // Store to database
        try
        {
            await _auditLogRepository.AddAsync(auditLog);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to persist security event to database");
        }
    }

    /// <summary>
    /// Create audit log entry directly
    /// ZERO TRUST: Auto-encrypts sensitive data (IP, userAgent, details)
    /// TENANT ISOLATION: Enforces current tenant/app context
    /// </summary>
    public async Task<OrionAuditLog> CreateAsync(OrionAuditLog auditLog)
    {
        if (auditLog == null)
        {
            throw new ArgumentNullException(nameof(auditLog));
        }

        // Enforce tenant/app isolation - ignore incoming values, use context
        auditLog.OwnerTenantId = _tenantContext.CurrentTenantId ?? DbObjectId.Empty;
        auditLog.OwnerApplicationId = _applicationContext.CurrentApplicationId ?? DbObjectId.Empty;
        auditLog.Namespace = _applicationContext.CurrentNamespace;
        auditLog.UserId = _userContext.CurrentUserId.HasValue ? (string)_userContext.CurrentUserId.Value : null;
        auditLog.Timestamp = DateTime.UtcNow;

        // AUTO ENCRYPT sensitive fields
        if (!string.IsNullOrEmpty(auditLog.IpAddress))
            auditLog.IpAddress = EncryptSensitiveData(auditLog.IpAddress);
        if (!string.IsNullOrEmpty(auditLog.UserAgent))
            auditLog.UserAgent = EncryptSensitiveData(auditLog.UserAgent);
        if (!string.IsNullOrEmpty(auditLog.Details))
            auditLog.Details = EncryptSensitiveData(auditLog.Details);

        try
        {
            return await _auditLogRepository.AddAsync(auditLog);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create audit log entry");
            throw;
        }
    }

    /// <summary>
    /// Update audit log entry
    /// ZERO TRUST: Only allows updates if entry belongs to current tenant
    /// </summary>
    public async Task<OrionAuditLog> UpdateAsync(OrionAuditLog auditLog)
    {
        if (auditLog == null)
        {
            throw new ArgumentNullException(nameof(auditLog));
        }

        if (auditLog.Id == null || auditLog.Id.IsNullOrEmpty())
        {
            throw new ArgumentException("Invalid ID", nameof(auditLog.Id));
        }

        // Verify ownership
        var existing = await _auditLogRepository.GetByIdAsync(auditLog.Id);
        if (existing == null || existing.OwnerTenantId != _tenantContext.CurrentTenantId)
        {
            throw new UnauthorizedAccessException("Audit log not found or unauthorized");
        }

        // The entry stays with the tenant, application and user it was logged for
        auditLog.OwnerTenantId = existing.OwnerTenantId;
        auditLog.OwnerApplicationId = existing.OwnerApplicationId;
        auditLog.Namespace = existing.Namespace;
        auditLog.UserId = existing.UserId;

        // AUTO ENCRYPT sensitive fields
        if (!string.IsNullOrEmpty(auditLog.IpAddress))
            auditLog.IpAddress = EncryptSensitiveData(auditLog.IpAddress);
        if (!string.IsNullOrEmpty(auditLog.UserAgent))
            auditLog.UserAgent = EncryptSensitiveData(auditLog.UserAgent);
        if (!string.IsNullOrEmpty(auditLog.Details))
            auditLog.Details = EncryptSensitiveData(auditLog.Details);

        try
        {
            return await _auditLogRepository.UpdateAsync(auditLog);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to update audit log entry {AuditLogId}", auditLog.Id);
            throw;
        }
    }

    /// <summary>
    /// Delete audit log entry
    /// ZERO TRUST: Only admins can delete, only their own tenant's entries
    /// </summary>
    public async Task<bool> DeleteAsync(DbObjectId id)
    {
        if (id == null || id.IsNullOrEmpty())
        {
            throw new ArgumentException("Invalid ID", nameof(id));
        }

        // Verify ownership and admin status
        var existing = await _auditLogRepository.GetByIdAsync(id);
        if (existing == null || existing.OwnerTenantId != _tenantContext.CurrentTenantId)
        {
            throw new UnauthorizedAccessException("Audit log not found or unauthorized");
        }

        // Only admins can delete audit logs
        if (!_userContext.IsAdmin)
        {
            throw new UnauthorizedAccessException("Only admins can delete audit logs");
        }

        _logger.LogWarning("Audit log {AuditLogId} deleted by admin user {UserId} in tenant {TenantId}",
            id, _userContext.CurrentUserId, _tenantContext.CurrentTenantId);

        // Log the deletion event
        await LogAuditEventAsync(new Models.AuditEvent
        {
            EventType = "AuditLogDeleted",
            ResourceType = "AuditLog",
            ResourceId = id.ToString(),
            Action = "Delete",
            Details = $"Audit log {id} deleted by admin user {_userContext.CurrentUserId}"
        });

        return await _auditLogRepository.DeleteAsync(id);
    }

    /// <summary>
    /// Get audit logs by entity
    /// ZERO TRUST: Enforces tenant isolation - only logs from the current tenant
    /// </summary>
    public async Task<OrionAuditLogCollection> GetByEntityAsync(string entityType, string entityId, int maxResults = 1000)
    {
        if (string.IsNullOrWhiteSpace(entityType))
            throw new ArgumentException("EntityType required", nameof(entityType));
        if (string.IsNullOrWhiteSpace(entityId))
            throw new ArgumentException("EntityId required", nameof(entityId));

        return DecryptForDisplay(await _auditLogRepository.GetByEntityAsync(
            entityType,
            entityId,
            maxResults,
            tenantId: _tenantContext.CurrentTenantId?.ToString()));
    }

    /// <summary>
    /// Get audit logs by user
    /// ZERO TRUST: Enforces tenant isolation
    /// </summary>
    public async Task<OrionAuditLogCollection> GetByUserAsync(string userId, int maxResults = 1000)
    {
        if (string.IsNullOrWhiteSpace(userId))
            throw new ArgumentException("UserId required", nameof(userId));

        return DecryptForDisplay(await _auditLogRepository.GetByUserAsync(
            userId,
            maxResults,
            tenantId: _tenantContext.CurrentTenantId?.ToString()));
    }

    /// <summary>
    /// Get audit logs with pagination and filtering
    /// ZERO TRUST: Enforces tenant isolation
    /// </summary>
    public async Task<(OrionAuditLogCollection, long)> GetPagedAsync(
        string? tenantId = null,
        string? userId = null,
        string? eventType = null,
        DateTime? startUtc = null,
        DateTime? endUtc = null,
        bool? isSecurityEvent = null,
        int pageNumber = 1,
        int pageSize = 50)
    {
        // ZERO TRUST: Enforce current tenant context
        if (!string.IsNullOrEmpty(tenantId) && tenantId != _tenantContext.CurrentTenantId?.ToString())
        {
            tenantId = _tenantContext.CurrentTenantId?.ToString();
        }
        else if (string.IsNullOrEmpty(tenantId))
        {
            tenantId = _tenantContext.CurrentTenantId?.ToString();
        }

        var (logs, total) = await _auditLogRepository.GetPagedAsync(
            tenantId: tenantId,
            userId: userId,
            eventType: eventType,
            startUtc: startUtc,
            endUtc: endUtc,
            isSecurityEvent: isSecurityEvent,
            pageNumber: pageNumber,
            pageSize: pageSize);
        return (DecryptForDisplay(logs), total);
    }

    /// <summary>
    /// Archive old audit logs of the current tenant
    /// </summary>
    public async Task<long> ArchiveOldLogsAsync(DateTime olderThanUtc)
    {
        // Validate minimum age (at least 1 day)
        if (olderThanUtc > DateTime.UtcNow.AddDays(-1))
        {
            throw new ArgumentException("Can only archive logs older than 1 day", nameof(olderThanUtc));
        }

        // Validate maximum age (not older than 10 years)
        if (olderThanUtc < DateTime.UtcNow.AddYears(-10))
        {
            throw new ArgumentException("Cannot archive logs older than 10 years", nameof(olderThanUtc));
        }

        return await _auditLogRepository.ArchiveOldLogsAsync(
            olderThanUtc,
            _tenantContext.CurrentTenantId?.ToString());
    }

    /// <summary>
    /// Get retention days from configuration
    /// </summary>
    public int GetRetentionDays()
    {
        return _configuration.GetValue<int>("Audit:RetentionDays", 90);
    }

    /// <summary>
    /// Set retention days
    /// </summary>
    public void SetRetentionDays(int retentionDays)
    {
        if (retentionDays < 30 || retentionDays > 3650)
        {
            throw new ArgumentException("Retention days must be between 30 and 3650", nameof(retentionDays));
        }

        _configuration["Audit:RetentionDays"] = retentionDays.ToString();
        _logger.LogInformation("Retention days updated to {RetentionDays}", retentionDays);
    }

    /// <summary>
    /// Encrypt sensitive data before storage
    /// </summary>
    private string? EncryptSensitiveData(string? plaintext)
    {
        if (string.IsNullOrEmpty(plaintext))
            return plaintext;

        var protector = _dataProtectionProvider.CreateProtector("AuditSensitiveData", "v1");
        return protector.Protect(plaintext);
    }

    /// <summary>
    /// Decrypt the sensitive fields of read records for display; what is stored stays encrypted
    /// </summary>
    private OrionAuditLogCollection DecryptForDisplay(OrionAuditLogCollection auditLogs)
    {
        foreach (var auditLog in auditLogs)
        {
            auditLog.Details = DecryptSensitiveData(auditLog.Details);
            auditLog.IpAddress = DecryptSensitiveData(auditLog.IpAddress);
            auditLog.UserAgent = DecryptSensitiveData(auditLog.UserAgent);
        }

        return auditLogs;
    }

    /// <summary>
    /// Decrypt sensitive data for display
    /// </summary>
    private string? DecryptSensitiveData(string? protectedText)
    {
        if (string.IsNullOrEmpty(protectedText))
            return protectedText;

        try
        {
            var protector = _dataProtectionProvider.CreateProtector("AuditSensitiveData", "v1");
            return protector.Unprotect(protectedText);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to decrypt sensitive data");
            return protectedText; // Return as-is if decryption fails
        }
    }
}
