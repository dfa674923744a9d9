namespace SWCleanFix.Infrastructure.Uninstall;

/// <summary>卸载执行前可重复读取的官方安装管理器命令校验结果。</summary>
internal sealed record OfficialInstallationManagerCommandCheck(
    bool Applies,
    bool IsValid,
    string? DetectedVersion,
    string? InstalledXmlPath,
    string Reason,
    IReadOnlyList<string> Evidence)
{
    /// <summary>非官方安装管理器命令不需要本类执行的元数据门禁。</summary>
    public static OfficialInstallationManagerCommandCheck NotApplicable { get; } = new(
        false,
        false,
        null,
        null,
        string.Empty,
        Array.Empty<string>());
}
