/*
 * Immutable record holding the display strings for one scan result row.
 */
using System;

namespace SWCleanFix.Desktop.ViewModels;

public sealed record ResultRowViewModel(
    string Category,
    string Name,
    string Version,
    string Status,
    string Risk,
    string Recommendation,
    string Evidence);
