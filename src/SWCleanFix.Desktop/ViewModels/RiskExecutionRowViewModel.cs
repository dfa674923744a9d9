/*
 * Wraps one deep-repair review item as a bindable row. The identity and description fields are
 * copied once from the item, while selection, execution result and rollback status can change and
 * raise notifications. Selection starts enabled only when the item allows it. FreezeSelection
 * turns it off for good, and after that the IsSelected setter ignores every change.
 */
using System;
using SWCleanFix.Core.Models;

namespace SWCleanFix.Desktop.ViewModels;

public sealed class RiskExecutionRowViewModel : ViewModelBase
{
    private bool _isSelected;
    private bool _selectionEnabled;
    private string _executionResult = "未执行";
    private string _rollbackStatus = "未开始";

    public RiskExecutionRowViewModel(DeepRepairExecutionReviewItem item, Action<RiskExecutionRowViewModel>? selectionChanged = null)
    {
        CandidateId = item.CandidateId;
        RuleId = item.RuleId;
        Name = item.DisplayName;
        Target = item.Target;
        Action = item.Action;
        Risk = item.RiskLevel.ToString();
        BackupLocation = item.BackupLocation;
        Reason = item.Reason;
        CanSelect = item.CanSelect;
        // Initial enablement mirrors CanSelect, and only FreezeSelection changes it afterwards.
        _selectionEnabled = item.CanSelect;
        SelectionChanged = selectionChanged;
    }

    private Action<RiskExecutionRowViewModel>? SelectionChanged { get; }

    public string CandidateId { get; }

    public string RuleId { get; }

    public string Name { get; }

    public string Target { get; }

    public string Action { get; }

    public string Risk { get; }

    public string BackupLocation { get; }

    public string Reason { get; }

    public bool CanSelect { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Changes are dropped while selection is disabled. The owner callback fires only when
            // the value really changed, so setting the same value twice notifies the owner once.
            if (!_selectionEnabled || !SetProperty(ref _isSelected, value))
            {
                return;
            }

            SelectionChanged?.Invoke(this);
        }
    }

    public bool SelectionEnabled
    {
        get => _selectionEnabled;
        private set => SetProperty(ref _selectionEnabled, value);
    }

    public string ExecutionResult
    {
        get => _executionResult;
        set => SetProperty(ref _executionResult, value);
    }

    public string RollbackStatus
    {
        get => _rollbackStatus;
        set => SetProperty(ref _rollbackStatus, value);
    }

    /// <summary>
    /// Stops further selection changes but keeps the current IsSelected value as it is.
    /// </summary>
    public void FreezeSelection()
    {
        SelectionEnabled = false;
    }
}
