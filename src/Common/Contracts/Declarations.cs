// Types that appear only in the signatures of contracts kept as declarations (nothing implements or
// calls them), so they stay empty.
namespace Orion.Common.Users
{
    /// <summary>
    /// A plain empty class, unlike the Collection types elsewhere in these files that derive from
    /// List&lt;T&gt; and carry TotalRecordsCount.
    /// </summary>
    public class OrionUserCollection { }
    public class AuthenticationResult { }
    public class AuthUserContext { }
    public class RegisterUserRequest { }
    public class MFASetupResult { }
    /// <summary>
    /// Shares its simple name with Orion.Common.Auth.UserSession below but is a separate type, so
    /// code that imports both namespaces must qualify the name or the reference is ambiguous.
    /// </summary>
    public class UserSession { }
}

namespace Orion.Common.Users.Requests
{
    public class UserQuery { }
    public class CreateUserRequest { }
    public class UpdateUserRequest { }
}

namespace Orion.Common.Auth
{
    /// <summary>
    /// Cannot be passed where the Orion.Common.Users UserSession is expected, or the other way
    /// round, because the two types are unrelated.
    /// </summary>
    public class UserSession { }
    public class OAuth2TokenResponse { }
    public class OAuth2UserInfo { }
    public class OAuth2Provider { }
}

namespace Orion.Common.Auth.Requests
{
    public class EnableMfaRequest { }
    public class DisableMfaRequest { }
    public class VerifyMfaRequest { }
    public class GenerateBackupCodesRequest { }
}

namespace Orion.Common.Auth.Responses
{
    public class MfaSetupResponse { }
    public class EnableMfaResponse { }
    public class VerifyMfaResponse { }
    public class BackupCodesResponse { }
    public class MfaStatusResponse { }
}

namespace Orion.Common.Authentication
{
    public class ApiKey { }
}

namespace Orion.Common.Jobs
{
    public class RetryStatistics { }
}

namespace Orion.Common.Workflows
{
    public class ApprovalGate { }
    public class ApprovalResult { }
    public class ApprovalGateStatus { }
    public class Alert { }
}

namespace Orion.Common.Workflows.Requests
{
    public class ReplayWorkflowRequest { }
    public class RewindWorkflowRequest { }
    public class WorkflowStateSnapshotRequest { }
}

namespace Orion.Common.Workflows.Responses
{
    public class WorkflowHistoryResponse { }
    public class WorkflowExecutionTraceResponse { }
    public class WorkflowReplayResponse { }
    public class WorkflowStateSnapshotResponse { }
    public class WorkflowTimelineResponse { }
    public class ExtendedWorkflowValidationResponse { }
    public class WorkflowDebugInfoResponse { }
}

namespace Orion.Common.Workflows.WorkflowExecution
{
    /// <summary>
    /// ParallelBranchStep, ConditionalBranchStep, LoopStep and TaskStep do not derive from
    /// WorkflowStep, so none of them converts to it or to each other.
    /// </summary>
    public class WorkflowExecutionDefinition { }
    public class WorkflowStep { }
    public class ParallelBranchStep { }
    public class ConditionalBranchStep { }
    public class LoopStep { }
    public class TaskStep { }
    public class CompensationResult { }
    public class WorkflowExecutionState { }
}

namespace Orion.Common.Monitoring.DataObjects
{
    public class OrchestratorStats { }
}

namespace Orion.Common.RegionalCompliance.Requests
{
    public class ResidencyPreferencesRequest { }
    public class DataMigrationRequest { }
    public class AuditRequest { }
}

namespace Orion.Common.RegionalCompliance.Responses
{
    public class ComplianceStatusResponse { }
    public class DataMigrationResponse { }
    public class ComplianceAuditResponse { }
    public class RegionalDataDistribution { }
    public class ComplianceViolation { }
}

namespace Orion.Common.Biz.Events
{
    public class EventStream { }
}

namespace Orion.Common.Processes
{
    public class OrionProcess { }
    /// <summary>
    /// A plain class, not a List&lt;OrionProcess&gt;, so it holds no items and has no
    /// TotalRecordsCount, unlike the other Collection types.
    /// </summary>
    public class OrionProcessCollection { }
}

namespace Orion.Common.Processes.Enums
{
    /// <summary>
    /// Has no named members: its default is 0 and any int can still be cast to it, so a switch over
    /// it can only reach its default branch.
    /// </summary>
    public enum ProcessStatus { }
}

namespace Orion.Common.DeadLetterQueue.Requests
{
    public class BulkRetryRequest { }
    public class PurgeDLQRequest { }
}

namespace Orion.Common.DeadLetterQueue.Responses
{
    public class PagedDeadLetterJobResponse { }
    public class DeadLetterJobDetailsResponse { }
    public class BulkRetryResponse { }
    public class PurgeDLQResponse { }
    public class DLQStatistics { }
}

namespace Orion.Common.Queues.Requests
{
    public class PurgeQueueRequest { }
    public class ReprioritizeRequest { }
}

namespace Orion.Common.Queues.Responses
{
    public class QueueListResponse { }
    public class QueueStatsResponse { }
    public class QueueOperationResponse { }
    public class PurgeQueueResponse { }
    public class QueueJobsResponse { }
    public class ReprioritizeResponse { }
}

namespace Orion.Common.Workers
{
    public class WorkerRegistration { }
    public class WorkerInfo { }
    /// <summary>
    /// Empty like ProcessStatus, so only unnamed numeric values of it exist and no health state can
    /// be named in code.
    /// </summary>
    public enum WorkerHealthStatus { }
}

namespace Orion.Services.Workflows
{
    /// <summary>
    /// Declared under Orion.Services rather than Orion.Common, so code in Orion.Services.Workflows
    /// finds it without a using directive.
    /// </summary>
    public class CompensationHistory { }
}

namespace Orion.Services
{
    /// <summary>
    /// Sits in Orion.Services itself, so code in any namespace nested under it, such as
    /// Orion.Services.Billing, resolves it without a using directive.
    /// </summary>
    public class ApplicationQuotaUsage { }
}
