/*
 * Constants for the agent version, embedded site address and local port.
 */
namespace PCGCAgent;

internal static class AgentConfig
{
    public const string Version = "0.1.5";
    public const string SiteUrl = "https://hardware-portal.example";
    public const int LocalPort = 47831;
}
