namespace SWCleanFix.Core.Inventory;

using System.Globalization;

/// <summary>
/// 从 SOLIDWORKS 文件版本号计算年份编号。
/// 规则：<c>起始年 = 主版本号 + 1992</c>。例如 <c>23.0 → 2015</c>；
/// 年份编号只由主版本决定，不可用于精确判断服务包或小版本。
/// 稳定版本产品的起始年不受 SP / Hotfix 影响。
/// <para>
/// 主版本必须完整、正整数且年份必须落在支持范围内（1995-2099）。
/// 缺失或异常主版本返回 <c>null</c>。
/// </para>
/// </summary>
public static class SolidWorksFileVersionMapper
{
    /// <summary>主版本到年份的固定偏移：<c>主版本 + 1992 = 起始年</c>。</summary>
    private const int VersionYearOffset = 1992;

    /// <summary>最早支持的年份（SOLIDWORKS 1995 首次发布）。</summary>
    private const int EarliestSupportedYear = 1995;

    /// <summary>最晚合理年份（留余量防止构造异常环境中的假阳性）。</summary>
    private const int LatestPlausibleYear = 2099;

    /// <summary>
    /// 从文件版本号（如 <c>"26.0.0.1234"</c>、<c>"23.4.0.5678"</c>、<c>"31.1.0.25"</c>）提取主版本后计算年份编号。
    /// 返回 <c>null</c> 表示输入无效、主版本缺失或计算结果超出支持范围。
    /// </summary>
    public static string? DetectYear(string? fileVersion)
    {
        if (string.IsNullOrWhiteSpace(fileVersion))
        {
            return null;
        }

        // The major version is the text before the first '.', ',', space or '-'. For example,
        // "23.4.0.5678" gives "23", and 23 + 1992 = 2015.
        var separator = fileVersion.IndexOfAny(['.', ',', ' ', '-']);
        var majorSegment = separator >= 0
            ? fileVersion[..separator].Trim()
            : fileVersion.Trim();

        // NumberStyles.None accepts digits only, so signs, decimals and values that overflow int
        // return null.
        if (!int.TryParse(majorSegment, NumberStyles.None, CultureInfo.InvariantCulture, out var majorVersion))
        {
            return null;
        }

        var year = majorVersion + VersionYearOffset;
        // Only majors 3 to 107 pass. For example, 2 gives 1994 and returns null.
        return year is >= EarliestSupportedYear and <= LatestPlausibleYear
            ? year.ToString(CultureInfo.InvariantCulture)
            : null;
    }
}
