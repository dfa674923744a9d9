namespace SWCleanFix.Core.Enums;

/// <summary>
/// Ten kinds of residual target, from files and registry keys to the MSI cache.
/// </summary>
public enum ResidualTargetKind
{
    File,
    Directory,
    RegistryKey,
    Service,
    Process,
    Shortcut,
    StartupItem,
    TemporaryFile,
    InstallationRecord,
    MsiCache
}
