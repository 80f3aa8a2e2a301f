/*
 * A failure to connect or disconnect an agent, worded for the user.
 */
namespace Perch.Core;

/// <summary>An install failure whose message is shown to the user as it is.</summary>
public sealed class InstallException : Exception
{
    public InstallException(string message)
        : base(message)
    {
    }
}
