/*
 * Names a registry key to back up by hive, path and view, with its rule and risk level.
 */
using SWCleanFix.Core.Enums;

namespace SWCleanFix.Core.Models;

public sealed record RegistryBackupRequest(
    RegistryHiveTarget Hive,
    string KeyPath,
    RegistryViewTarget View,
    string RuleId,
    RiskLevel RiskLevel);
