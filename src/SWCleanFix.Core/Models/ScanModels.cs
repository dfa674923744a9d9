/*
 * Mutable scan records for machine state, installed products, files, registry entries, processes,
 * services, protected data and issues, collected under one ScanResult. Every member has a public
 * setter and every list starts empty, so a scanner can fill a result step by step. Most item types
 * repeat the same tags (related-product flags, protection flag, risk level, recommended action,
 * evidence list), so each source can be classified the same way. ScanResult also keeps a
 * per-module summary and an overall readiness value with its summary text.
 */
using SWCleanFix.Core.Enums;

namespace SWCleanFix.Core.Models;

public sealed class SystemSnapshot
{
    public string WindowsVersion { get; set; } = string.Empty;
    public string Architecture { get; set; } = string.Empty;
    public bool IsAdministrator { get; set; }
    public string CurrentUser { get; set; } = string.Empty;
    public string SystemDrive { get; set; } = string.Empty;
    public long AvailableDiskSpace { get; set; }
    public string SystemLanguage { get; set; } = string.Empty;
    public DateTimeOffset SystemStartedAt { get; set; }
    /// <summary>
    /// Nullable, so "not determined" stays apart from a firm false.
    /// </summary>
    public bool? IsVirtualMachine { get; set; }
    public bool RebootRequired { get; set; }
    /// <summary>
    /// Starts as an empty list, so reasons can be appended whether or not RebootRequired is set.
    /// </summary>
    public List<string> RebootReasons { get; set; } = new();
}

