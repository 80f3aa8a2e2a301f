/*
 * A permission request waiting for the user's answer, as SessionStore.RequestApproval queues it.
 */
namespace Perch.Core;

/// <summary>One pending approval: which session asked, and for what.</summary>
public sealed class ApprovalRequest
{
    public Guid Id { get; } = Guid.NewGuid();

    public string SessionKey { get; init; } = "";

    public AgentKind Agent { get; init; }

    public string Project { get; init; } = "";

    public string Tool { get; init; } = "";

    public string Detail { get; init; } = "";

    public bool IsDemo { get; init; }

    public DateTime CreatedAt { get; init; }
}
