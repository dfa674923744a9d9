/*
 * Immutable record holding the display strings for one uninstall plan row, with its sequence
 * stored as text.
 */
using System;

namespace SWCleanFix.Desktop.ViewModels;

public sealed record UninstallPlanRowViewModel(
    string Sequence,
    string ProductName,
    string Version,
    string Role,
    string Ownership,
    string Disposition,
    string CommandSource,
    string CommandStatus,
    string Reason);
