/*
 * Classifies workflow input; Unknown comes first, so it is zero and the default.
 */
namespace Orion.Services.WorkflowParsing;

public enum WorkflowInputType
{
    Unknown,
    NaturalLanguage,
    Dsl
}
