/*
 * Build constants: the agent version string and a collaboration switch fixed off.
 */
namespace Talritor.Bridge.Agent;

internal static class AgentBuild
{
    internal const string Version = "0.2.26";
    internal static bool Collaboration => false;
}
