/*
 * Writes a scan result as a camel-case JSON file and a self-contained HTML page in a per-scan
 * folder, and copies the application log beside them when it can. GenerateAsync first masks
 * sensitive registry values in the result itself. It then picks the first writable root among the
 * preferred path, ProgramData and LocalAppData, and writes both files. The HTML builder emits
 * fixed markup sections and routes every scan-derived string through HTML encoding. A failed log
 * copy only produces a warning, while failures writing the JSON or HTML propagate to the caller.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using SWCleanFix.Core.Interfaces;
using SWCleanFix.Core.Models;
using SWCleanFix.Core.Security;
using SWCleanFix.Reporting.Logs;

namespace SWCleanFix.Reporting.Json;

/// <summary>
/// 本地报告服务：只写入报告文件，不写注册表、不改文件系统对象，也不联网。
/// 报告内置 HTML 编码，避免日志或扫描结果中的字符串影响页面结构。
/// </summary>
public sealed class JsonHtmlReportService : IReportService {
    /// <summary>
    /// Enums are written by name rather than number, and property names are camel-cased in indented
    /// output.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase, Converters = { new JsonStringEnumConverter() } };
    private readonly LogFileAccessor _logFile;
    private readonly ILogger<JsonHtmlReportService> _logger;

    public JsonHtmlReportService(LogFileAccessor logFile, ILogger<JsonHtmlReportService> logger) {
        _logFile = logFile;
        _logger = logger;
    }

    public async Task<ReportArtifacts> GenerateAsync(ScanResult result, string preferredRoot, CancellationToken cancellationToken) {
        ArgumentNullException.ThrowIfNull(result);
        // This must run before serialization because it mutates result.RegistryItems in place;
        // both outputs then see the masked values, and the caller's object stays changed
        // afterwards.
        SanitizeSensitiveRegistryValues(result);
        string root = ResolveWritableRoot(preferredRoot);
        // ScanId is used directly as the folder name, so a second run with the same id overwrites
        // the existing report and log copy.
        string dir = Path.Combine(root, result.ScanId);
        Directory.CreateDirectory(dir);
        string jsonPath = Path.Combine(dir, "scan-report.json");
        string htmlPath = Path.Combine(dir, "scan-report.html");
        // UTF8Encoding(false) writes no byte-order mark. A cancellation between the two writes can
        // leave the JSON file without its HTML companion.
        await File.WriteAllTextAsync(jsonPath, JsonSerializer.Serialize(result, JsonOptions), new UTF8Encoding(false), cancellationToken);
        await File.WriteAllTextAsync(htmlPath, BuildHtml(result), new UTF8Encoding(false), cancellationToken);
        string? copiedLog = null;
        try {
            // Only I/O and access errors are caught here; in that case the artifacts are still
            // returned, with a null log path.
            if (File.Exists(_logFile.Path)) {
                copiedLog = Path.Combine(dir, "application.log");
                File.Copy(_logFile.Path, copiedLog, true);
            }
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            _logger.LogWarning(ex, "Could not copy application log into report directory {Directory}", dir);
        }
        _logger.LogInformation("Generated scan report {ScanId} in {Directory}", result.ScanId, dir);
        return new ReportArtifacts(dir, jsonPath, htmlPath, copiedLog);
    }

    private static string ResolveWritableRoot(string preferredRoot) {
        // Candidates are tried in order, and blank ones are skipped; for example, an empty
        // preferredRoot falls straight through to ProgramData.
        foreach (string candidate in new[] {
            preferredRoot,
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SWCleanFix", "Reports"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SWCleanFix", "Reports")
        }.Where(path => !string.IsNullOrWhiteSpace(path))) {
            try {
                Directory.CreateDirectory(candidate);
                // The probe gets a random name and is opened with DeleteOnClose, so a successful
                // write test leaves no file behind.
                string probe = Path.Combine(candidate, $".write-{Guid.NewGuid():N}.tmp");
                using (File.Create(probe, 1, FileOptions.DeleteOnClose)) {
                }
                return candidate;
            } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) {
                // 继续使用下一个可写低权限目录。报告系统不会提升权限。
            }
        }
        // This is reached only when every non-blank candidate threw one of the caught exception
        // types.
        throw new UnauthorizedAccessException("ProgramData 和 LocalAppData 报告目录均不可写。");
    }

    /// <summary>
    /// Sections appear in a fixed order. The Readiness enum name doubles as a CSS class, and the
    /// classes Ready, Warning, Blocked and Unknown defined in the style block colour the status.
    /// </summary>
    private static string BuildHtml(ScanResult result) {
        var html = new StringBuilder();
        html.Append("<!doctype html>\n<html lang=\"zh-CN\">\n<head>\n<meta charset=\"utf-8\">\n<meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">\n<title>SWCleanFix 扫描报告</title>\n" +
            "<style>\nbody{font-family:\"Segoe UI\",\"Microsoft YaHei\",sans-serif;margin:0;background:#f4f6f8;color:#17202a}main{max-width:1180px;margin:28px auto;padding:0 22px}.card{background:#fff;border:1px solid #e1e6eb;border-radius:12px;padding:20px;margin:14px 0;box-shadow:0 2px 8px #0000000a}.summary{display:grid;grid-template-columns:repeat(auto-fit,minmax(170px,1fr));gap:12px}.metric{background:#f8fafc;border-radius:8px;padding:14px}.metric strong{display:block;font-size:26px;color:#155eef}.status{font-size:22px;font-weight:700}.Ready{color:#16803c}.Warning{color:#a15c00}.Blocked,.Unknown{color:#b42318}table{width:100%;border-collapse:collapse;font-size:13px}th,td{border-bottom:1px solid #e6e9ed;text-align:left;padding:9px;vertical-align:top}th{background:#f7f8fa;position:sticky;top:0}code{word-break:break-all}.muted{color:#667085}.scroll{overflow:auto;max-height:620px}ul{margin:6px 0;padding-left:20px}\n</style>\n</head><body><main>");
        html.Append($"<h1>SWCleanFix 只读扫描报告</h1><p class='muted'>任务 {E(result.ScanId)} · {E(result.CompletedAt.ToString("yyyy-MM-dd HH:mm:ss zzz"))}</p>");
        html.Append($"<section class='card'><div class='status {E(result.Readiness.ToString())}'>{E(result.Readiness.ToString())}</div><p>{E(result.ReadinessSummary)}</p></section>");

        html.Append("<section class='summary'>");
        Metric(html, "安装产品", result.Products.Count);
        Metric(html, "MSI 产品", result.MsiProducts.Count);
        // This metric counts only items whose Exists flag is true, whereas the other metrics count
        // every entry.
        Metric(html, "存在目录", result.FileSystemItems.Count(item => item.Exists));
        Metric(html, "注册表值", result.RegistryItems.Count);
        Metric(html, "相关进程", result.Processes.Count);
        Metric(html, "相关服务", result.Services.Count);
        Metric(html, "受保护数据", result.ProtectedData.Count);
        Metric(html, "风险与提示", result.Issues.Count);
        html.Append("</section>");

        html.Append("<section class='card'><h2>系统信息</h2><table>");
        Row(html, "Windows", result.System.WindowsVersion);
        Row(html, "架构", result.System.Architecture);
        Row(html, "当前用户", result.System.CurrentUser);
        Row(html, "管理员权限", result.System.IsAdministrator ? "是" : "否");
        Row(html, "系统语言", result.System.SystemLanguage);
        Row(html, "系统盘可用空间", FormatBytes(result.System.AvailableDiskSpace));
        Row(html, "系统启动时间", result.System.SystemStartedAt.ToString("yyyy-MM-dd HH:mm:ss zzz"));
        // A null IsVirtualMachine is shown as Unknown rather than as an empty cell.
        Row(html, "虚拟机", result.System.IsVirtualMachine?.ToString() ?? "Unknown");
        Row(html, "待重启", result.System.RebootRequired ? "是" : "否");
        // Reasons are joined with a full-width semicolon; an empty list gives an empty cell.
        Row(html, "待重启原因", string.Join("；", result.System.RebootReasons));
        html.Append("</table></section>");

        AppendModules(html, result);
        AppendProducts(html, "已安装产品", result.Products);
        AppendProducts(html, "Windows Installer 产品", result.MsiProducts);
        AppendIssues(html, result);
        AppendFiles(html, result);
        AppendRegistry(html, result);
        AppendProcesses(html, result);
        AppendServices(html, result);
        AppendProtected(html, result);
        html.Append("<p class='muted'>本报告由 SWCleanFix 第一阶段只读扫描生成。报告不代表已执行清理或修复。</p></main></body></html>");
        return html.ToString();
    }

    private static void AppendModules(StringBuilder html, ScanResult result) {
        html.Append("<section class='card'><h2>扫描模块</h2><table><tr><th>模块</th><th>状态</th><th>数量</th><th>信息</th></tr>");
        // ItemCount is numeric, so it is inserted without encoding, while all text fields go
        // through E.
        foreach (var module in result.Modules) html.Append($"<tr><td>{E(module.ModuleName)}</td><td>{E(module.Status.ToString())}</td><td>{module.ItemCount}</td><td>{E(string.Join("；", module.Messages))}</td></tr>");
        html.Append("</table></section>");
    }

    private static void AppendProducts(StringBuilder html, string title, IEnumerable<InstalledProduct> products) {
        html.Append($"<section class='card'><h2>{E(title)}</h2><div class='scroll'><table><tr><th>名称</th><th>版本</th><th>ProductCode</th><th>状态</th><th>上下文</th><th>位置</th><th>判断</th></tr>");
        foreach (var item in products) html.Append($"<tr><td>{E(item.DisplayName)}</td><td>{E(item.DisplayVersion)}</td><td><code>{E(item.ProductCode)}</code></td><td>{E(item.State.ToString())}</td><td>{E(item.InstallContext.ToString())}</td><td><code>{E(item.InstallLocation)}</code></td><td>{E(string.Join("；", item.Evidence))}</td></tr>");
        html.Append("</table></div></section>");
    }

    private static void AppendIssues(StringBuilder html, ScanResult result) {
        html.Append("<section class='card'><h2>分析结果与推荐方案</h2><div class='scroll'><table><tr><th>分类</th><th>名称</th><th>版本</th><th>状态</th><th>风险</th><th>建议</th><th>依据</th></tr>");
        foreach (var issue in result.Issues) html.Append($"<tr><td>{E(issue.Category.ToString())}</td><td>{E(issue.Name)}</td><td>{E(issue.Version)}</td><td>{E(issue.Status)}</td><td>{E(issue.RiskLevel.ToString())}</td><td>{E(issue.Recommendation)}</td><td>{E(string.Join("；", issue.Evidence))}</td></tr>");
        html.Append("</table></div></section>");
    }

    private static void AppendFiles(StringBuilder html, ScanResult result) {
        html.Append("<section class='card'><h2>程序目录与用户目录</h2><div class='scroll'><table><tr><th>路径</th><th>存在</th><th>大小</th><th>文件/目录</th><th>访问</th><th>版本</th><th>风险</th><th>保护</th></tr>");
        foreach (var item in result.FileSystemItems) html.Append($"<tr><td><code>{E(item.FullPath)}</code></td><td>{(item.Exists ? "是" : "否")}</td><td>{E(FormatBytes(item.Size))}</td><td>{item.FileCount}/{item.DirectoryCount}</td><td>{E(item.AccessStatus)}</td><td>{E(item.DetectedVersion)}</td><td>{E(item.RiskLevel.ToString())}</td><td>{(item.IsProtected ? "是" : "否")}</td></tr>");
        html.Append("</table></div></section>");
    }

    private static void AppendRegistry(StringBuilder html, ScanResult result) {
        html.Append("<section class='card'><h2>注册表</h2><div class='scroll'><table><tr><th>位置</th><th>值名</th><th>类型</th><th>值</th><th>版本</th><th>风险</th><th>保护</th></tr>");
        // The location cell combines hive, view and key path. A flagged value shows only the
        // redaction marker; otherwise FormatValue renders the data.
        foreach (var item in result.RegistryItems) html.Append($"<tr><td><code>{E(item.Hive)} ({E(item.View)})\\{E(item.KeyPath)}</code></td><td>{E(item.ValueName)}</td><td>{E(item.ValueType)}</td><td><code>{E(item.IsValueRedacted ? SensitiveDataPolicy.RedactedValue : FormatValue(item.ValueData))}</code></td><td>{E(item.DetectedVersion)}</td><td>{E(item.RiskLevel.ToString())}</td><td>{(item.IsProtected ? "是" : "否")}</td></tr>");
        html.Append("</table></div></section>");
    }

    private static void AppendProcesses(StringBuilder html, ScanResult result) {
        html.Append("<section class='card'><h2>进程</h2><table><tr><th>进程</th><th>PID</th><th>路径</th><th>版本</th><th>发布者</th><th>用户</th><th>阻塞</th></tr>");
        foreach (var item in result.Processes) html.Append($"<tr><td>{E(item.ProcessName)}</td><td>{item.ProcessId}</td><td><code>{E(item.ExecutablePath)}</code></td><td>{E(item.FileVersion)}</td><td>{E(item.Publisher)}</td><td>{E(item.Owner)}</td><td>{(item.MayBlockInstall ? "是" : "否")}</td></tr>");
        html.Append("</table></section>");
    }

    private static void AppendServices(StringBuilder html, ScanResult result) {
        html.Append("<section class='card'><h2>服务</h2><table><tr><th>服务</th><th>状态</th><th>启动类型</th><th>路径</th><th>产品</th><th>共享</th><th>阻塞</th></tr>");
        foreach (var item in result.Services) html.Append($"<tr><td>{E(item.DisplayName)}<br><span class='muted'>{E(item.ServiceName)}</span></td><td>{E(item.Status)}</td><td>{E(item.StartType)}</td><td><code>{E(item.ExecutablePath)}</code></td><td>{E(item.DetectedProduct)}</td><td>{(item.IsShared ? "是" : "否")}</td><td>{(item.MayBlockInstall ? "是" : "否")}</td></tr>");
        html.Append("</table></section>");
    }

    private static void AppendProtected(StringBuilder html, ScanResult result) {
        html.Append("<section class='card'><h2>Toolbox 与受保护用户数据</h2><table><tr><th>类型</th><th>路径</th><th>版本</th><th>风险</th><th>建议</th><th>依据</th></tr>");
        // The recommendation column is fixed text meaning "keep" for every protected item,
        // whatever its risk level.
        foreach (var item in result.ProtectedData) html.Append($"<tr><td>{E(item.DataType)}</td><td><code>{E(item.FullPath)}</code></td><td>{E(item.DetectedVersion)}</td><td>{E(item.RiskLevel.ToString())}</td><td>保留</td><td>{E(string.Join("；", item.Evidence))}</td></tr>");
        html.Append("</table></section>");
    }

    private static void Metric(StringBuilder html, string name, int value) => html.Append($"<div class='metric'><strong>{value}</strong>{E(name)}</div>");
    private static void Row(StringBuilder html, string name, string value) => html.Append($"<tr><th>{E(name)}</th><td>{E(value)}</td></tr>");
    /// <summary>
    /// Null becomes an empty string before encoding, so characters such as &lt;, &amp;, and quotes
    /// in scan data cannot alter the page structure or break the single-quoted class attributes.
    /// </summary>
    private static string E(string? value) => WebUtility.HtmlEncode(value ?? string.Empty);
    /// <summary>
    /// Multi-string values are joined with " | ". Binary values show only their length, for example
    /// byte[16], and anything else uses ToString.
    /// </summary>
    private static string FormatValue(object? value) => value switch {
        null => string.Empty,
        string[] values => string.Join(" | ", values),
        byte[] bytes => $"byte[{bytes.Length}]",
        _ => value.ToString() ?? string.Empty
    };

    /// <summary>
    /// Only items with a non-null ValueType are touched: one already flagged or matched by the
    /// policy on key path and value name is overwritten with the marker. The evidence note is added
    /// at most once, so repeated calls do not duplicate it.
    /// </summary>
    private static void SanitizeSensitiveRegistryValues(ScanResult result) {
        // 报告是可能被外发或留在工程站的文本产物，因此即使旧数据或其他来源
        // 直接构造了 ScanResult，也在此统一执行敏感值最终防线。
        foreach (RegistryItem item in result.RegistryItems.Where(item =>
                     item.ValueType is not null &&
                     (item.IsValueRedacted ||
                      SensitiveDataPolicy.ShouldRedactRegistryValue(item.KeyPath, item.ValueName)))) {
            item.ValueData = SensitiveDataPolicy.RedactedValue;
            item.IsValueRedacted = true;
            if (!item.Evidence.Contains(
                    "报告输出已应用敏感值脱敏",
                    StringComparer.Ordinal)) {
                item.Evidence.Add("报告输出已应用敏感值脱敏");
            }
        }
    }

    /// <summary>
    /// The value is divided by 1024 until it drops below 1024 or reaches TB; for example, 1536
    /// gives 1.5 KB, and 0 gives 0 B.
    /// </summary>
    private static string FormatBytes(long bytes) { string[] units = ["B", "KB", "MB", "GB", "TB"]; double value = bytes; int index = 0; while (value >= 1024 && index < units.Length - 1) { value /= 1024; index++; } return $"{value:0.##} {units[index]}"; }
}
