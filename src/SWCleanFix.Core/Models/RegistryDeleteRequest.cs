/*
 * Immutable request that names a registry key by hive, path and view, along with rule ID and
 * target version strings.
 */
using SWCleanFix.Core.Enums;

namespace SWCleanFix.Core.Models;

public sealed record RegistryDeleteRequest(
    RegistryHiveTarget Hive,
    string KeyPath,
    RegistryViewTarget View,
    string RuleId,
    string TargetVersion);
