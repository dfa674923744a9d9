namespace SWCleanFix.Core.Models;

/// <summary>
/// Controls whether a local, explicitly authorized execution workflow may be created.
/// </summary>
public sealed class UninstallExecutionOptions
{
    /// <summary>
    /// Defaults to false, so execution stays off unless explicitly enabled.
    /// </summary>
    public bool Enabled { get; init; }

    /// <summary>
    /// Falls back to 15 minutes when not set.
    /// </summary>
    public TimeSpan MaximumPlanAge { get; init; } = TimeSpan.FromMinutes(15);
}
