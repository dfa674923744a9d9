/*
 * Picks the rule directory to use: the bundled folder when no package manifest exists, and the
 * package's Rules folder when verification passes. If the package is installed but fails
 * verification, the code falls back to the bundled folder and records the failure message as a
 * safety error.
 */
namespace SWCleanFix.Updater;

/// <summary>
/// 选择只读规则目录：外部规则包通过全部信任校验时使用它，否则使用随程序发布的规则。
/// 外部规则包存在但被拒绝时，原因进入 SafetyErrors，规则库因此保持不健康，修复能力保持禁用。
/// </summary>
public sealed class TrustedRuleDirectoryResolver
{
    private readonly RulePackageManager _packages;
    private readonly string _bundledDirectory;

    public TrustedRuleDirectoryResolver(RulePackageManager packages, string bundledDirectory)
    {
        _packages = packages;
        _bundledDirectory = bundledDirectory;
    }

    public RuleDirectorySelection Resolve()
    {
        if (!_packages.IsInstalled)
        {
            return new RuleDirectorySelection(_bundledDirectory, false, "未安装外部规则包，正在使用随程序发布的只读规则库。", []);
        }

        // Verification runs on every call, so a package changed on disk since the last check is
        // re-evaluated.
        var verification = _packages.VerifyInstalled();
        return verification.IsValid
            ? new RuleDirectorySelection(_packages.RulesDirectory, true, "正在使用已验证的外部规则包：" + verification.Message, [])
            : new RuleDirectorySelection(
                _bundledDirectory,
                false,
                "外部规则包未通过信任校验，已改用随程序发布的只读规则库，修复能力保持禁用：" + verification.Message,
                ["外部规则包未通过信任校验：" + verification.Message]);
    }
}
