/*
 * Process exit codes: 0 for done, 1 for failed, 2 for refused.
 */
namespace ServiceMonitor.Core;

/// <summary>Process exit codes.</summary>
public static class ExitCodes
{
    public const int Done = 0;
    public const int Failed = 1;
    public const int Refused = 2;
}
