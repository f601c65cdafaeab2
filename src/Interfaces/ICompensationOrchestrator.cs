/*
 * Contract for starting compensation of a workflow execution, reading its history, and asking
 * whether a definition has compensation states.
 */
using System.Threading.Tasks;
using OElite;

namespace Orion.Services.Interfaces;

public interface ICompensationOrchestrator
{
    Task TriggerCompensationAsync(DbObjectId workflowExecutionId, string reason);
    Task<bool> HasCompensationStatesAsync(DbObjectId workflowDefinitionId);
    Task<Orion.Services.Workflows.CompensationHistory> GetCompensationHistoryAsync(DbObjectId workflowExecutionId);
}
