using Orion.Common.Auth;
using OElite;

namespace Orion.Services.Interfaces;

/// <summary>
/// Service for session analytics, MFA tracking, and security reporting
/// </summary>
public interface ISessionAnalyticsService : IOEliteService
{
    /// <summary>
    /// Create a new session for authenticated user
    /// </summary>
    Task<UserSession> CreateSessionAsync(
        DbObjectId userId,
        string ipAddress,
        string userAgent,
        bool mfaUsed = false);

    /// <summary>
    /// End a session
    /// </summary>
    Task EndSessionAsync(string sessionId);

    /// <summary>
    /// Update session activity
    /// </summary>
    Task UpdateSessionActivityAsync(string sessionId);

    /// <summary>
    /// Get active sessions for user
    /// </summary>
    Task<List<UserSession>> GetActiveSessionsAsync(DbObjectId userId);

    /// <summary>
    /// Get session analytics for date range
    /// </summary>
    Task<SessionAnalytics> GetSessionAnalyticsAsync(DateTime from, DateTime to);

    /// <summary>
    /// Get suspicious sessions
    /// </summary>
    Task<List<UserSession>> GetSuspiciousSessionsAsync();

    /// <summary>
    /// Calculate session risk score
    /// </summary>
    Task<int> CalculateRiskScoreAsync(DbObjectId userId, string ipAddress, string userAgent);

    /// <summary>
    /// Block session
    /// </summary>
    Task BlockSessionAsync(string sessionId, string reason);
}
