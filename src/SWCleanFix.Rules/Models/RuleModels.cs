// SWCleanFix.Rules — Internal rule models
// Per-rule definitions for products, folders, processes, services, and protected zones

using System.Collections.Generic;

namespace SWCleanFix.Rules.Models;

/// <summary>Rule for matching installed products and defining cleanup actions.</summary>
internal sealed class ProductRule
{
    public string RuleId { get; set; } = string.Empty;
    public string Product { get; set; } = string.Empty;
    /// <summary>
    /// RuleId starts as an empty string rather than null, so a rule whose id is never set still
    /// holds a non-null value.
    /// </summary>
    public List<string> NamePatterns { get; set; } = new();
    /// <summary>
    /// Both pattern lists start as empty lists rather than null, so they can be iterated without a
    /// null check.
    /// </summary>
    public List<string> PublisherPatterns { get; set; } = new();
    /// <summary>
    /// Risk and action are plain strings, not enums; a product rule starts at "Low" with
    /// "RegularUninstall", while a folder rule starts at "Medium" with "Review".
    /// </summary>
    public string RiskLevel { get; set; } = "Low";
    public string RecommendedAction { get; set; } = "RegularUninstall";
    /// <summary>
    /// Both flags are false unless set.
    /// </summary>
    public bool IsShared { get; set; }
    public bool IsProtected { get; set; }
}

/// <summary>
/// Pairs an integer schema version, 0 unless set, with a rule list that starts empty; the process,
/// service and protected rule files have the same shape.
/// </summary>
internal sealed class FolderRuleFile
{
    public int SchemaVersion { get; set; }
    public List<FolderRule> Rules { get; set; } = new();
}

internal sealed class FolderRule
{
    public string RuleId { get; set; } = string.Empty;
    /// <summary>
    /// Product starts as "SOLIDWORKS" here and in process and service rules, whereas ProductRule
    /// starts empty.
    /// </summary>
    public string Product { get; set; } = "SOLIDWORKS";
    public string Path { get; set; } = string.Empty;
    public string RiskLevel { get; set; } = "Medium";
    public string RecommendedAction { get; set; } = "Review";
    public bool IsProtected { get; set; }
}

internal sealed class ProcessRuleFile
{
    public int SchemaVersion { get; set; }
    public List<ProcessRule> Rules { get; set; } = new();
}

internal sealed class ProcessRule
{
    public string RuleId { get; set; } = string.Empty;
    public string Product { get; set; } = "SOLIDWORKS";
    public string ExecutableName { get; set; } = string.Empty;
    /// <summary>
    /// Unlike the other bool flags, MayBlockInstall starts true unless set otherwise.
    /// </summary>
    public bool MayBlockInstall { get; set; } = true;
}

internal sealed class ServiceRuleFile
{
    public int SchemaVersion { get; set; }
    public List<ServiceRule> Rules { get; set; } = new();
}

internal sealed class ServiceRule
{
    public string RuleId { get; set; } = string.Empty;
    public string Product { get; set; } = "SOLIDWORKS";
    public List<string> NamePatterns { get; set; } = new();
    /// <summary>
    /// As in ProcessRule, this starts true while IsShared starts false.
    /// </summary>
    public bool MayBlockInstall { get; set; } = true;
    public bool IsShared { get; set; }
}

internal sealed class ProtectedRuleFile
{
    public int SchemaVersion { get; set; }
    public List<ProtectedRule> Rules { get; set; } = new();
}

internal sealed class ProtectedRule
{
    public string RuleId { get; set; } = string.Empty;
    public string DataType { get; set; } = string.Empty;
    public List<string> PathMarkers { get; set; } = new();
}
