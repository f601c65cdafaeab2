/*
 * Contract for approval gates in workflows. A gate is created with its approver ids, then approved
 * with optional comments or rejected with a required reason, and pending gates are listed per
 * user, 50 by default.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Orion.Common.Workflows;

namespace Orion.Services.Interfaces;

public interface IManualApprovalService
{
    Task<ApprovalGate> CreateApprovalGateAsync(string workflowId, string gateName, string[] approverIds);
    Task<ApprovalResult> ApproveAsync(string gateId, string approverId, string? comments = null);
    Task<ApprovalResult> RejectAsync(string gateId, string approverId, string reason);
    Task<List<ApprovalGate>> GetPendingApprovalsAsync(string userId, int limit = 50);
    Task<ApprovalGateStatus?> GetGateStatusAsync(string gateId);
}
