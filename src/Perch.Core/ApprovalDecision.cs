/*
 * Outcomes an approval can end with; only Allow and Deny count toward stats.
 */
namespace Perch.Core;

/// <summary>How an approval is resolved, carried back to the waiting agent.</summary>
public enum ApprovalDecision
{
    Allow,
    Deny,

    /// <summary>Step aside and let the agent answer in its own prompt, so the request can never wedge.</summary>
    Terminal,
}