public sealed class InstalledProduct
{
    public string Id { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string? DisplayVersion { get; set; }
    public string? Publisher { get; set; }
    public string? ProductCode { get; set; }
    public string? InstallLocation { get; set; }
    public string? InstallSource { get; set; }
    public string? InstallDate { get; set; }
    public string? UninstallString { get; set; }
    public string? QuietUninstallString { get; set; }
    public string? ModifyPath { get; set; }
    /// <summary>
    /// Products and MSI entries share this type; this flag and the Windows Installer fields below
    /// (ProductCode, LocalPackage) record which kind a given entry is.
    /// </summary>
    public bool IsWindowsInstaller { get; set; }
    public long? EstimatedSizeKb { get; set; }
    public string? LocalPackage { get; set; }
    public string? RegistryKeyPath { get; set; }
    /// <summary>
    /// Hive, view and key path are kept as separate strings, so the source key can be named again
    /// without parsing a combined path.
    /// </summary>
    public string? RegistryHive { get; set; }
    public string? RegistryView { get; set; }
    public ProductInstallContext InstallContext { get; set; }
    public ProductState State { get; set; }
    public string? UserSid { get; set; }
    public string? DetectedSolidWorksVersion { get; set; }
    public string? DetectedProduct { get; set; }
    public bool IsSolidWorksRelated { get; set; }
    public bool IsDassaultRelated { get; set; }
    public bool IsSharedComponent { get; set; }
    /// <summary>
    /// Protection is a separate flag from the risk level and recommended action, so an item can be
    /// marked protected whatever rating it carries.
    /// </summary>
    public bool IsProtected { get; set; }
    public RiskLevel RiskLevel { get; set; }
    public RecommendedAction RecommendedAction { get; set; }
    public List<string> Evidence { get; set; } = new();
}

public sealed class FileSystemItem
{
    public string FullPath { get; set; } = string.Empty;
    public FileSystemItemType ItemType { get; set; }
    public bool Exists { get; set; }
    public long Size { get; set; }
    public int FileCount { get; set; }
    public int DirectoryCount { get; set; }
    public DateTimeOffset? CreatedAt { get; set; }
    public DateTimeOffset? ModifiedAt { get; set; }
    /// <summary>
    /// Defaults to the text "Unknown" rather than empty, so an item that was never probed still
    /// reads as a status.
    /// </summary>
    public string AccessStatus { get; set; } = "Unknown";
    public bool IsLocked { get; set; }
    public string? DetectedProduct { get; set; }
    public string? DetectedVersion { get; set; }
    public bool IsSolidWorksRelated { get; set; }
    public bool IsDassaultRelated { get; set; }
    public bool IsProtected { get; set; }
    public RiskLevel RiskLevel { get; set; }
    public RecommendedAction RecommendedAction { get; set; }
    public List<string> Evidence { get; set; } = new();
}

public sealed class RegistryItem
{
    public string Hive { get; set; } = string.Empty;
    public string View { get; set; } = string.Empty;
    public string KeyPath { get; set; } = string.Empty;
    public string? ValueName { get; set; }
    public string? ValueType { get; set; }
    /// <summary>
    /// Typed as object, so values of any registry type can be stored without conversion;
    /// IsValueRedacted marks entries whose data was withheld.
    /// </summary>
    public object? ValueData { get; set; }
    public bool IsValueRedacted { get; set; }
    public string? DetectedProduct { get; set; }
    public string? DetectedVersion { get; set; }
    public bool IsSolidWorksRelated { get; set; }
    public bool IsDassaultRelated { get; set; }
    public bool IsProtected { get; set; }
    public RiskLevel RiskLevel { get; set; }
    public RecommendedAction RecommendedAction { get; set; }
    public List<string> Evidence { get; set; } = new();
}

public sealed class ProcessItem
{
    public int ProcessId { get; set; }
    public string ProcessName { get; set; } = string.Empty;
    public string? ExecutablePath { get; set; }
    public string? FileVersion { get; set; }
    public string? Publisher { get; set; }
    public DateTimeOffset? StartedAt { get; set; }
    public string? Owner { get; set; }
    public string? DetectedProduct { get; set; }
    public string? DetectedVersion { get; set; }
    public bool IsSolidWorksRelated { get; set; }
    /// <summary>
    /// Marks processes that may block an install; services below carry the same flag.
    /// </summary>
    public bool MayBlockInstall { get; set; }
    public RiskLevel RiskLevel { get; set; }
    public List<string> Evidence { get; set; } = new();
}

public sealed class ServiceItem
{
    public string ServiceName { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    /// <summary>
    /// Status and StartType are free text that start as "Unknown", not enum values.
    /// </summary>
    public string Status { get; set; } = "Unknown";
    public string StartType { get; set; } = "Unknown";
    public string? ExecutablePath { get; set; }
    public string? ServiceAccount { get; set; }
    public string? DetectedProduct { get; set; }
    public string? DetectedVersion { get; set; }
    public bool IsSolidWorksRelated { get; set; }
    public bool IsShared { get; set; }
    public bool MayBlockInstall { get; set; }
    public RiskLevel RiskLevel { get; set; }
    public List<string> Evidence { get; set; } = new();
}

/// <summary>
/// Unlike the other item types, a new instance starts protected, rated Critical and set to
/// Preserve, so a caller that fills only the name and path still gets the protective defaults.
/// </summary>
public sealed class ProtectedDataItem
{
    public string Name { get; set; } = string.Empty;
    public string FullPath { get; set; } = string.Empty;
    public string DataType { get; set; } = string.Empty;
    public string? DetectedVersion { get; set; }
    public bool IsProtected { get; set; } = true;
    public RiskLevel RiskLevel { get; set; } = RiskLevel.Critical;
    public RecommendedAction RecommendedAction { get; set; } = RecommendedAction.Preserve;
    public List<string> Evidence { get; set; } = new();
}

public sealed class IssueItem
{
    /// <summary>
    /// Each new issue gets its own id when built: the "N" format gives 32 hex digits with no
    /// hyphens, for example "3f2504e04f8941d39a0c0305e82c3301".
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public IssueCategory Category { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string? Version { get; set; }
    public RiskLevel RiskLevel { get; set; }
    public RecommendedAction RecommendedAction { get; set; }
    public string Recommendation { get; set; } = string.Empty;
    public List<string> Evidence { get; set; } = new();
}

public sealed class ScanModuleSummary
{
    public string ModuleName { get; set; } = string.Empty;
    /// <summary>
    /// One summary per scan module, so ItemCount and Messages can be read per module rather than
    /// only for the whole scan.
    /// </summary>
    public ModuleExecutionStatus Status { get; set; }
    public int ItemCount { get; set; }
    public List<string> Messages { get; set; } = new();
}

public sealed class ScanResult
{
    public string ScanId { get; set; } = string.Empty;
    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset CompletedAt { get; set; }
    public string ApplicationVersion { get; set; } = string.Empty;
    public SystemSnapshot System { get; set; } = new();
    public List<InstalledProduct> Products { get; set; } = new();
    /// <summary>
    /// Same element type as Products, held in a separate list.
    /// </summary>
    public List<InstalledProduct> MsiProducts { get; set; } = new();
    public List<FileSystemItem> FileSystemItems { get; set; } = new();
    public List<RegistryItem> RegistryItems { get; set; } = new();
    public List<ProcessItem> Processes { get; set; } = new();
    public List<ServiceItem> Services { get; set; } = new();
    public List<ProtectedDataItem> ProtectedData { get; set; } = new();
    public List<IssueItem> Issues { get; set; } = new();
    public List<ScanModuleSummary> Modules { get; set; } = new();
    /// <summary>
    /// Starts as Unknown, so a result that was never assessed does not look ready; ReadinessSummary
    /// starts empty.
    /// </summary>
    public InstallationReadiness Readiness { get; set; } = InstallationReadiness.Unknown;
    public string ReadinessSummary { get; set; } = string.Empty;
}
