/*
 * Runs the desktop main window. The view model scans the machine read-only, then walks the user
 * through uninstall planning and execution, residual planning, deep MSI repair review, rollback of
 * repair tasks, diagnostic export and localized support pages. Each workflow follows the same
 * order: a scan fills _scanResult, a generate or refresh step builds a plan with a fingerprint, a
 * lock or confirmation step fixes the choice, and an execute step checks that state again before
 * calling an injected orchestrator. Property setters call RaiseCanExecuteChanged on the commands
 * whose predicates read them. Every new scan clears the uninstall, residual and risk state, so
 * those steps must be redone.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Security.Principal;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System.Text.Json;
using System.Text;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using SWCleanFix.Core.DeepRepair;
using SWCleanFix.Core.Enums;
using SWCleanFix.Core.Inventory;
using SWCleanFix.Core.Interfaces;
using SWCleanFix.Core.Models;
using SWCleanFix.Core.Residual;
using SWCleanFix.Core.Uninstall;
using SWCleanFix.Desktop.Services;
using SWCleanFix.Infrastructure.Repair;
using SWCleanFix.Infrastructure.Uninstall;
using SWCleanFix.Reporting.Diagnostics;
using SWCleanFix.Updater;

namespace SWCleanFix.Desktop.ViewModels;

public sealed partial class MainViewModel : ViewModelBase
{
    private readonly IScanCoordinator _scanCoordinator;
    private readonly IReportService _reportService;
    private readonly IRuleProvider _rules;
    private readonly IRepairTaskManager _repairTaskManager;
    private readonly RepairStorageOptions _repairStorageOptions;
    private readonly RepairEvidenceInspector _repairEvidenceInspector;
    private readonly IFileQuarantineService _fileQuarantineService;
    private readonly IRegistryRollbackService _registryRollbackService;
    private readonly IUninstallPlanBuilder _uninstallPlanBuilder;
    private readonly IUninstallExecutionOrchestrator _uninstallExecutionOrchestrator;
    private readonly ResidualPlanBuilder _residualPlanBuilder;
    private readonly ResidualPlanFactory _residualPlanFactory;
    private readonly IResidualExecutionOrchestrator _residualExecutionOrchestrator;
    private readonly IMsiExecutionOrchestrator _msiExecutionOrchestrator;
    private readonly UpdatePreferencesStore _updatePreferencesStore;
    private readonly RuleDirectorySelection _ruleDirectorySelection;
    private readonly DiagnosticExportService _diagnosticExportService;
    private readonly DiagnosticCleanupService _diagnosticCleanupService;
    private readonly ProductExperienceService _productExperience;
    private readonly IConsumerDialogService _dialogs;
    private readonly UninstallProcessPreparationService _uninstallProcessPreparation;
    private readonly ISystemScanner _systemScanner;
    private readonly PendingConsumerActionService _pendingConsumerAction;
    private readonly WindowsRestartService _windowsRestart;
    private readonly SupportMatrixSnapshot _supportMatrix;
    private readonly ILogger<MainViewModel> _logger;
    /// <summary>
    /// Created fresh at the start of each scan and disposed and nulled in its finally block, so
    /// CancelScanCommand uses a null-conditional call and does nothing once the scan has ended.
    /// </summary>
    private CancellationTokenSource? _scanCancellation;
    /// <summary>
    /// Set to null at the start of every scan and assigned only when ScanAsync returns. A null
    /// value after StartScanAsync is how callers such as the resume and uninstall flows detect that
    /// the rescan was cancelled or failed.
    /// </summary>
    private ScanResult? _scanResult;
    private int _progress;
    private bool _isScanning;
    private string? _errorMessage;
    private string? _lastReportDirectory;
    private bool _isLoadingRepairRecords;
    private string? _selectedTargetVersion;
    private string? _selectedResidualTargetVersion;
    /// <summary>
    /// The plan produced by GenerateUninstallPlan. CanExecuteUninstallPlan reads it, and
    /// ResetUninstallExecutionState clears it whenever the selected version changes or a scan
    /// starts.
    /// </summary>
    private UninstallPlan? _uninstallPlan;
    private CancellationTokenSource? _uninstallCancellation;
    private bool _uninstallAcknowledged;
    private bool _isUninstallExecuting;
    /// <summary>
    /// The residual plan together with the scan data it was built from. Both the residual
    /// fingerprint and the required confirmation phrase are computed from this whole snapshot, not
    /// only from its Plan.
    /// </summary>
    private ResidualPlanSnapshot? _residualSnapshot;
    private CancellationTokenSource? _residualCancellation;
    private bool _residualAcknowledged;
    private bool _isResidualExecuting;
    /// <summary>
    /// Shared options for writing review package files and for reading uninstall task-state files.
    /// Enums are written and read as names rather than numbers, and output is indented, so the
    /// hashed source-scan.json depends on this exact formatting.
    /// </summary>
    private static readonly JsonSerializerOptions DeepRepairJsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private bool _riskAcknowledged;
    private bool _isRiskExecutionBusy;
    /// <summary>
    /// The risk review state moves through three stages: package and session are set by
    /// RefreshRiskExecutionReviewAsync, _riskLockedPlan by LockRiskExecutionPlan, and all of them
    /// are cleared together by ResetRiskExecutionReview. The package path is kept so execution can
    /// read the package again from disk.
    /// </summary>
    private DeepRepairExecutionReviewPackage? _riskReviewPackage;
    private DeepRepairExecutionReviewSession? _riskReviewSession;
    private DeepRepairExecutionPlan? _riskLockedPlan;
    private string? _riskReviewPackagePath;
    private bool _automaticUpdateChecksEnabled;
    private bool _includeDiagnosticReports;
    private bool _diagnosticCleanupAcknowledged;

    /// <summary>
    /// Continues an uninstall that was interrupted by a restart. It only acts when the stored
    /// action is exactly "Uninstall" (ordinal match). It then rescans, selects the stored version
    /// again and rebuilds the plan, but it does not execute anything; the user must still start the
    /// uninstall.
    /// </summary>
    public async Task ResumePendingConsumerActionAsync()
    {
        var pending = _pendingConsumerAction.Take();
        if (pending is null
            || !string.Equals(
                pending.Action,
                "Uninstall",
                StringComparison.Ordinal))
        {
            return;
        }

        StatusTitle = "正在恢复安全卸载";
        StatusMessage = "电脑已重新启动，正在自动重新扫描并恢复卸载准备。";
        // StartScanAsync clears TargetVersions and the current selection, so the version can only
        // be restored after the rescan has filled the list again.
        await StartScanAsync();
        if (_scanResult is null)
        {
            return;
        }

        // The version is matched case-insensitively, but the value actually selected is the string
        // from the fresh scan. For example, a stored "2022" selects the scanned "2022" entry, so
        // later ordinal fingerprint and confirmation text use the scanned spelling.
        var restored = TargetVersions.FirstOrDefault(item =>
            string.Equals(
                item,
                pending.TargetVersion,
                StringComparison.OrdinalIgnoreCase));
        if (restored is null)
        {
            // If the version is no longer found among installed or advertised products, the most
            // likely reason is that the uninstall finished before the restart, so the method only
            // reports this and stops.
            StatusMessage = $"重新扫描后未发现 SOLIDWORKS {pending.TargetVersion}，可能已经完成卸载。";
            return;
        }

        // The setter resets the uninstall state and clears the rows. It must run before
        // GenerateUninstallPlan, which reads SelectedTargetVersion and would otherwise refuse with
        // its "must select" status.
        SelectedTargetVersion = restored;
        GenerateUninstallPlan();
        CurrentPage = "UninstallPlan";
        UninstallPlanStatus = $"重启后已自动重新扫描并恢复 SOLIDWORKS {restored} 卸载准备，请确认后开始。";
    }

    /// <summary>
    /// Compared by string with the names in the Is*Visible properties. Any value not in that list
    /// shows no page at all.
    /// </summary>
    private string _currentPage = "Home";
    private string _statusTitle = "尚未扫描";
    private string _statusMessage = "点击“开始扫描”检查 SOLIDWORKS 安装状态。扫描只读取信息，不会修改电脑。";
    private string _currentModule = string.Empty;
    private string _repairRecordsStatus = "尚未读取本机修复记录。";
    private string _uninstallPlanStatus = "请先完成扫描并明确选择一个目标版本。";
    private string _residualPlanStatus = "请先完成扫描并选择需要检查的已卸载目标版本。";
    private string _residualExecutionStatus = "尚未读取阶段四执行报告。";
    private string _installationReadinessStatus = "尚未读取阶段五安装就绪报告。";
    private string _finalReadinessConclusion = "未生成";
    private string _finalReadinessSummary = "运行 P5-BATCH-05 后可在此读取最终诊断报告。";
    private string _finalReadinessDisclaimer = "安装就绪仅供诊断参考，不保证第三方安装程序一定成功。";
    private string _riskExecutionStatus = "尚未读取深度修复风险审阅包。";
    private string _riskConfirmationText = string.Empty;
    private string _riskRequiredConfirmation = "锁定计划后显示确认短语";
    private string _riskPlanFingerprint = "—";
    private RepairTaskRowViewModel? _selectedRepairTask;
    private bool _rollbackAcknowledged;
    private bool _isRollbackBusy;
    /// <summary>
    /// The default report location sits under the machine-wide application data folder. The setter
    /// is public, and a blank value is passed to report generation as null instead of as an empty
    /// path.
    /// </summary>
    private string _reportRoot = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "SWCleanFix",
        "Reports");
    private string _updatePreferencesStatus = "自动更新检查默认关闭。";
    private bool _includeDiagnosticLogs = true;
    private bool _includeCrashReports = true;
    private string _diagnosticScopeStatus = "尚未预览反馈包范围。不会自动上传任何内容。";
    private string _diagnosticActionStatus = "所有诊断数据默认仅保存在本机。";
    private string _productExperienceStatus = "按 F1 打开本地使用说明；所有文档均随程序安装。";
    /// <summary>
    /// Backing fields for the typed confirmation phrases and the plan fingerprints of the residual,
    /// rollback and uninstall flows. Each starts empty, so the matching *Text properties show their
    /// "generate a plan first" fallback until a plan exists.
    /// </summary>
    private string? _residualConfirmationText = string.Empty;
    private string? _residualRequiredConfirmation = string.Empty;
    private string? _residualPlanFingerprint = string.Empty;
    private string? _rollbackConfirmationText = string.Empty;
    private string? _uninstallConfirmationText = string.Empty;
    private string? _uninstallRequiredConfirmation = string.Empty;
    private string? _uninstallPlanFingerprint = string.Empty;

    /// <summary>
    /// Bound collections that are rebuilt in place by Clear and Add, never replaced, so the view
    /// keeps the same collection instance for the whole life of this view model.
    /// </summary>
    public ObservableCollection<ResultRowViewModel> ResultRows { get; } = new();
    public ObservableCollection<ScanModuleSummary> ModuleRows { get; } = new();
    public ObservableCollection<RepairTaskRowViewModel> RepairTaskRows { get; } = new();
    public ObservableCollection<RepairOperationRowViewModel> RepairOperationRows { get; } = new();
    public ObservableCollection<QuarantineRowViewModel> QuarantineRows { get; } = new();
    public ObservableCollection<string> TargetVersions { get; } = new();
    public ObservableCollection<UninstallPlanRowViewModel> UninstallPlanRows { get; } = new();
    public ObservableCollection<string> ResidualTargetVersions { get; } = new();
    public ObservableCollection<ResidualPlanRowViewModel> ResidualPlanRows { get; } = new();
    public ObservableCollection<ResidualExecutionRowViewModel> ResidualExecutionRows { get; } = new();
    public ObservableCollection<InstallationReadinessRowViewModel> InstallationReadinessRows { get; } = new();
    public ObservableCollection<RiskExecutionRowViewModel> RiskExecutionRows { get; } = new();
    public ObservableCollection<SupportScopeRowViewModel> SupportRows { get; } = new();

    /// <summary>
    /// Stores the injected services, reads the saved auto-update preference once, fills the support
    /// rows for the current language, and wires every command to its handler and can-execute
    /// predicate. Properties that raise RaiseCanExecuteChanged depend on these commands already
    /// existing.
    /// </summary>
    public MainViewModel(
        IScanCoordinator scanCoordinator,
        IReportService reportService,
        IRuleProvider rules,
        IRepairTaskManager repairTaskManager,
        RepairStorageOptions repairStorageOptions,
        RepairEvidenceInspector repairEvidenceInspector,
        IFileQuarantineService fileQuarantineService,
        IRegistryRollbackService registryRollbackService,
        IUninstallPlanBuilder uninstallPlanBuilder,
        IUninstallExecutionOrchestrator uninstallExecutionOrchestrator,
        ResidualPlanBuilder residualPlanBuilder,
        ResidualPlanFactory residualPlanFactory,
        IResidualExecutionOrchestrator residualExecutionOrchestrator,
        IMsiExecutionOrchestrator msiExecutionOrchestrator,
        UpdatePreferencesStore updatePreferencesStore,
        RuleDirectorySelection ruleDirectorySelection,
        DiagnosticExportService diagnosticExportService,
        DiagnosticCleanupService diagnosticCleanupService,
        ProductExperienceService productExperience,
        IConsumerDialogService dialogs,
        UninstallProcessPreparationService uninstallProcessPreparation,
        ISystemScanner systemScanner,
        PendingConsumerActionService pendingConsumerAction,
        WindowsRestartService windowsRestart,
        SupportMatrixSnapshot supportMatrix,
        ILogger<MainViewModel> logger)
    {
        _scanCoordinator = scanCoordinator;
        _reportService = reportService;
        _rules = rules;
        _repairTaskManager = repairTaskManager;
        _repairStorageOptions = repairStorageOptions;
        _repairEvidenceInspector = repairEvidenceInspector;
        _fileQuarantineService = fileQuarantineService;
        _registryRollbackService = registryRollbackService;
        _uninstallPlanBuilder = uninstallPlanBuilder;
        _uninstallExecutionOrchestrator = uninstallExecutionOrchestrator;
        _residualPlanBuilder = residualPlanBuilder;
        _residualPlanFactory = residualPlanFactory;
        _residualExecutionOrchestrator = residualExecutionOrchestrator;
        _msiExecutionOrchestrator = msiExecutionOrchestrator;
        _updatePreferencesStore = updatePreferencesStore;
        _ruleDirectorySelection = ruleDirectorySelection;
        _diagnosticExportService = diagnosticExportService;
        _diagnosticCleanupService = diagnosticCleanupService;
        _productExperience = productExperience;
        _dialogs = dialogs;
        _uninstallProcessPreparation = uninstallProcessPreparation;
        _systemScanner = systemScanner;
        _pendingConsumerAction = pendingConsumerAction;
        _windowsRestart = windowsRestart;
        _supportMatrix = supportMatrix;
        _logger = logger;
        // The preference is loaded only here. Later changes to the checkbox are written back only
        // through SaveUpdatePreferencesCommand.
        _automaticUpdateChecksEnabled =
            _updatePreferencesStore.Load().AutomaticUpdateChecksEnabled;
        RefreshSupportRows();
        // A null parameter from the view navigates to "Home". Any other object is turned into a
        // page name with ToString.
        NavigateCommand = new RelayCommand(parameter =>
            CurrentPage = parameter?.ToString() ?? "Home");
        // StartScanCommand is disabled while IsScanning is true, because the IsScanning setter
        // raises RaiseCanExecuteChanged on it. That prevents two scans from sharing or replacing
        // _scanCancellation.
        StartScanCommand = new AsyncRelayCommand(
            StartScanAsync,
            () => !IsScanning);
        // Cancelling only signals the token. StartScanAsync then sees the cancellation and clears
        // IsScanning in its finally block, which disables this command again.
        CancelScanCommand = new RelayCommand(
            _ => _scanCancellation?.Cancel(),
            _ => IsScanning);
        ViewResultsCommand = new RelayCommand(
            _ => CurrentPage = "Results",
            _ => HasScanResult);
        OpenReportCommand = new RelayCommand(
            _ => OpenReportDirectory(),
            _ => !string.IsNullOrWhiteSpace(LastReportDirectory));
        RefreshRepairRecordsCommand = new AsyncRelayCommand(
            RefreshRepairRecordsAsync,
            () => !IsLoadingRepairRecords);
        // Can-execute is CanRollbackRepairTask, which checks the selected task's state and the
        // _isRollbackBusy flag.
        RollbackRepairTaskCommand = new AsyncRelayCommand(
            RollbackRepairTaskAsync,
            CanRollbackRepairTask);
        // Generating a plan needs a scan result and an explicit version, and is blocked while a
        // scan or an uninstall is running. A scan would clear the version list halfway through,
        // and an uninstall rebuilds the plan itself.
        GenerateUninstallPlanCommand = new RelayCommand(
            _ => GenerateUninstallPlan(),
            _ => HasScanResult && !string.IsNullOrWhiteSpace(SelectedTargetVersion)
                && !IsScanning && !IsUninstallExecuting);
        // CanExecuteUninstallPlan only requires a Ready plan with execution items. The typed
        // confirmation is filled in by ExecuteUninstallPlanAsync itself after the dialog.
        ExecuteUninstallPlanCommand = new AsyncRelayCommand(
            ExecuteUninstallPlanAsync,
            CanExecuteUninstallPlan);
        CancelUninstallCommand = new RelayCommand(
            _ => _uninstallCancellation?.Cancel(),
            _ => IsUninstallExecuting);
        GenerateResidualPlanCommand = new RelayCommand(
            _ => GenerateResidualPlan(),
            _ => HasScanResult &&
                !string.IsNullOrWhiteSpace(SelectedResidualTargetVersion)
                && !IsScanning && !IsResidualExecuting);
        ExecuteResidualPlanCommand = new AsyncRelayCommand(
            ExecuteResidualPlanAsync,
            CanExecuteResidualPlan);
        CancelResidualExecutionCommand = new RelayCommand(
            _ => _residualCancellation?.Cancel(),
            _ => IsResidualExecuting);
        // The refresh commands that only read reports have no can-execute predicate; they can run
        // at any time and just rebuild their rows from files on disk.
        RefreshResidualExecutionCommand = new RelayCommand(_ => RefreshResidualExecutionReport());
        RefreshInstallationReadinessCommand = new RelayCommand(_ => RefreshInstallationReadinessReport());
        RefreshRiskExecutionCommand = new AsyncRelayCommand(RefreshRiskExecutionReviewAsync);
        // Locking and executing a deep repair plan are gated by separate predicates. Execution is
        // only possible after a lock has stored _riskLockedPlan.
        LockRiskExecutionPlanCommand = new RelayCommand(_ => LockRiskExecutionPlan(), _ => CanLockRiskExecutionPlan());
        ExecuteRiskExecutionPlanCommand = new AsyncRelayCommand(ExecuteRiskExecutionPlanAsync, CanExecuteRiskExecutionPlan);
        SaveUpdatePreferencesCommand = new RelayCommand(_ => SaveUpdatePreferences());
        PreviewDiagnosticScopeCommand = new RelayCommand(_ => PreviewDiagnosticScope());
        // Export is disabled when none of the three diagnostic categories is selected.
        // ClearLocalDiagnosticData is disabled until the user ticks the acknowledgement box.
        ExportDiagnosticBundleCommand = new RelayCommand(
            _ => ExportDiagnosticBundle(), _ => HasDiagnosticSelection);
        ClearLocalDiagnosticDataCommand = new RelayCommand(
            _ => ClearLocalDiagnosticData(), _ => DiagnosticCleanupAcknowledged);
        // Each document command passes a fixed content key to OpenProductContent, which resolves
        // it to a local file path through the product experience service.
        OpenUserGuideCommand = new RelayCommand(
            _ => OpenProductContent("USER-GUIDE"));
        OpenReleaseNotesCommand = new RelayCommand(
            _ => OpenProductContent("RELEASE-NOTES"));
        OpenPrivacyNoticeCommand = new RelayCommand(
            _ => OpenProductContent("PRIVACY"));
        OpenLicenseNoticeCommand = new RelayCommand(
            _ => OpenProductContent("LICENSE-NOTICE"));
        OpenFeedbackPageCommand = new RelayCommand(_ => CurrentPage = "Privacy");
    }

    public RelayCommand NavigateCommand { get; }
    public AsyncRelayCommand StartScanCommand { get; }
    public RelayCommand CancelScanCommand { get; }
    public RelayCommand ViewResultsCommand { get; }
    public RelayCommand OpenReportCommand { get; }
    public AsyncRelayCommand RefreshRepairRecordsCommand { get; }
    public AsyncRelayCommand RollbackRepairTaskCommand { get; }
    public RelayCommand GenerateUninstallPlanCommand { get; }
    public AsyncRelayCommand ExecuteUninstallPlanCommand { get; }
    public RelayCommand CancelUninstallCommand { get; }
    public RelayCommand GenerateResidualPlanCommand { get; }
    public AsyncRelayCommand ExecuteResidualPlanCommand { get; }
    public RelayCommand CancelResidualExecutionCommand { get; }
    public RelayCommand RefreshResidualExecutionCommand { get; }
    public RelayCommand RefreshInstallationReadinessCommand { get; }
    public AsyncRelayCommand RefreshRiskExecutionCommand { get; }
    public RelayCommand LockRiskExecutionPlanCommand { get; }
    public AsyncRelayCommand ExecuteRiskExecutionPlanCommand { get; }
    public RelayCommand SaveUpdatePreferencesCommand { get; }
    public RelayCommand PreviewDiagnosticScopeCommand { get; }
    public RelayCommand ExportDiagnosticBundleCommand { get; }
    public RelayCommand ClearLocalDiagnosticDataCommand { get; }
    public RelayCommand OpenUserGuideCommand { get; }
    public RelayCommand OpenReleaseNotesCommand { get; }
    public RelayCommand OpenPrivacyNoticeCommand { get; }
    public RelayCommand OpenLicenseNoticeCommand { get; }
    public RelayCommand OpenFeedbackPageCommand { get; }

    public string ApplicationVersion =>
        System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.1.0";

    public bool RulesHealthy => _rules.IsHealthy;

    /// <summary>
    /// In Chinese the message lists every validation error joined with full-width semicolons. The
    /// English text only states that validation failed, without listing the errors.
    /// </summary>
    public string RulesStatus => _rules.IsHealthy
        ? _productExperience.Text(
            "只读规则库已通过校验。",
            "The read-only rule library passed validation.")
        : _productExperience.Text(
            $"规则库存在问题：{string.Join("；", _rules.ValidationErrors)}。扫描结果可能不完整，所有后续修复能力必须保持禁用。",
            $"The rule library failed validation. Scan results may be incomplete and all repair capabilities remain disabled.");

    public string ProgramUpdateStatus =>
        _productExperience.Text(
            "程序更新与规则更新相互独立；程序升级只接受受信任清单和已签名安装包，不会由规则包替换程序。",
            "Program and rule updates are separate. Program upgrades require a trusted manifest and signed installer; a rule package cannot replace the program.");

    /// <summary>
    /// The English wording is built here from whether SafetyErrors is empty. The Chinese wording is
    /// taken directly from RuleDirectorySelection.Status.
    /// </summary>
    public string RuleUpdateStatus => _productExperience.IsEnglish
        ? _ruleDirectorySelection.SafetyErrors.Count == 0
            ? "The active read-only rule source passed its trust checks."
            : "The external rule package is not trusted. Bundled read-only rules are active and repairs remain disabled."
        : _ruleDirectorySelection.Status;

    public IReadOnlyList<LanguageOption> LanguageOptions => _productExperience.Languages;

    /// <summary>
    /// Reads and writes the language through the product experience service instead of a local
    /// field, so the current language lives in one place.
    /// </summary>
    public string SelectedLanguageCode
    {
        get => _productExperience.LanguageCode;
        set
        {
            // Setting the same code again returns early, which avoids saving the language again
            // and refreshing every localized string.
            if (string.Equals(value, _productExperience.LanguageCode, StringComparison.Ordinal))
            {
                return;
            }

            _productExperience.SetLanguage(value);
            OnPropertyChanged();
            // After the language changes, every localized computed property must be announced.
            // OnProductLanguageChanged does this and also rebuilds the support rows.
            OnProductLanguageChanged();
        }
    }

    public string AboutVersionText =>
        _productExperience.Text(
            $"完整功能版 V{ApplicationVersion}（未签名交付）",
            $"Full Feature Build V{ApplicationVersion} (Unsigned Delivery)");

    public string BackupRootText =>
        _productExperience.Text($"备份根：{BackupRoot}", $"Backup root: {BackupRoot}");

    public string QuarantineRootText =>
        _productExperience.Text($"隔离根：{QuarantineRoot}", $"Quarantine root: {QuarantineRoot}");

    public string RiskPlanFingerprintText =>
        _productExperience.Text($"计划指纹：{RiskPlanFingerprint}", $"Plan fingerprint: {RiskPlanFingerprint}");

    public string RiskRequiredConfirmationText =>
        _productExperience.Text(
            $"必须逐字输入：{RiskRequiredConfirmation}",
            $"Enter exactly: {RiskRequiredConfirmation}");

    public string LicenseStatus =>
        _productExperience.Text(
            "功能建设已完成；公开或商业分发授权仍待正式法律确认。",
            "Feature development is complete; public or commercial distribution still requires formal legal approval.");

    public string SupportPageTitle =>
        _productExperience.Text("支持范围与发布状态", "Support Scope and Release Status");

    public string SupportPageSummary =>
        _productExperience.Text(
            "范围来自随版本发布并经过校验的支持矩阵，不由界面写死。基础兼容不等于覆盖所有配置。",
            "Scope comes from the validated matrix shipped with this version, not hardcoded UI claims. Basic compatibility does not cover every configuration.");

    /// <summary>
    /// These values come from the loaded support matrix snapshot. The fingerprint is the matrix's
    /// SHA-256 as reported by the snapshot.
    /// </summary>
    public string SupportMatrixStatus => _productExperience.Text(
        $"矩阵状态：{_supportMatrix.Document.MatrixStatus}；公开发布：{_supportMatrix.Document.PublicReleaseDecision}；{_supportMatrix.Status}",
        $"Matrix: {_supportMatrix.Document.MatrixStatus}; public release: {_supportMatrix.Document.PublicReleaseDecision}; {_supportMatrix.Status}");

    public string SupportMatrixFingerprint => _productExperience.Text(
        $"矩阵 SHA256：{_supportMatrix.Fingerprint}",
        $"Matrix SHA256: {_supportMatrix.Fingerprint}");

    public string SupportReleaseBlockers => _productExperience.Text(
        $"尚未关闭的发布项：{string.Join("；", _supportMatrix.Document.ReleaseBlockers)}",
        $"Open release blockers: {string.Join("; ", _supportMatrix.Document.ReleaseBlockers)}");

    public string ProductExperienceStatus
    {
        get => _productExperienceStatus;
        private set => SetProperty(ref _productExperienceStatus, value);
    }

    /// <summary>
    /// The checkbox only changes this in-memory value. SaveUpdatePreferences writes it to disk and
    /// resets it to false if saving fails.
    /// </summary>
    public bool AutomaticUpdateChecksEnabled
    {
        get => _automaticUpdateChecksEnabled;
        set => SetProperty(ref _automaticUpdateChecksEnabled, value);
    }

    public string UpdatePreferencesStatus
    {
        get => _updatePreferencesStatus;
        private set => SetProperty(ref _updatePreferencesStatus, value);
    }

    /// <summary>
    /// All three diagnostic options go through SetDiagnosticSelection. Changing any of them updates
    /// HasDiagnosticSelection, the export command and the scope status.
    /// </summary>
    public bool IncludeDiagnosticLogs
    {
        get => _includeDiagnosticLogs;
        set => SetDiagnosticSelection(ref _includeDiagnosticLogs, value);
    }

    public bool IncludeDiagnosticReports
    {
        get => _includeDiagnosticReports;
        set => SetDiagnosticSelection(ref _includeDiagnosticReports, value);
    }

    public bool IncludeCrashReports
    {
        get => _includeCrashReports;
        set => SetDiagnosticSelection(ref _includeCrashReports, value);
    }

    /// <summary>
    /// True when at least one category is selected. With logs and crash reports on by default and
    /// reports off, export starts enabled.
    /// </summary>
    public bool HasDiagnosticSelection =>
        IncludeDiagnosticLogs || IncludeDiagnosticReports || IncludeCrashReports;

    /// <summary>
    /// The acknowledgement is the only gate on clearing local diagnostic data.
    /// ClearLocalDiagnosticData sets it back to false after each clear, so the user must confirm
    /// again.
    /// </summary>
    public bool DiagnosticCleanupAcknowledged
    {
        get => _diagnosticCleanupAcknowledged;
        set
        {
            if (!SetProperty(ref _diagnosticCleanupAcknowledged, value))
            {
                return;
            }

            ClearLocalDiagnosticDataCommand.RaiseCanExecuteChanged();
        }
    }

    public string DiagnosticScopeStatus
    {
        get => _diagnosticScopeStatus;
        private set => SetProperty(ref _diagnosticScopeStatus, value);
    }

    public string DiagnosticActionStatus
    {
        get => _diagnosticActionStatus;
        private set => SetProperty(ref _diagnosticActionStatus, value);
    }

    /// <summary>
    /// The visibility flags are computed from CurrentPage and have no fields of their own, so a
    /// real page change must announce all thirteen. An unchanged value returns early and announces
    /// nothing.
    /// </summary>
    public string CurrentPage
    {
        get => _currentPage;
        set
        {
            if (!SetProperty(ref _currentPage, value))
            {
                return;
            }

            OnPropertyChanged(nameof(IsHomeVisible));
            OnPropertyChanged(nameof(IsResultsVisible));
            OnPropertyChanged(nameof(IsRepairHistoryVisible));
            OnPropertyChanged(nameof(IsUninstallPlanVisible));
            OnPropertyChanged(nameof(IsResidualPlanVisible));
            OnPropertyChanged(nameof(IsInstallationReadinessVisible));
            OnPropertyChanged(nameof(IsRiskExecutionVisible));
            OnPropertyChanged(nameof(IsQuarantineVisible));
            OnPropertyChanged(nameof(IsSettingsVisible));
            OnPropertyChanged(nameof(IsPrivacyVisible));
            OnPropertyChanged(nameof(IsSupportVisible));
            OnPropertyChanged(nameof(IsHelpVisible));
            OnPropertyChanged(nameof(IsAboutVisible));
        }
    }

    /// <summary>
    /// Exactly one of these flags is true for a known page name, and all are false for an unknown
    /// one. The page names here must match the ones passed to navigation.
    /// </summary>
    public bool IsHomeVisible => CurrentPage == "Home";
    public bool IsResultsVisible => CurrentPage == "Results";
    public bool IsRepairHistoryVisible => CurrentPage == "RepairHistory";
    public bool IsUninstallPlanVisible => CurrentPage == "UninstallPlan";
    public bool IsResidualPlanVisible => CurrentPage == "ResidualPlan";
    public bool IsInstallationReadinessVisible => CurrentPage == "InstallationReadiness";
    public bool IsRiskExecutionVisible => CurrentPage == "RiskExecution";
    public bool IsQuarantineVisible => CurrentPage == "Quarantine";
    public bool IsSettingsVisible => CurrentPage == "Settings";
    public bool IsPrivacyVisible => CurrentPage == "Privacy";
    public bool IsSupportVisible => CurrentPage == "Support";
    public bool IsHelpVisible => CurrentPage == "Help";
    public bool IsAboutVisible => CurrentPage == "About";

    /// <summary>
    /// Only the refresh command reads this flag, so it is the only command that needs re-evaluation
    /// when the flag changes.
    /// </summary>
    public bool IsLoadingRepairRecords
    {
        get => _isLoadingRepairRecords;
        private set
        {
            if (!SetProperty(ref _isLoadingRepairRecords, value))
            {
                return;
            }

            RefreshRepairRecordsCommand.RaiseCanExecuteChanged();
        }
    }

    public string RepairRecordsStatus
    {
        get => _repairRecordsStatus;
        private set => SetProperty(ref _repairRecordsStatus, value);
    }

    /// <summary>
    /// Changing the version always drops the previous plan, fingerprint, confirmation and rows, so
    /// a plan built for one version can never be executed under another.
    /// </summary>
    public string? SelectedTargetVersion
    {
        get => _selectedTargetVersion;
        set
        {
            if (!SetProperty(ref _selectedTargetVersion, value))
            {
                return;
            }

            // This runs before the status and command updates so that CanExecuteUninstallPlan sees
            // a null plan immediately.
            ResetUninstallExecutionState();
            UninstallPlanRows.Clear();
            UninstallPlanStatus = string.IsNullOrWhiteSpace(value)
                ? "未选择目标版本，不会生成或执行任何卸载计划。"
                : $"已选择 SOLIDWORKS {value}；点击“生成卸载计划”进行保护边界核验。";

            GenerateUninstallPlanCommand.RaiseCanExecuteChanged();
        }
    }

    public string UninstallPlanStatus
    {
        get => _uninstallPlanStatus;
        private set => SetProperty(ref _uninstallPlanStatus, value);
    }

    /// <summary>
    /// Works like SelectedTargetVersion for the residual flow: a new value drops the residual
    /// snapshot, fingerprint and confirmation before the generate command is re-evaluated.
    /// </summary>
    public string? SelectedResidualTargetVersion
    {
        get => _selectedResidualTargetVersion;
        set
        {
            if (!SetProperty(ref _selectedResidualTargetVersion, value))
            {
                return;
            }

            ResetResidualExecutionState();
            ResidualPlanRows.Clear();
            ResidualPlanStatus = string.IsNullOrWhiteSpace(value)
                ? "未选择目标版本；不会生成或执行残留处理计划。"
                : $"已选择 SOLIDWORKS {value}；可生成残留计划并在明确确认后执行安全项。";
            GenerateResidualPlanCommand.RaiseCanExecuteChanged();
        }
    }

    public string ResidualPlanStatus
    {
        get => _residualPlanStatus;
        private set => SetProperty(ref _residualPlanStatus, value);
    }

    public string ResidualExecutionStatus
    {
        get => _residualExecutionStatus;
        private set => SetProperty(ref _residualExecutionStatus, value);
    }

    public string InstallationReadinessStatus
    {
        get => _installationReadinessStatus;
        private set => SetProperty(ref _installationReadinessStatus, value);
    }

    public string FinalReadinessConclusion
    {
        get => _finalReadinessConclusion;
        private set => SetProperty(ref _finalReadinessConclusion, value);
    }

    public string FinalReadinessSummary
    {
        get => _finalReadinessSummary;
        private set => SetProperty(ref _finalReadinessSummary, value);
    }

    public string FinalReadinessDisclaimer
    {
        get => _finalReadinessDisclaimer;
        private set => SetProperty(ref _finalReadinessDisclaimer, value);
    }

    public string RiskExecutionStatus
    {
        get => _riskExecutionStatus;
        private set => SetProperty(ref _riskExecutionStatus, value);
    }

    /// <summary>
    /// Typing in the confirmation box re-evaluates the execute command.
    /// ExecuteRiskExecutionPlanAsync also writes this property itself, and clears it again in its
    /// finally block.
    /// </summary>
    public string RiskConfirmationText
    {
        get => _riskConfirmationText;
        set
        {
            if (!SetProperty(ref _riskConfirmationText, value))
            {
                return;
            }

            ExecuteRiskExecutionPlanCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// The phrase comes from the locked plan and is shown through RiskRequiredConfirmationText. The
    /// placeholder is put back by ResetRiskExecutionReview.
    /// </summary>
    public string RiskRequiredConfirmation
    {
        get => _riskRequiredConfirmation;
        private set
        {
            if (!SetProperty(ref _riskRequiredConfirmation, value))
            {
                return;
            }

            OnPropertyChanged(nameof(RiskRequiredConfirmationText));
        }
    }

    public string RiskPlanFingerprint
    {
        get => _riskPlanFingerprint;
        private set
        {
            if (!SetProperty(ref _riskPlanFingerprint, value))
            {
                return;
            }

            OnPropertyChanged(nameof(RiskPlanFingerprintText));
        }
    }

    /// <summary>
    /// Cleared on reset, on lock and after execution, so an acknowledgement given for one plan does
    /// not carry over to the next.
    /// </summary>
    public bool RiskAcknowledged
    {
        get => _riskAcknowledged;
        set
        {
            if (!SetProperty(ref _riskAcknowledged, value))
            {
                return;
            }

            ExecuteRiskExecutionPlanCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// While busy, both lock and execute are disabled, so the plan cannot be re-locked or started
    /// twice during the awaited MSI execution.
    /// </summary>
    public bool IsRiskExecutionBusy
    {
        get => _isRiskExecutionBusy;
        private set
        {
            if (!SetProperty(ref _isRiskExecutionBusy, value))
            {
                return;
            }

            LockRiskExecutionPlanCommand.RaiseCanExecuteChanged();
            ExecuteRiskExecutionPlanCommand.RaiseCanExecuteChanged();
        }
    }

    public string BackupRoot => _repairStorageOptions.BackupRoot;

    public string QuarantineRoot => _repairStorageOptions.QuarantineRoot;

    public string StatusTitle
    {
        get => _statusTitle;
        private set => SetProperty(ref _statusTitle, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    public string CurrentModule
    {
        get => _currentModule;
        private set => SetProperty(ref _currentModule, value);
    }

    public int Progress
    {
        get => _progress;
        private set => SetProperty(ref _progress, value);
    }

    /// <summary>
    /// HasError is announced even when the value did not change. Views that bind to HasError
    /// therefore always re-read it after an assignment.
    /// </summary>
    public string? ErrorMessage
    {
        get => _errorMessage;
        private set
        {
            SetProperty(ref _errorMessage, value);
            OnPropertyChanged(nameof(HasError));
        }
    }

    public bool HasError => !string.IsNullOrWhiteSpace(ErrorMessage);

    /// <summary>
    /// Several plan and lock commands include !IsScanning in their predicates, so each change
    /// re-evaluates them. IsNotScanning is computed and needs its own notification.
    /// </summary>
    public bool IsScanning
    {
        get => _isScanning;
        private set
        {
            if (!SetProperty(ref _isScanning, value))
            {
                return;
            }

            StartScanCommand.RaiseCanExecuteChanged();
            CancelScanCommand.RaiseCanExecuteChanged();
            GenerateUninstallPlanCommand.RaiseCanExecuteChanged();
            GenerateResidualPlanCommand.RaiseCanExecuteChanged();
            LockRiskExecutionPlanCommand.RaiseCanExecuteChanged();
            ExecuteRiskExecutionPlanCommand.RaiseCanExecuteChanged();
            OnPropertyChanged(nameof(IsNotScanning));
        }
    }

    public bool IsNotScanning => !IsScanning;

    public bool HasScanResult => _scanResult is not null;

    /// <summary>
    /// When a scan exists, the elevation state recorded during that scan is used. Before any scan,
    /// the current process token is checked live.
    /// </summary>
    public bool IsAdministrator => _scanResult?.System.IsAdministrator ?? IsCurrentProcessAdministrator();

    public bool ShowPermissionNotice => !IsAdministrator;

    public string Readiness => _scanResult?.Readiness.ToString() ?? "未扫描";

    public string ReadinessSummary => _scanResult?.ReadinessSummary ?? string.Empty;

    /// <summary>
    /// Counts only entries in the raw Products list. ComponentCount below counts the merged
    /// inventory of Products and MsiProducts, so the two numbers can differ.
    /// </summary>
    public int ProductCount => _scanResult?.Products.Count(item =>
        item.IsSolidWorksRelated && item.State is ProductState.Installed or ProductState.Advertised) ?? 0;

    /// <summary>
    /// Uses the same merge as the result table and the target version list, keeping only
    /// SOLIDWORKS-related products that are installed or advertised.
    /// </summary>
    public int ComponentCount => _scanResult is null
        ? 0
        : ProductInventoryMerger.Merge(_scanResult.Products, _scanResult.MsiProducts)
            .Count(item => item.Product.IsSolidWorksRelated
                && item.Product.State is ProductState.Installed or ProductState.Advertised);

    /// <summary>
    /// Both residual counts are taken from scan issues by category, not from the file system or
    /// registry item lists.
    /// </summary>
    public int ResidualDirectoryCount =>
        _scanResult?.Issues.Count(item => item.Category == IssueCategory.FileSystemResidue) ?? 0;

    public int RegistryResidualCount =>
        _scanResult?.Issues.Count(item => item.Category == IssueCategory.RegistryResidue) ?? 0;

    public int ProtectedDataCount => _scanResult?.ProtectedData.Count ?? 0;

    public int RebootReasonCount => _scanResult?.System.RebootReasons.Count ?? 0;

    public string ReportRoot
    {
        get => _reportRoot;
        set => SetProperty(ref _reportRoot, value);
    }

    /// <summary>
    /// OpenReportCommand is enabled only while this holds a non-blank path. Each scan clears it
    /// first, so a failed report never points at an older directory.
    /// </summary>
    public string? LastReportDirectory
    {
        get => _lastReportDirectory;
        private set
        {
            if (!SetProperty(ref _lastReportDirectory, value))
            {
                return;
            }

            OpenReportCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Clears every downstream state, runs the scan coordinator, fills the result, version and
    /// residual lists, and then writes a report. Report failures are caught separately, so a
    /// finished scan is kept even if the report is cancelled or cannot be written.
    /// </summary>
    private async Task StartScanAsync()
    {
        // The reset runs before IsScanning is set so the UI never shows rows or plans from a
        // previous scan next to a scan in progress.
        ErrorMessage = null;
        LastReportDirectory = null;
        _scanResult = null;
        ResultRows.Clear();
        ModuleRows.Clear();
        TargetVersions.Clear();
        UninstallPlanRows.Clear();
        ResidualTargetVersions.Clear();
        ResidualPlanRows.Clear();
        ResetUninstallExecutionState();
        ResetResidualExecutionState();
        ResidualExecutionRows.Clear();
        InstallationReadinessRows.Clear();
        // Any risk review package was built from the old scan, so it is thrown away together with
        // the locked plan.
        ResetRiskExecutionReview("扫描状态已变化，请重新读取风险审阅包。");
        // The fields are set directly so the setters' plan resets and status text do not run here.
        // The two notifications below then update the bindings by hand.
        _selectedTargetVersion = null;
        _selectedResidualTargetVersion = null;
        OnPropertyChanged(nameof(SelectedTargetVersion));
        OnPropertyChanged(nameof(SelectedResidualTargetVersion));
        UninstallPlanStatus = "扫描进行中；尚未选择目标版本。";
        NotifyResultProperties();
        IsScanning = true;
        Progress = 0;
        StatusTitle = "正在扫描电脑";
        StatusMessage = "扫描模式只读取电脑信息，不执行卸载、删除、移动或系统修改。";

        // The token is shared by the scan and by report generation, so cancelling during report
        // generation hits the inner catch while keeping the scan result.
        _scanCancellation = new CancellationTokenSource();
        // Progress<T> runs its callback through the synchronization context captured here, so
        // updating Progress and CurrentModule happens on the UI thread.
        var progress = new Progress<ScanProgress>(value =>
        {
            Progress = value.Percentage;
            CurrentModule = value.Message;
        });

        try
        {
            _scanResult = await _scanCoordinator.ScanAsync(progress, _scanCancellation.Token);
            // The rows and version lists are built before the status changes to done, so "scan
            // complete" is never shown with empty tables.
            BuildResultRows(_scanResult);
            BuildTargetVersions(_scanResult);
            BuildResidualTargetVersions(_scanResult);
            NotifyResultProperties();
            StatusTitle = "扫描完成";
            StatusMessage = _scanResult.ReadinessSummary;
            CurrentModule = "正在生成本地扫描报告";

            try
            {
                // A blank ReportRoot is passed as null. Whatever location the report service
                // chooses is then recorded in LastReportDirectory.
                var artifacts = await _reportService.GenerateAsync(
                    _scanResult,
                    string.IsNullOrWhiteSpace(ReportRoot) ? null : ReportRoot,
                    _scanCancellation.Token);
                LastReportDirectory = artifacts.DirectoryPath;
                CurrentModule = $"报告已保存：{artifacts.DirectoryPath}";
            }
            catch (OperationCanceledException)
            {
                // Only report generation was cancelled; _scanResult stays set, so later flows
                // still treat the scan as successful.
                ErrorMessage = "扫描已完成，但报告生成被取消。扫描结果仍可在界面查看。";
                CurrentModule = string.Empty;
            }
            catch (Exception exception) when (
                exception is IOException
                || exception is UnauthorizedAccessException
                || exception is ArgumentException
                || exception is NotSupportedException)
            {
                // Only I/O, access, argument and unsupported-path errors are caught here. Any
                // other exception reaches the outer handler, which reports the whole scan as
                // failed even though _scanResult has already been assigned.
                ErrorMessage = $"扫描已完成，但报告生成失败：{exception.Message}";
                _logger.LogError(exception, "Report generation failed for scan {ScanId}", _scanResult.ScanId);
            }
        }
        catch (OperationCanceledException)
        {
            // A cancelled scan leaves _scanResult null. Callers that await StartScanAsync check
            // for that to stop their own flow.
            StatusTitle = "扫描已取消";
            StatusMessage = "未对电脑做任何修改。可以随时重新开始扫描。";
            CurrentModule = string.Empty;
            _logger.LogInformation("User cancelled the read-only scan");
        }
        catch (Exception exception)
        {
            // The exception type name is shown in front of the message, so the user sees for
            // example "IOException: ..." in the error banner.
            StatusTitle = "扫描失败";
            StatusMessage = "扫描过程中发生错误。未对电脑做任何修改。";
            ErrorMessage = $"{exception.GetType().Name}: {exception.Message}";
            _logger.LogError(exception, "Read-only scan failed");
        }
        finally
        {
            // Clearing IsScanning first re-enables the scan and plan commands. The token source is
            // then disposed and nulled so a later cancel does nothing.
            IsScanning = false;
            _scanCancellation.Dispose();
            _scanCancellation = null;
        }
    }

    /// <summary>
    /// Builds the flat result table from one scan. The rows appear in this order: modules, merged
    /// products, existing file system items, grouped registry keys, processes, services, protected
    /// data, a possible reboot row, and blocking MSI issues.
    /// </summary>
    private void BuildResultRows(ScanResult result)
    {
        ResultRows.Clear();
        ModuleRows.Clear();

        foreach (var module in result.Modules)
        {
            ModuleRows.Add(module);
        }

        // The merge joins the uninstall-registry products with the MSI products. Each merged entry
        // lists the sources it came from, joined with " + ".
        foreach (var item in ProductInventoryMerger.Merge(
            result.Products, result.MsiProducts))
        {
            var product = item.Product;
            var sources = string.Join(" + ", item.Sources);
            // Residual products are labelled as installer leftovers and Broken ones as abnormal
            // records. Any other state is shown as an installed product, and only
            // SOLIDWORKS-related ones are marked for regular uninstall.
            bool orphanedInstallation =
                product.State == ProductState.Residual;
            bool damagedInstallation = product.State is
                ProductState.Broken;
            AddRow(
                orphanedInstallation
                    ? "安装管理器残留"
                    : damagedInstallation
                        ? "异常安装记录"
                        : "已安装产品",
                product.DisplayName,
                product.DetectedSolidWorksVersion ?? product.DisplayVersion,
                $"{product.State} · {sources}",
                product.RiskLevel.ToString(),
                orphanedInstallation
                    ? "仅报告，主程序已卸载；保留并人工确认"
                    : damagedInstallation
                        ? "安装记录异常；仅报告并人工检查，不执行卸载"
                    : product.IsSolidWorksRelated
                        ? "后续阶段优先正规卸载"
                        : "其他 Dassault 软件，保留",
                item.Evidence.Append($"合并来源：{sources}"));
        }

        // Only paths that exist are listed. A path containing "AppData" in any letter case is
        // labelled as user configuration; any other is labelled as a program directory.
        foreach (var item in result.FileSystemItems.Where(item => item.Exists))
        {
            AddRow(
                item.FullPath.Contains("AppData", StringComparison.OrdinalIgnoreCase)
                    ? "用户配置"
                    : "程序目录",
                item.FullPath,
                item.DetectedVersion,
                item.AccessStatus,
                item.RiskLevel.ToString(),
                item.IsProtected ? "保留，不参与自动清理" : "当前仅扫描，后续需确认归属",
                item.Evidence);
        }

        // Registry values are grouped by hive, view and key path, ignoring case, so one row stands
        // for one key. For example, three values under the same key give one row whose status
        // reports 3 values.
        foreach (var group in result.RegistryItems.GroupBy(
            item => $"{item.Hive} ({item.View})\\{item.KeyPath}",
            StringComparer.OrdinalIgnoreCase))
        {
            // Version, risk, protection and evidence are taken from the first value of the group
            // only.
            var item = group.First();
            AddRow(
                "注册表",
                group.Key,
                item.DetectedVersion,
                $"读取到 {group.Count()} 个值",
                item.RiskLevel.ToString(),
                item.IsProtected ? "仅检测并保留" : "当前只读，不修改",
                item.Evidence);
        }

        foreach (var item in result.Processes)
        {
            AddRow("进程", $"{item.ProcessName} (PID {item.ProcessId})", item.DetectedVersion,
                "正在运行", item.RiskLevel.ToString(), "第一阶段不结束进程", item.Evidence);
        }

        foreach (var item in result.Services)
        {
            AddRow("服务", item.DisplayName, item.DetectedVersion, item.Status, item.RiskLevel.ToString(),
                item.IsShared ? "共享服务，默认保留" : "第一阶段不停止或修改服务", item.Evidence);
        }

        foreach (var item in result.ProtectedData)
        {
            AddRow(
                "Toolbox 与用户数据",
                item.FullPath,
                item.DetectedVersion,
                "受保护",
                item.RiskLevel.ToString(),
                "保留，不参与自动清理",
                item.Evidence);
        }

        // A pending reboot adds one Medium risk row, with the reboot reasons as its evidence.
        if (result.System.RebootRequired)
        {
            AddRow("系统状态", "系统存在待重启状态", null, "可能阻止安装",
                RiskLevel.Medium.ToString(),
                "保存工作并重启 Windows 后重新扫描", result.System.RebootReasons);
        }

        // Only MSI cache and missing install source issues are shown as blockers here. Other issue
        // categories appear through their own sections or not at all.
        foreach (var item in result.Issues.Where(item =>
                     item.Category is IssueCategory.MsiCacheResidual
                         or IssueCategory.InstallSourceMissing))
        {
            AddRow("安装阻塞项", item.Name, item.Version, item.Status, item.RiskLevel.ToString(),
                item.Recommendation, item.Evidence);
        }
    }

    /// <summary>
    /// Lists the distinct detected SOLIDWORKS versions of installed or advertised merged products,
    /// ignoring case, ordered descending as strings. For example "2020", "2024", "2022" become
    /// "2024", "2022", "2020".
    /// </summary>
    private void BuildTargetVersions(ScanResult result)
    {
        TargetVersions.Clear();

        foreach (var version in ProductInventoryMerger.Merge(
                result.Products, result.MsiProducts)
            .Select(item => item.Product)
            .Where(product => product.IsSolidWorksRelated
                && product.State is ProductState.Installed
                    or ProductState.Advertised
                && !string.IsNullOrWhiteSpace(
                    product.DetectedSolidWorksVersion))
            .Select(product => product.DetectedSolidWorksVersion!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(version => version, StringComparer.OrdinalIgnoreCase))
        {
            TargetVersions.Add(version);
        }

        // StartScanAsync has already nulled the field, so this usually changes nothing and the
        // setter's side effects do not run. The status line below is therefore set explicitly.
        SelectedTargetVersion = null;
        UninstallPlanStatus = TargetVersions.Count == 0
            ? "扫描结果中没有可选择的已安装 SOLIDWORKS 版本。"
            : $"发现 {TargetVersions.Count} 个可选版本。为防止误卸载，默认不选择。";
    }

    /// <summary>
    /// Builds an uninstall plan for the selected version from the merged inventory, fills the rows,
    /// and computes the fingerprint and the confirmation phrase. The phrase and acknowledgement are
    /// then cleared, so any earlier confirmation no longer applies.
    /// </summary>
    private void GenerateUninstallPlan()
    {
        if (_scanResult is null || string.IsNullOrWhiteSpace(SelectedTargetVersion))
        {
            UninstallPlanStatus = "必须先扫描并明确选择一个目标版本。";
            return;
        }

        // The builder receives every merged product, not only the target version. It decides
        // itself which products to include, preserve or skip.
        var mergedProducts = ProductInventoryMerger.Merge(
            _scanResult.Products, _scanResult.MsiProducts)
            .Select(item => item.Product)
            .ToArray();
        _uninstallPlan = _uninstallPlanBuilder.Build(new UninstallPlanRequest
        {
            TargetVersion = SelectedTargetVersion,
            Products = mergedProducts
        });
        var plan = _uninstallPlan;
        UninstallPlanRows.Clear();

        // Included items come first, ordered by sequence with 0 treated as unsequenced and put
        // last, then by name. For example, Include 2, Include 1 and Preserve 0 are shown as 1, 2,
        // then the preserved item.
        foreach (var item in plan.Items
            .OrderBy(item => item.Disposition == UninstallPlanDisposition.Include ? 0 : 1)
            .ThenBy(item => item.Sequence == 0 ? int.MaxValue : item.Sequence)
            .ThenBy(item => item.DisplayName, StringComparer.OrdinalIgnoreCase))
        {
            // A sequence of 0 is shown as "—". The reason column joins the item reason and the
            // command reason, and trims the result so a missing one leaves no stray space.
            UninstallPlanRows.Add(new UninstallPlanRowViewModel(
                item.Sequence > 0 ? item.Sequence.ToString() : "—",
                item.DisplayName,
                item.DetectedVersion ?? item.DisplayVersion ?? "—",
                item.Role.ToString(),
                item.Ownership.ToString(),
                item.Disposition switch
                {
                    UninstallPlanDisposition.Include => "将卸载",
                    UninstallPlanDisposition.Preserve => "保留",
                    UninstallPlanDisposition.ManualReview => "跳过",
                    _ => "不可处理"
                },
                item.Command.Source.ToString(),
                item.Command.ValidationStatus.ToString(),
                $"{item.Reason} {item.Command.Reason}".Trim()));
        }

        // These three counts feed the Ready summary. Items with any other disposition are not
        // counted in it.
        int uninstallCount = plan.Items.Count(item =>
            item.Disposition == UninstallPlanDisposition.Include);
        int preserveCount = plan.Items.Count(item =>
            item.Disposition == UninstallPlanDisposition.Preserve);
        int skipCount = plan.Items.Count(item =>
            item.Disposition == UninstallPlanDisposition.ManualReview);
        // When the plan is not Ready, its blocking reasons are joined. If there are none, a
        // default "no safe official uninstall item" reason is shown.
        UninstallPlanStatus = plan.Status == SWCleanFix.Core.Enums.UninstallPlanStatus.Ready
            ? $"准备完成：将卸载 {uninstallCount} 项，自动保留 {preserveCount} 项，安全跳过 {skipCount} 项。"
            : "暂时无法开始卸载："
                + $"{string.Join("；", plan.BlockingReasons.DefaultIfEmpty("没有可安全执行的官方卸载项"))}";
        // The fingerprint of this plan is stored and later compared in ExecuteUninstallPlanAsync,
        // to detect that a rescan produced different uninstall content.
        UninstallPlanFingerprint = SWCleanFix.Core.Uninstall.UninstallPlanFingerprint.Compute(plan);
        // The phrase embeds the plan's version, for example "UNINSTALL SOLIDWORKS 2022". A plan
        // without a version gets an empty phrase, which makes the fallback text ask the user to
        // generate a plan first.
        UninstallRequiredConfirmation = string.IsNullOrWhiteSpace(plan.TargetVersion)
            ? string.Empty
            : $"UNINSTALL SOLIDWORKS {plan.TargetVersion}";
        UninstallConfirmationText = string.Empty;
        UninstallAcknowledged = false;
        ExecuteUninstallPlanCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Collects the distinct versions of residual-related issues (file system, registry, protected
    /// data, shared and other Dassault categories), ignoring case and sorted descending. Issues
    /// without a version cannot be picked as a residual target.
    /// </summary>
    private void BuildResidualTargetVersions(ScanResult result)
    {
        ResidualTargetVersions.Clear();

        foreach (var version in result.Issues
            .Where(item => item.Category is IssueCategory.FileSystemResidue
                or IssueCategory.RegistryResidue or IssueCategory.ProtectedUserData
                or IssueCategory.SharedComponent or IssueCategory.OtherDassaultSoftware)
            .Select(item => item.Version)
            .Where(version => !string.IsNullOrWhiteSpace(version))
            .Select(version => version!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(version => version, StringComparer.OrdinalIgnoreCase))
        {
            ResidualTargetVersions.Add(version);
        }

        // As with the uninstall list, no version is preselected, so nothing can be planned until
        // the user chooses one.
        SelectedResidualTargetVersion = null;
        ResidualPlanStatus = ResidualTargetVersions.Count == 0
            ? "扫描结果中没有可归属到明确版本的残留候选项。"
            : $"发现 {ResidualTargetVersions.Count} 个可检查版本；默认不选择且不执行清理。";
    }

    /// <summary>
    /// Asks the residual plan factory for a snapshot of the current scan and the chosen version,
    /// fills the rows, and computes the fingerprint and confirmation phrase. Any earlier
    /// acknowledgement is then cleared.
    /// </summary>
    private void GenerateResidualPlan()
    {
        if (_scanResult is null || string.IsNullOrWhiteSpace(SelectedResidualTargetVersion))
        {
            ResidualPlanStatus = "必须先扫描并明确选择一个目标版本。";
            return;
        }

        string targetVersion = SelectedResidualTargetVersion;
        _residualSnapshot = _residualPlanFactory.Create(_scanResult, targetVersion);
        var plan = _residualSnapshot.Plan;
        ResidualPlanRows.Clear();

        // Rows are ordered by the numeric order of the disposition enum and then by display name,
        // using the default culture-sensitive string comparison.
        foreach (var item in plan.Items
            .OrderBy(value => value.Disposition)
            .ThenBy(value => value.DisplayName))
        {
            ResidualPlanRows.Add(new ResidualPlanRowViewModel(
                item.DisplayName,
                item.Target,
                item.Kind.ToString(),
                item.Classification.ToString(),
                item.RiskLevel.ToString(),
                item.Disposition.ToString(),
                item.SelectedByDefault ? "是" : "否",
                item.BackupRequired ? "需要" : "不需要",
                item.RollbackSupported ? "支持" : "不支持",
                string.IsNullOrWhiteSpace(item.RuleId) ? "缺失" : item.RuleId,
                string.Join("；", item.Evidence.Append(item.Reason))));
        }

        // "Safe" counts items selected by default, while "protected" counts Preserve items. An
        // item can be in neither group, so the two counts need not add up to the total.
        int safeCount = plan.Items.Count(item => item.SelectedByDefault);
        int protectedCount = plan.Items.Count(item =>
            item.Disposition == ResidualPlanDisposition.Preserve);
        ResidualPlanStatus = plan.Status == SWCleanFix.Core.Enums.ResidualPlanStatus.Ready
            ? $"准备完成：将安全处理 {safeCount} 项，自动保护 {protectedCount} 项。"
            : "当前没有可安全处理的残留项；已保护所有不确定内容。";
        // Both values come from the whole snapshot. The confirmation phrase is produced by the
        // residual execution orchestrator, so it matches what that orchestrator later checks.
        ResidualPlanFingerprint = SWCleanFix.Core.Residual.ResidualPlanFingerprint.Compute(_residualSnapshot);
        ResidualRequiredConfirmation = ResidualExecutionOrchestrator.RequiredConfirmation(_residualSnapshot);
        ResidualConfirmationText = string.Empty;
        ResidualAcknowledged = false;
        ExecuteResidualPlanCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Maps one scan issue to a residual candidate. The rule id is taken from evidence, the target
    /// kind and path check from the category, and several safety flags are set to fixed values.
    /// </summary>
    private static ResidualCandidate ToResidualCandidate(
        IssueItem issue,
        string targetVersion,
        bool installedTargetPresent)
    {
        // The rule id is the first evidence entry that is not blank, contains no whitespace and
        // contains a hyphen. For example ["matched path", "SW-R-01"] yields "SW-R-01"; if none
        // qualifies the id is empty and RuleMatched is false.
        string ruleId = issue.Evidence.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)
            && !value.Any(char.IsWhiteSpace)
            && value.Contains('-')) ?? string.Empty;
        // Registry residue becomes a registry key and shared components become MSI cache entries.
        // Every other category is treated as a directory.
        ResidualTargetKind kind = issue.Category switch
        {
            IssueCategory.RegistryResidue => ResidualTargetKind.RegistryKey,
            IssueCategory.SharedComponent => ResidualTargetKind.MsiCache,
            _ => ResidualTargetKind.Directory
        };
        // Registry targets only need to start with "HK" in any letter case. Every other kind must
        // be a fully qualified path, so a relative name such as "Data\\x" fails the boundary
        // check.
        bool pathValid = kind == ResidualTargetKind.RegistryKey
            ? issue.Name.StartsWith("HK", StringComparison.OrdinalIgnoreCase)
            : Path.IsPathFullyQualified(issue.Name);

        // Exact version evidence requires the issue version to equal the target, ignoring case. A
        // backup is required only for Medium risk, and exclusivity, backup capability and rollback
        // support are always set to true here.
        return new ResidualCandidate
        {
            Id = issue.Id,
            RuleId = ruleId,
            DisplayName = issue.Name,
            Target = issue.Name,
            Kind = kind,
            DetectedVersion = issue.Version,
            RiskLevel = issue.RiskLevel,
            RuleMatched = !string.IsNullOrWhiteSpace(ruleId),
            EvidenceComplete = issue.Evidence.Count > 0,
            HasExactTargetVersionEvidence = string.Equals(
                issue.Version, targetVersion, StringComparison.OrdinalIgnoreCase),
            IsExclusiveToTargetVersion = true,
            TargetProductPresent = installedTargetPresent,
            IsSharedComponent = issue.Category == IssueCategory.SharedComponent,
            IsProtectedData = issue.Category == IssueCategory.ProtectedUserData,
            IsOtherDassaultSoftware = issue.Category == IssueCategory.OtherDassaultSoftware,
            PathBoundaryValidated = pathValid,
            BackupRequired = issue.RiskLevel == RiskLevel.Medium,
            BackupCapabilityAvailable = true,
            RollbackSupported = true,
            Evidence = [.. issue.Evidence]
        };
    }

    /// <summary>
    /// Shows the most recently written residual execution report found anywhere under ReportRoot.
    /// The table is cleared first, so a missing or unreadable report leaves it empty.
    /// </summary>
    private void RefreshResidualExecutionReport()
    {
        ResidualExecutionRows.Clear();

        if (!Directory.Exists(ReportRoot))
        {
            ResidualExecutionStatus = "报告根目录不存在。";
            return;
        }

        try
        {
            // The search is recursive and takes the newest file by UTC last-write time, so an
            // older run in another subfolder is ignored.
            string? reportPath = Directory
                .EnumerateFiles(ReportRoot, "residual-execution-report.json",
                    SearchOption.AllDirectories)
                .Select(value => new FileInfo(value))
                .OrderByDescending(value => value.LastWriteTimeUtc)
                .FirstOrDefault()?.FullName;
            if (reportPath is null)
            {
                ResidualExecutionStatus = "未找到 residual-execution-report.json。";
                return;
            }

            var json = File.ReadAllText(reportPath);
            // Property names match case-insensitively and enums are read from their names,
            // matching how the report is written with string enums.
            var report = JsonSerializer.Deserialize<ResidualExecutionReport>(
                json,
                new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                    Converters = { new JsonStringEnumConverter() }
                });
            // JSON "null" deserializes to null. It is turned into InvalidDataException so the same
            // catch reports it.
            if (report is null)
            {
                throw new InvalidDataException("报告内容为空。");
            }

            foreach (var item in report.Items)
            {
                ResidualExecutionRows.Add(new ResidualExecutionRowViewModel(
                    item.DisplayName,
                    item.Target,
                    item.Outcome.ToString(),
                    item.RuleId,
                    item.OperationId ?? "—",
                    item.BackupEvidence ?? "—",
                    item.Detail));
            }

            // The summary puts the counters and the protected inventory check from the report into
            // one line.
            ResidualExecutionStatus =
                $"{report.Status}；成功 {report.Succeeded}，跳过 {report.Skipped}，失败 {report.Failed}，"
                + $"保护 {report.Protected}，待重启 {report.WaitingForReboot}；保护清单一致：{report.ProtectedInventoryUnchanged}。";
        }
        catch (Exception exception) when (
            exception is IOException || exception is UnauthorizedAccessException
                                      || exception is JsonException || exception is InvalidDataException)
        {
            ResidualExecutionStatus = $"读取执行报告失败：{exception.Message}";
        }
    }

    /// <summary>
    /// Writes the current checkbox value as the update preference. On an I/O or access error the
    /// checkbox is turned off, so the UI never shows automatic checks as enabled when that choice
    /// was not saved.
    /// </summary>
    private void SaveUpdatePreferences()
    {
        try
        {
            _updatePreferencesStore.Save(
                new UpdatePreferences
                {
                    AutomaticUpdateChecksEnabled = AutomaticUpdateChecksEnabled
                });
            UpdatePreferencesStatus = AutomaticUpdateChecksEnabled
                ? "已启用自动更新检查；下载和安装仍需通过独立验签与兼容性门禁。"
                : "已关闭自动更新检查；可继续使用当前程序和受信任规则。";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            UpdatePreferencesStatus = "保存失败，自动检查保持关闭：" + exception.Message;
            AutomaticUpdateChecksEnabled = false;
            _logger.LogWarning(exception, "Could not save update preferences");
        }
    }
    /// <summary>
    /// Asks the export service what the current selection would include under ReportRoot, and shows
    /// the summary, the size in KB and one bullet per exclusion. Nothing is written.
    /// </summary>
    private void PreviewDiagnosticScope()
    {
        try
        {
            DiagnosticScopePreview preview = _diagnosticExportService.Preview(
                CurrentDiagnosticSelection(), ReportRoot);
            // The size divides bytes by 1024 and formats with one decimal, so 1536 bytes shows as
            // 1.5 KB, with separators in the current culture.
            DiagnosticScopeStatus = preview.Summary + Environment.NewLine
                + $"原始文本总量约 {preview.SourceBytes / 1024d:N1} KB。" + Environment.NewLine
                + string.Join(Environment.NewLine, preview.Exclusions.Select(value => "• " + value));
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException or ArgumentException)
        {
            DiagnosticScopeStatus = "无法预览当前范围：" + exception.Message;
        }
    }

    /// <summary>
    /// Refreshes the preview first, so the user sees the current scope while the save dialog is
    /// open, and then exports only when the dialog returns true.
    /// </summary>
    private void ExportDiagnosticBundle()
    {
        PreviewDiagnosticScope();
        var dialog = new SaveFileDialog
        {
            Title = "导出脱敏诊断反馈包",
            Filter = "ZIP 压缩包 (*.zip)|*.zip",
            DefaultExt = ".zip",
            AddExtension = true,
            FileName = $"SWCleanFix-Diagnostics-{DateTime.Now:yyyyMMdd-HHmmss}.zip"
        };
        // ShowDialog returns null or false on cancel. Both are treated as a cancel with no export.
        bool? result = dialog.ShowDialog();
        if (result != true)
        {
            DiagnosticActionStatus = "已取消导出；没有上传或修改任何诊断数据。";
            return;
        }

        try
        {
            DiagnosticExportResult export = _diagnosticExportService.Export(
                dialog.FileName, CurrentDiagnosticSelection(), ReportRoot);
            DiagnosticActionStatus = export.Message + " 保存位置：" + export.ArchivePath;
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
        {
            DiagnosticActionStatus = "导出失败：" + exception.Message;
        }
    }

    /// <summary>
    /// Clears local diagnostic data through the cleanup service, resets the acknowledgement so the
    /// next clear needs a new confirmation, and re-runs the preview so the scope reflects the
    /// deleted files.
    /// </summary>
    private void ClearLocalDiagnosticData()
    {
        DiagnosticCleanupResult result = _diagnosticCleanupService.Clear();
        DiagnosticActionStatus = result.Message;
        DiagnosticCleanupAcknowledged = false;
        PreviewDiagnosticScope();
    }

    /// <summary>
    /// Captures the three checkboxes at call time. Preview and export each take their own snapshot,
    /// so a change between the two calls is honoured by the export.
    /// </summary>
    private DiagnosticExportSelection CurrentDiagnosticSelection() =>
        new(IncludeDiagnosticLogs, IncludeDiagnosticReports, IncludeCrashReports);

    /// <summary>
    /// CallerMemberName supplies the calling property's name, so each Include* setter raises its
    /// own change notification without passing a name.
    /// </summary>
    private void SetDiagnosticSelection(ref bool field, bool value,
        [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        // An unchanged value returns early, so the preview status text is only invalidated by a
        // real change.
        if (!SetProperty(ref field, value, propertyName))
        {
            return;
        }

        OnPropertyChanged(nameof(HasDiagnosticSelection));
        ExportDiagnosticBundleCommand.RaiseCanExecuteChanged();
        DiagnosticScopeStatus = "选择范围已变化，请重新预览。不会自动上传任何内容。";
    }

    /// <summary>
    /// Finds the newest installation readiness report under ReportRoot or the
    /// SWCleanFix-P5-Evidence folder in My Documents, and turns its stage dependencies, findings,
    /// candidate classifications, supported sources and protected items into one table.
    /// </summary>
    private void RefreshInstallationReadinessReport()
    {
        InstallationReadinessRows.Clear();
        try
        {
            string evidenceRoot = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "SWCleanFix-P5-Evidence");
            // Blank or missing roots are dropped, and duplicate roots are removed ignoring case,
            // so the same folder is not searched twice when ReportRoot points at the evidence
            // folder.
            string? reportPath = new[] { ReportRoot, evidenceRoot }
                .Where(value => !string.IsNullOrWhiteSpace(value) && Directory.Exists(value))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .SelectMany(root => Directory.EnumerateFiles(
                    root, "installation-readiness-report.json", SearchOption.AllDirectories))
                .Select(value => new FileInfo(value))
                .OrderByDescending(value => value.LastWriteTimeUtc)
                .FirstOrDefault()?.FullName;
            if (reportPath is null)
            {
                InstallationReadinessStatus = "未找到 installation-readiness-report.json。";
                FinalReadinessConclusion = "未生成";
                FinalReadinessSummary = "请先完成 P5-BATCH-05 验证。";
                return;
            }

            var report = JsonSerializer.Deserialize<InstallationReadinessFinalReport>(
                File.ReadAllText(reportPath),
                new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                    Converters = { new JsonStringEnumConverter() }
                });
            if (report is null)
            {
                throw new InvalidDataException("报告内容为空。");
            }

            // A completed stage shows a fixed note. A blocked stage shows every report blocker
            // joined together, not only the ones that belong to that stage.
            foreach (var stage in report.StageDependencies)
            {
                InstallationReadinessRows.Add(new InstallationReadinessRowViewModel(
                    "阶段依赖", stage.Key, stage.Value ? "Completed" : "Blocked",
                    "P5-STAGE-GATE", stage.Value ? "阶段依赖已完成。" : string.Join("；", report.Blockers),
                    stage.Value ? "保留验收证据。" : "完成对应阶段并重新生成报告。"));
            }
            foreach (var finding in report.Findings)
            {
                InstallationReadinessRows.Add(new InstallationReadinessRowViewModel(
                    "检查项", finding.Name, finding.Status.ToString(), finding.RuleId,
                    finding.Evidence, finding.Recommendation));
            }
            foreach (var candidate in report.CandidateClassifications)
            {
                InstallationReadinessRows.Add(new InstallationReadinessRowViewModel(
                    "候选分类", candidate.DisplayName,
                    candidate.Classification + " / " + candidate.Disposition,
                    candidate.RuleId, string.Join("；", candidate.Evidence),
                    "按照分类处置，不扩大目标版本边界。"));
            }
            foreach (string source in report.SupportedRepairSources)
            {
                InstallationReadinessRows.Add(new InstallationReadinessRowViewModel(
                    "支持来源", source, "Supported", "P5-MSI-SOURCE", source,
                    "只使用同机、同产品、同版本的官方支持来源。"));
            }
            foreach (var protectedItem in report.ProtectedItems)
            {
                InstallationReadinessRows.Add(new InstallationReadinessRowViewModel(
                    "保护项", protectedItem.Identity, "Preserved", "P5-PROTECT-INVENTORY",
                    protectedItem.Category + "；SHA256=" + protectedItem.Fingerprint,
                    "保留，不参与目标版本处理。"));
            }

            // The conclusion, summary and disclaimer come from the report. On a read error only
            // the status and the conclusion are overwritten, so the summary and disclaimer from an
            // earlier read stay visible.
            FinalReadinessConclusion = report.Conclusion.ToString();
            FinalReadinessSummary = report.Summary;
            FinalReadinessDisclaimer = report.Disclaimer;
            InstallationReadinessStatus =
                $"目标版本 {report.TargetVersion}；保护清单一致：{report.ProtectedInventoryUnchanged}；报告：{reportPath}";
        }
        catch (Exception exception) when (
            exception is IOException || exception is UnauthorizedAccessException
                                      || exception is JsonException || exception is InvalidDataException)
        {
            InstallationReadinessStatus = "读取安装就绪报告失败：" + exception.Message;
            FinalReadinessConclusion = "读取失败";
        }
    }

    /// <summary>
    /// Builds a new review package from the current scan, opens a review session bound to this
    /// machine name, and shows one selectable row per session item. Nothing is selected by default.
    /// </summary>
    private async Task RefreshRiskExecutionReviewAsync()
    {
        // Reset first, so a failure leaves no stale package, session or locked plan behind.
        ResetRiskExecutionReview("正在根据当前扫描生成风险审阅包……");

        try
        {
            (DeepRepairExecutionReviewPackage package, string packagePath) =
                await CreateCurrentRiskReviewPackageAsync();
            // The machine name is part of the session. ExecuteRiskExecutionPlanAsync builds its
            // verification session with the same name, so the fingerprints can only match on the
            // same machine.
            var session = new DeepRepairExecutionReviewSession(package, Environment.MachineName);
            _riskReviewPackage = package;
            _riskReviewSession = session;
            _riskReviewPackagePath = packagePath;

            foreach (var item in session.Items)
            {
                // Each row calls OnRiskSelectionChanged when its checkbox changes, so the
                // session's selection follows the rows.
                RiskExecutionRows.Add(new RiskExecutionRowViewModel(item, OnRiskSelectionChanged));
            }

            int selectable = RiskExecutionRows.Count(item => item.CanSelect);
            RiskExecutionStatus =
                $"已从当前扫描生成 SOLIDWORKS {package.RemediationRequest.TargetVersion} 风险审阅包；"
                + $"可选 {selectable} 项，当前选择 0 项。默认不选择，未锁定计划前不会执行。";
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException
                                      or InvalidDataException or JsonException
                                      or InvalidOperationException or ArgumentException)
        {
            RiskExecutionStatus = "读取风险审阅包失败：" + exception.Message;
        }
        finally
        {
            // In the finally block the lock command is re-evaluated whether the package was built
            // or not, because its predicate depends on the session.
            LockRiskExecutionPlanCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Copies one row's selection into the review session. If the session rejects the change (for
    /// example an unknown candidate id), its message becomes the status, and the lock command is
    /// re-evaluated either way.
    /// </summary>
    private void OnRiskSelectionChanged(RiskExecutionRowViewModel row)
    {
        if (_riskReviewSession is null)
        {
            return;
        }

        try
        {
            _riskReviewSession.SetSelected(row.CandidateId, row.IsSelected);
            RiskExecutionStatus =
                $"当前显式选择 {RiskExecutionRows.Count(item => item.IsSelected)} 项；锁定后不能再修改选择。";
        }
        catch (Exception exception) when (
            exception is InvalidOperationException or KeyNotFoundException)
        {
            RiskExecutionStatus = exception.Message;
        }

        LockRiskExecutionPlanCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Locking needs a session, no existing lock, no running execution, and at least one checked
    /// row.
    /// </summary>
    private bool CanLockRiskExecutionPlan()
    {
        return !IsRiskExecutionBusy
            && _riskReviewSession is not null
            && _riskLockedPlan is null
            && RiskExecutionRows.Any(item => item.IsSelected);
    }

    /// <summary>
    /// Fixes the current selection into an execution plan, freezes every row so the selection can
    /// no longer change, and shows the plan's confirmation phrase and fingerprint. The typed
    /// confirmation is cleared so it must match this plan.
    /// </summary>
    private void LockRiskExecutionPlan()
    {
        try
        {
            var session = _riskReviewSession
                ?? throw new InvalidOperationException("尚未读取风险审阅包。 ");
            // LockPlan decides which candidates end up in the plan and what the fingerprint is. A
            // failure leaves _riskLockedPlan null, so the lock can be tried again.
            _riskLockedPlan = session.LockPlan();
            foreach (var row in RiskExecutionRows)
            {
                row.FreezeSelection();
            }

            RiskRequiredConfirmation = _riskLockedPlan.RequiredConfirmation;
            RiskPlanFingerprint = _riskLockedPlan.Fingerprint;
            RiskConfirmationText = string.Empty;
            RiskAcknowledged = false;
            RiskExecutionStatus =
                $"已准备 {_riskLockedPlan.Items.Count} 个修复项目，可以开始安全修复。";
        }
        catch (Exception exception) when (
            exception is InvalidOperationException or ArgumentException)
        {
            RiskExecutionStatus = "锁定计划失败：" + exception.Message;
        }
        finally
        {
            LockRiskExecutionPlanCommand.RaiseCanExecuteChanged();
            ExecuteRiskExecutionPlanCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// The predicate does not read RiskAcknowledged or the typed phrase.
    /// ExecuteRiskExecutionPlanAsync fills both itself after the user agrees in the dialog.
    /// </summary>
    private bool CanExecuteRiskExecutionPlan()
    {
        return !IsRiskExecutionBusy
            && _riskLockedPlan is not null
            && _riskReviewSession is not null
            && _riskReviewPackage is not null
            && _scanResult is not null;
    }

    /// <summary>
    /// Runs the locked deep repair plan after a confirmation dialog. It re-reads the package from
    /// disk, applies the current runtime gates again, re-locks the same selection in a fresh
    /// session and compares fingerprints, checks that every backup location is unchanged and
    /// exists, and only then calls the MSI orchestrator.
    /// </summary>
    private async Task ExecuteRiskExecutionPlanAsync()
    {
        DeepRepairExecutionPlan? plan = _riskLockedPlan;
        if (plan is null)
        {
            return;
        }

        // Declining the dialog returns before any state changes, so the busy flag and confirmation
        // stay as they were.
        var confirmed = _dialogs.Confirm(
            "确认高级修复",
            $"将执行 {plan.Items.Count} 个已备份并通过安全检查的修复项目。\n\n"
            + "修复过程中如有任何项目失败，后续项目会停止执行并保留日志。\n\n"
            + "是否继续？",
            MessageBoxImage.Question);
        if (!confirmed)
        {
            RiskExecutionStatus = "已取消，未执行任何高级修复。";
            return;
        }

        // The required phrase and the acknowledgement are filled in automatically after the
        // dialog. The finally block clears them again whatever the outcome.
        RiskConfirmationText = plan.RequiredConfirmation;
        RiskAcknowledged = true;
        IsRiskExecutionBusy = true;

        try
        {
            var reviewSession = _riskReviewSession
                ?? throw new InvalidOperationException("风险审阅会话不存在。 ");
            // Reading the package from disk instead of using the cached _riskReviewPackage means
            // any change to the file since review changes the recomputed fingerprint.
            var currentPackage = DeserializeReviewPackage(
                _riskReviewPackagePath
                ?? throw new InvalidOperationException("风险审阅包路径不存在。 "));
            // Runtime conditions such as elevation, pending reboot and msiexec trust are evaluated
            // again now. A change since locking therefore shows up as a different fingerprint.
            currentPackage = currentPackage with
            {
                RemediationRequest = ApplyCurrentRuntimeGates(currentPackage.RemediationRequest)
            };
            // A separate session is used so the original reviewed session and its locked plan are
            // left unchanged by this check.
            var verificationSession = new DeepRepairExecutionReviewSession(
                currentPackage, Environment.MachineName);

            foreach (var selectedItem in plan.Items)
            {
                verificationSession.SetSelected(selectedItem.CandidateId, true);
            }

            // The same candidate ids are re-selected and locked. An ordinal fingerprint mismatch
            // means the package or the runtime gates changed, and execution stops with an
            // InvalidOperationException.
            var verifiedPlan = verificationSession.LockPlan();
            if (!string.Equals(verifiedPlan.Fingerprint, plan.Fingerprint, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("执行前风险审阅包或当前运行状态已变化，必须重新审阅并锁定计划。 ");
            }

            // For each checked row, the package backup path and the row's path are compared after
            // GetFullPath, ignoring case, so "C:\\A\\..\\B" and "c:\\b" count as the same
            // location.
            foreach (var selectedRow in RiskExecutionRows.Where(item => item.IsSelected))
            {
                string? packageBackup = currentPackage.BackupLocations
                    .GetValueOrDefault(selectedRow.CandidateId);
                if (string.IsNullOrWhiteSpace(packageBackup)
                    || !string.Equals(
                        Path.GetFullPath(packageBackup),
                        Path.GetFullPath(selectedRow.BackupLocation),
                        StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(
                        "备份位置在计划锁定后发生变化：" + selectedRow.CandidateId);
                }

                // Path.Exists accepts either a file or a directory. Candidate backups in this
                // class are directories.
                if (!Path.Exists(packageBackup))
                {
                    throw new InvalidOperationException(
                        "备份证据不存在，禁止执行：" + packageBackup);
                }
            }

            // The confirmation is created from the original review session, the one whose plan was
            // locked, with the text filled in above.
            var confirmation = reviewSession.CreateConfirmation(
                RiskAcknowledged, RiskConfirmationText);

            // Each run gets its own evidence folder, stamped with local time to the millisecond.
            // If ReportRoot is blank the temporary folder is used instead.
            string evidenceDirectory = Path.Combine(
                string.IsNullOrWhiteSpace(ReportRoot) ? Path.GetTempPath() : ReportRoot,
                "DeepRepairExecutions",
                $"P5-EXEC-{DateTime.Now:yyyyMMdd-HHmmss-fff}");

            RiskExecutionStatus = "正在执行二次门禁；只有授权通过后才会调用系统 msiexec.exe。";
            // The gate request carries the locked plan together with the current request, evidence
            // fingerprint and machine name, so the orchestrator can compare them again.
            // CancellationToken.None means this execution cannot be cancelled from the UI.
            var execution = await _msiExecutionOrchestrator.ExecuteAsync(new MsiExecutionOrchestrationRequest
            {
                GateRequest = new DeepRepairExecutionGateRequest
                {
                    Plan = plan,
                    Confirmation = confirmation,
                    CurrentRemediationRequest = currentPackage.RemediationRequest,
                    CurrentEvidenceFingerprint = currentPackage.EvidenceFingerprint,
                    CurrentMachineName = Environment.MachineName
                },
                EvidenceDirectory = evidenceDirectory
            }, CancellationToken.None);

            foreach (var row in RiskExecutionRows.Where(item => item.IsSelected))
            {
                // Single throws InvalidOperationException if a checked row has no plan item or
                // more than one. That exception is caught below and reported as blocked execution.
                var planned = plan.Items.Single(item => item.CandidateId == row.CandidateId);
                var operation = execution.Operations
                    .SingleOrDefault(item => item.OperationId == planned.OperationId);
                // When no operation exists for a planned item, the overall execution status is
                // shown instead, for example when a gate stopped the run before that item.
                row.ExecutionResult = operation is null
                    ? execution.Status.ToString()
                    : $"{operation.Assessment.Outcome}: {operation.Assessment.Message}";
                row.RollbackStatus = operation is null
                    ? "未开始"
                    : "未请求；MSI 操作无自动文件回滚";
            }

            // The status lists the final state, the number of operations recorded and the summary
            // log path, followed by any blockers.
            RiskExecutionStatus =
                $"执行终态：{execution.Status}；完成 {execution.Operations.Count} 项；证据：{execution.SummaryLogPath}"
                + (execution.Blockers.Count == 0 ? string.Empty
                    : "；阻止原因：" + string.Join("；", execution.Blockers));
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException
                                      or InvalidDataException or JsonException
                                      or InvalidOperationException or ArgumentException)
        {
            RiskExecutionStatus = "执行已阻止：" + exception.Message;
        }
        finally
        {
            // The acknowledgement and typed phrase are always cleared and the busy flag dropped,
            // so a second run needs a new dialog confirmation.
            RiskConfirmationText = string.Empty;
            RiskAcknowledged = false;
            IsRiskExecutionBusy = false;
        }
    }

    /// <summary>
    /// Copies the request and overwrites its gate fields from the current scan and process. Without
    /// a scan, CriticalScanComplete is false and RebootPending is true, so the gates stay closed.
    /// </summary>
    private MsiRemediationRequest ApplyCurrentRuntimeGates(MsiRemediationRequest source)
    {
        var scan = _scanResult;
        var request = source with { RuleLibraryHealthy = _rules.IsHealthy };
        // A scan counts as complete only when it has at least one module and every module reports
        // Success. An empty module list is not complete.
        request.CriticalScanComplete = scan is not null
            && scan.Modules.Count > 0
            && scan.Modules.All(item => item.Status == ModuleExecutionStatus.Success);
        request.RebootPending = scan?.System.RebootRequired ?? true;
        // Elevation is checked live on the process, not taken from the scan, so it reflects the
        // process that would run msiexec.
        request.IsAdministrator = IsCurrentProcessAdministrator();
        request.IsVirtualMachine = scan is not null && scan.System.IsVirtualMachine.GetValueOrDefault();
        // Approval is true on a virtual machine. On physical hardware it depends on
        // IsSupportedPhysicalDeepRepair for the target version.
        request.PhysicalMachineExecutionApproved =
            scan is not null && scan.System.IsVirtualMachine.GetValueOrDefault()
            || IsSupportedPhysicalDeepRepair(source.TargetVersion);
        request.MsiexecTrusted = IsSystemMsiexecTrusted();
        return request;
    }

    /// <summary>
    /// Treats the system msiexec.exe as trusted only if it exists, its version resource names a
    /// company containing "Microsoft", and AuthenticodeTrustVerifier reports it as trusted. A
    /// missing company name counts as empty and fails.
    /// </summary>
    private static bool IsSystemMsiexecTrusted()
    {
        string path = Path.Combine(Environment.SystemDirectory, "msiexec.exe");
        if (!File.Exists(path))
        {
            return false;
        }

        return (FileVersionInfo.GetVersionInfo(path).CompanyName ?? string.Empty)
                .Contains("Microsoft", StringComparison.OrdinalIgnoreCase)
            && AuthenticodeTrustVerifier.Verify(path).IsTrusted;
    }

    /// <summary>
    /// Reads the package with case-insensitive names and string enums. A JSON "null" becomes
    /// InvalidDataException, which the execute flow catches.
    /// </summary>
    private static DeepRepairExecutionReviewPackage DeserializeReviewPackage(string path)
    {
        string json = File.ReadAllText(path);
        var options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            Converters = { new JsonStringEnumConverter() }
        };
        return JsonSerializer.Deserialize<DeepRepairExecutionReviewPackage>(json, options)
            ?? throw new InvalidDataException("风险审阅包内容为空。 ");
    }

    /// <summary>
    /// Clears the risk rows, package, session, locked plan and confirmation, and puts back the
    /// placeholder phrase and fingerprint. Both risk commands are re-evaluated because their
    /// predicates read these fields.
    /// </summary>
    private void ResetRiskExecutionReview(string status)
    {
        RiskExecutionRows.Clear();
        _riskReviewPackage = null;
        _riskReviewSession = null;
        _riskLockedPlan = null;
        _riskReviewPackagePath = null;
        RiskAcknowledged = false;
        RiskConfirmationText = string.Empty;
        RiskRequiredConfirmation = "锁定计划后显示确认短语";
        RiskPlanFingerprint = "—";
        RiskExecutionStatus = status;
        LockRiskExecutionPlanCommand.RaiseCanExecuteChanged();
        ExecuteRiskExecutionPlanCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Adds one result row. A null version is shown as "—" and evidence entries are joined with
    /// full-width semicolons.
    /// </summary>
    private void AddRow(
        string category,
        string name,
        string? version,
        string status,
        string risk,
        string recommendation,
        IEnumerable<string> evidence)
    {
        ResultRows.Add(new ResultRowViewModel(
            category,
            name,
            version ?? "—",
            status,
            risk,
            recommendation,
            string.Join("；", evidence)));
    }

    /// <summary>
    /// These counters and flags are computed from _scanResult and raise no notifications of their
    /// own, so this must be called whenever _scanResult is assigned or cleared.
    /// </summary>
    private void NotifyResultProperties()
    {
        foreach (var property in new[]
        {
            nameof(HasScanResult),
            nameof(IsAdministrator),
            nameof(ShowPermissionNotice),
            nameof(Readiness),
            nameof(ReadinessSummary),
            nameof(ProductCount),
            nameof(ComponentCount),
            nameof(ResidualDirectoryCount),
            nameof(RegistryResidualCount),
            nameof(ProtectedDataCount),
            nameof(RebootReasonCount)
        })
        {
            OnPropertyChanged(property);
        }

        ViewResultsCommand.RaiseCanExecuteChanged();
        GenerateUninstallPlanCommand.RaiseCanExecuteChanged();
        GenerateResidualPlanCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Announces every localized computed property and rebuilds the support rows. Stored status
    /// strings that have language variants are then re-set in the new language.
    /// </summary>
    private void OnProductLanguageChanged()
    {
        OnPropertyChanged(nameof(AboutVersionText));
        OnPropertyChanged(nameof(BackupRootText));
        OnPropertyChanged(nameof(QuarantineRootText));
        OnPropertyChanged(nameof(RiskPlanFingerprintText));
        OnPropertyChanged(nameof(RiskRequiredConfirmationText));
        OnPropertyChanged(nameof(LicenseStatus));
        OnPropertyChanged(nameof(SupportPageTitle));
        OnPropertyChanged(nameof(SupportPageSummary));
        OnPropertyChanged(nameof(SupportMatrixStatus));
        OnPropertyChanged(nameof(SupportMatrixFingerprint));
        OnPropertyChanged(nameof(SupportReleaseBlockers));
        RefreshSupportRows();
        OnPropertyChanged(nameof(RulesStatus));
        OnPropertyChanged(nameof(ProgramUpdateStatus));
        OnPropertyChanged(nameof(RuleUpdateStatus));

        // The idle status is replaced only when no scan result exists and no scan is running, so a
        // finished scan's summary is not overwritten.
        if (_scanResult is null && !IsScanning)
        {
            StatusTitle = _productExperience.Text("尚未扫描", "Not scanned yet");
            StatusMessage = _productExperience.Text(
                "点击“开始扫描”检查 SOLIDWORKS 安装状态。扫描只读取信息，不会修改电脑。",
                "Select Start Scan to inspect SOLIDWORKS installation state. Scanning is read-only and does not modify the computer.");
        }

        UpdatePreferencesStatus = _productExperience.Text(
            AutomaticUpdateChecksEnabled
                ? "自动更新检查已启用。"
                : "自动更新检查默认关闭。",
            AutomaticUpdateChecksEnabled
                ? "Automatic update checks are enabled."
                : "Automatic update checks are off by default.");
        // The diagnostic statuses go back to their default wording instead of being translated, so
        // an earlier preview result must be generated again.
        DiagnosticScopeStatus = _productExperience.Text(
            "选择范围已变化，请重新预览。不会自动上传任何内容。",
            "The selection changed. Preview it again; nothing is uploaded automatically.");
        DiagnosticActionStatus = _productExperience.Text(
            "所有诊断数据默认仅保存在本机。",
            "All diagnostic data remains local by default.");
        ProductExperienceStatus = _productExperience.Text(
            "界面语言已切换为简体中文并保存。",
            "The interface language is now English and has been saved.");
    }

    /// <summary>
    /// Rebuilds one row per support matrix scope in the current language. Any classification other
    /// than the three known names is shown as unsupported.
    /// </summary>
    private void RefreshSupportRows()
    {
        SupportRows.Clear();
        foreach (SupportScope scope in _supportMatrix.Document.Scopes)
        {
            string classification = scope.Classification switch
            {
                "FullyTested" => _productExperience.Text("已完整测试", "Fully tested"),
                "BasicCompatibility" => _productExperience.Text("基础兼容", "Basic compatibility"),
                "Experimental" => _productExperience.Text("实验支持", "Experimental"),
                _ => _productExperience.Text("暂不支持", "Unsupported")
            };
            SupportRows.Add(new SupportScopeRowViewModel(
                scope.Category,
                _productExperience.IsEnglish ? scope.NameEn : scope.NameZh,
                classification,
                scope.ScopeRuleId,
                string.Join(", ", scope.EvidenceIds),
                _productExperience.IsEnglish ? scope.BoundaryEn : scope.BoundaryZh));
        }
    }

    /// <summary>
    /// Resolves a content key to a local file and opens it with the shell's default handler. A
    /// missing file throws FileNotFoundException, an IOException, which the same catch turns into
    /// the status message.
    /// </summary>
    private void OpenProductContent(string contentName)
    {
        try
        {
            string path = _productExperience.ResolveContentPath(contentName);
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("本地产品文档不存在。", path);
            }

            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            ProductExperienceStatus = _productExperience.Text(
                "已打开本地文档：" + Path.GetFileName(path),
                "Opened local document: " + Path.GetFileName(path));
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            ProductExperienceStatus = _productExperience.Text(
                "无法打开本地文档：" + exception.Message,
                "Could not open the local document: " + exception.Message);
        }
    }

    /// <summary>
    /// Opens the last report folder in Explorer. The folder is checked again here because it may
    /// have been deleted since the scan.
    /// </summary>
    private void OpenReportDirectory()
    {
        string? directory = LastReportDirectory;
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
        {
            ErrorMessage = "报告目录不存在或已被移动。";
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo("explorer.exe", directory)
            {
                UseShellExecute = true
            });
        }
        catch (Exception exception) when (
            exception is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            ErrorMessage = $"无法打开报告目录：{exception.Message}";
            _logger.LogWarning(exception, "Could not open report directory {Directory}", directory);
        }
    }

    /// <summary>
    /// Checks the Administrators role on the current token. A process run by an administrator
    /// without elevation has a filtered token and gets false.
    /// </summary>
    private static bool IsCurrentProcessAdministrator()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// Builds a deep repair review package on disk for one target version. It writes per-candidate
    /// evidence into backup folders, the full scan as source-scan.json, and the package itself; the
    /// package's evidence fingerprint is the SHA-256 of the written scan file.
    /// </summary>
    private async Task<(DeepRepairExecutionReviewPackage Package, string PackagePath)> CreateCurrentRiskReviewPackageAsync()
    {
        var scan = _scanResult
            ?? throw new InvalidOperationException("请先完成当前计算机扫描。");
        // Merges the MSI product list first and the registry product list second, then keeps only
        // the products.
        var merged = ProductInventoryMerger.Merge(
            scan.MsiProducts, scan.Products).Select(item => item.Product).ToArray();
        // Collects versions of SOLIDWORKS products in Broken or Residual state. These are only
        // used when no uninstall target is selected.
        string[] versions = merged
            .Where(item => item.IsSolidWorksRelated
                && item.State is ProductState.Broken or ProductState.Residual
                && !string.IsNullOrWhiteSpace(item.DetectedSolidWorksVersion))
            .Select(item => item.DetectedSolidWorksVersion!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // An explicit uninstall selection wins. Otherwise exactly one broken or residual version
        // is needed: ["2020"] picks "2020", while ["2020", "2022"] or none leads to the exception
        // below.
        string? targetVersion = !string.IsNullOrWhiteSpace(SelectedTargetVersion)
            ? SelectedTargetVersion
            : versions.Length == 1 ? versions[0] : null;
        if (string.IsNullOrWhiteSpace(targetVersion))
        {
            throw new InvalidOperationException(
                "检测到多个或没有明确版本；请先在“卸载计划”页选择目标版本。");
        }

        // Product codes whose regular uninstall started and failed for this version. They decide
        // below whether a Residual product is offered for uninstall.
        var uninstallFailedCodes = LoadFailedUninstallProductCodes(targetVersion);
        // Every SOLIDWORKS-related product of the target version becomes a candidate, whatever its
        // state. Intent and support flags are decided per product.
        var candidates = merged
            .Where(product => product.IsSolidWorksRelated
                && string.Equals(product.DetectedSolidWorksVersion, targetVersion,
                    StringComparison.OrdinalIgnoreCase))
            .Select(product => ToMsiRemediationCandidate(
                product, targetVersion, uninstallFailedCodes))
            .ToArray();
        if (candidates.Length == 0)
        {
            throw new InvalidOperationException(
                $"当前扫描没有 SOLIDWORKS {targetVersion} 的 MSI 诊断候选项。");
        }

        var tasks = await _repairTaskManager.ListAsync(CancellationToken.None);
        // The regular uninstall phase counts as done when no installed or advertised SOLIDWORKS
        // product of the target version remains in the merged inventory.
        bool regularUninstallCompleted = !merged.Any(item => item.IsSolidWorksRelated
            && string.Equals(item.DetectedSolidWorksVersion, targetVersion,
                StringComparison.OrdinalIgnoreCase)
            && item.State is ProductState.Installed or ProductState.Advertised);
        // The residual phase counts as done when a repair task finished, finished with warnings or
        // was rolled back and its description contains the version, or when the scan has no file
        // or registry residue issue whose version equals the target exactly.
        bool residualCleanupCompleted = tasks.Any(task => task.State is RepairTaskState.Completed
                or RepairTaskState.CompletedWithWarnings or RepairTaskState.RolledBack
            && task.Description.Contains(targetVersion, StringComparison.OrdinalIgnoreCase))
            || !scan.Issues.Any(item => item.Version == targetVersion
                && item.Category is IssueCategory.FileSystemResidue or IssueCategory.RegistryResidue);
        // The runtime gates are applied to the new request right away, so the stored package
        // records the gate state at review time and can later be compared with a fresh evaluation.
        var request = ApplyCurrentRuntimeGates(new MsiRemediationRequest
        {
            TargetVersion = targetVersion,
            Phase3Completed = regularUninstallCompleted,
            Phase4Completed = residualCleanupCompleted,
            Candidates = candidates
        });

        // The package folder is always under the machine-wide application data path, not under
        // ReportRoot, and is stamped with local time to the millisecond.
        string packageRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "SWCleanFix", "Reports", "DeepRepairReviews",
            $"P5-REVIEW-{DateTime.Now:yyyyMMdd-HHmmss-fff}");
        Directory.CreateDirectory(packageRoot);
        // Maps each candidate id to its backup folder with ordinal keys. Execution later checks
        // every checked row against this map.
        var backupLocations = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var candidate in candidates)
        {
            // The candidate id is cleaned with SanitizePathPart so a product code or id can be
            // used as one folder name.
            string candidateDirectory = Path.Combine(packageRoot, "Backups", SanitizePathPart(candidate.Id));
            Directory.CreateDirectory(candidateDirectory);
            await WriteDeepRepairJsonAsync(
                Path.Combine(candidateDirectory, "candidate-evidence.json"), candidate);
            backupLocations[candidate.Id] = candidateDirectory;
        }

        // The scan is written before it is hashed. The fingerprint covers the exact bytes written
        // with DeepRepairJsonOptions, as uppercase hexadecimal.
        string scanPath = Path.Combine(packageRoot, "source-scan.json");
        await WriteDeepRepairJsonAsync(scanPath, scan);
        string fingerprint = await HashFileAsync(scanPath);
        var package = new DeepRepairExecutionReviewPackage
        {
            CreatedAt = DateTimeOffset.Now,
            EvidenceFingerprint = fingerprint,
            SourceEvidenceDirectory = packageRoot,
            RemediationRequest = request,
            BackupLocations = backupLocations
        };
        // The package is written last so that the file on disk holds the final backup map and
        // fingerprint that execution re-reads.
        string packagePath = Path.Combine(packageRoot, "deep-repair-review-package.json");
        await WriteDeepRepairJsonAsync(packagePath, package);
        return (package, packagePath);
    }

    /// <summary>
    /// Turns one merged product into an MSI remediation candidate. It takes the rule id from the
    /// rule classification, validates the local MSI package, and chooses the intent from the
    /// product state and earlier uninstall failures.
    /// </summary>
    private MsiRemediationCandidate ToMsiRemediationCandidate(
        InstalledProduct product,
        string targetVersion,
        IReadOnlySet<string> uninstallFailedCodes)
    {
        // Only evidence starting with "SW-PRODUCT-" (ignoring case) counts as the rule id. Without
        // it, RuleMatched and EvidenceComplete are false.
        var classification = _rules.ClassifyProduct(product.DisplayName, product.Publisher, product.DisplayVersion);
        string ruleId = classification.Evidence.FirstOrDefault(value =>
            value.StartsWith("SW-PRODUCT-", StringComparison.OrdinalIgnoreCase)) ?? string.Empty;
        // The product code is uppercased so it matches the uppercased codes from
        // LoadFailedUninstallProductCodes and gives stable candidate ids.
        string? productCode = product.ProductCode?.ToUpperInvariant();
        bool localPackagePresent = !string.IsNullOrWhiteSpace(product.LocalPackage)
            && File.Exists(product.LocalPackage);
        // The local package is valid only if it exists, is a fully qualified path, has a ".msi"
        // extension in any case, and is not a reparse point such as a symbolic link.
        bool localPackageValidated = localPackagePresent
            && Path.IsPathFullyQualified(product.LocalPackage!)
            && string.Equals(Path.GetExtension(product.LocalPackage), ".msi", StringComparison.OrdinalIgnoreCase)
            && (File.GetAttributes(product.LocalPackage!) & FileAttributes.ReparsePoint) == 0;
        bool regularFailed = productCode is not null && uninstallFailedCodes.Contains(productCode);
        // Broken products get Repair. Residual products whose regular uninstall failed get
        // Uninstall. Everything else, including installed products, is diagnose-only.
        var intent = product.State == ProductState.Broken
            ? MsiRemediationIntent.Repair
            : product.State == ProductState.Residual && regularFailed
                ? MsiRemediationIntent.Uninstall
                : MsiRemediationIntent.DiagnoseOnly;

        // The id falls back to the product's own id when there is no product code.
        // ProductCodeValid uses Guid.TryParse, which accepts both braced and unbraced GUID forms.
        return new MsiRemediationCandidate
        {
            Id = string.IsNullOrWhiteSpace(productCode) ? product.Id : productCode,
            RuleId = ruleId,
            DisplayName = product.DisplayName,
            ProductCode = productCode,
            ProductCodeValid = Guid.TryParse(productCode, out _),
            DetectedVersion = product.DetectedSolidWorksVersion,
            HasExactTargetVersionEvidence = string.Equals(
                product.DetectedSolidWorksVersion, targetVersion, StringComparison.OrdinalIgnoreCase),
            InstallContext = product.InstallContext,
            UserSid = product.UserSid,
            InstallState = product.State,
            LocalPackagePath = product.LocalPackage,
            LocalPackagePresent = localPackagePresent,
            LocalPackageValidated = localPackageValidated,
            ProductRegistrationPresent = true,
            RepairSupported = product.State == ProductState.Broken,
            UninstallSupported = product.State is ProductState.Broken
                or ProductState.Residual,
            RegularUninstallAttempted = regularFailed,
            RegularUninstallFailed = regularFailed,
            Intent = intent,
            RuleMatched = !string.IsNullOrWhiteSpace(ruleId),
            EvidenceComplete = !string.IsNullOrWhiteSpace(productCode)
                && product.InstallContext != ProductInstallContext.Unknown
                && !string.IsNullOrWhiteSpace(ruleId),
            IsProtected = product.IsProtected,
            IsSharedComponent = product.IsSharedComponent,
            HasOtherVersionReference = false,
            IsOtherDassaultSoftware = product.IsDassaultRelated && !product.IsSolidWorksRelated,
            Evidence = [.. product.Evidence, $"RuleId={ruleId}"]
        };
    }

    /// <summary>
    /// Scans every task-state.json below the machine-wide UninstallExecutions reports folder. It
    /// returns the uppercased product codes of steps that started and failed in tasks that failed
    /// for this version; files that cannot be read or parsed are skipped.
    /// </summary>
    private static HashSet<string> LoadFailedUninstallProductCodes(string targetVersion)
    {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "SWCleanFix", "Reports", "UninstallExecutions");
        if (!Directory.Exists(root))
        {
            return result;
        }

        foreach (string path in Directory.EnumerateFiles(root, "task-state.json", SearchOption.AllDirectories))
        {
            try
            {
                var task = JsonSerializer.Deserialize<UninstallExecutionTask>(
                    File.ReadAllText(path), DeepRepairJsonOptions);
                // A task must have failed and match the version ignoring case. A null result from
                // deserialization is also skipped by the status check.
                if (task?.Status != UninstallExecutionTaskStatus.Failed
                    || !string.Equals(task.TargetVersion, targetVersion, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // A step counts only if its command was started, it failed, and it has a product
                // code. Steps that never ran do not mark the regular uninstall as failed.
                foreach (var step in task.Steps.Where(item =>
                    item.CommandWasStarted
                    && item.Status == UninstallExecutionStepStatus.Failed
                    && !string.IsNullOrWhiteSpace(item.ProductCode)))
                {
                    result.Add(step.ProductCode!.ToUpperInvariant());
                }
            }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException or JsonException)
            {
                // Ignore unrelated or incompatible historical records.
            }
        }

        return result;
    }

    /// <summary>
    /// Physical-machine deep repair is allowed only for target version "2020" (ordinal match), when
    /// the support matrix is valid and both the "windows-11-x64" and "solidworks-2020-sp05" scopes
    /// exist with a classification other than "Unsupported".
    /// </summary>
    private bool IsSupportedPhysicalDeepRepair(string? targetVersion)
    {
        return _supportMatrix.IsValid
            && string.Equals(targetVersion, "2020", StringComparison.Ordinal)
            && _supportMatrix.Document.Scopes.Any(scope =>
                scope.Id == "windows-11-x64" && scope.Classification != "Unsupported")
            && _supportMatrix.Document.Scopes.Any(scope => scope.Id == "solidworks-2020-sp05"
                && scope.Classification != "Unsupported");
    }
    /// <summary>
    /// Replaces each character not allowed in a file name with '_'. For example "A:B" becomes
    /// "A_B", while braces and hyphens in a product code stay as they are.
    /// </summary>
    private static string SanitizePathPart(string value) => string.Concat(
        value.Select(character => Path.GetInvalidFileNameChars().Contains(character) ? '_' : character));

    /// <summary>
    /// Streams the file through SHA-256 and returns uppercase hexadecimal, 64 characters for the
    /// 32-byte hash.
    /// </summary>
    private static async Task<string> HashFileAsync(string path)
    {
        await using var stream = File.OpenRead(path);
        byte[] hash = await SHA256.HashDataAsync(stream);
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// Writes UTF-8 without a byte order mark, so the hashed scan file starts directly with JSON.
    /// </summary>
    private static Task WriteDeepRepairJsonAsync<T>(string path, T value) =>
        File.WriteAllTextAsync(
            path,
            JsonSerializer.Serialize(value, DeepRepairJsonOptions),
            new UTF8Encoding(false));

    /// <summary>
    /// Each edit re-evaluates the residual execute command.
    /// </summary>
    public string? ResidualConfirmationText
    {
        get => _residualConfirmationText;
        set { if (SetProperty(ref _residualConfirmationText, value)) ExecuteResidualPlanCommand.RaiseCanExecuteChanged(); }
    }
    public string? ResidualRequiredConfirmation
    {
        get => _residualRequiredConfirmation;
        private set { if (SetProperty(ref _residualRequiredConfirmation, value)) OnPropertyChanged(nameof(ResidualRequiredConfirmationText)); }
    }
    public string? ResidualPlanFingerprint
    {
        get => _residualPlanFingerprint;
        private set { if (SetProperty(ref _residualPlanFingerprint, value)) OnPropertyChanged(nameof(ResidualPlanFingerprintText)); }
    }
    /// <summary>
    /// An empty phrase means no residual plan is current, so the text asks the user to generate
    /// one.
    /// </summary>
    public string ResidualRequiredConfirmationText => string.IsNullOrWhiteSpace(ResidualRequiredConfirmation)
        ? "请先生成残留计划。" : $"必须完整输入：{ResidualRequiredConfirmation}";
    public string ResidualPlanFingerprintText => string.IsNullOrWhiteSpace(ResidualPlanFingerprint)
        ? "计划指纹：—" : $"计划指纹：{ResidualPlanFingerprint}";
    public bool ResidualAcknowledged
    {
        get => _residualAcknowledged;
        set { if (SetProperty(ref _residualAcknowledged, value)) ExecuteResidualPlanCommand.RaiseCanExecuteChanged(); }
    }
    /// <summary>
    /// While residual execution runs, generate and execute are disabled and cancel is enabled, all
    /// from this one setter.
    /// </summary>
    public bool IsResidualExecuting
    {
        get => _isResidualExecuting;
        private set
        {
            if (!SetProperty(ref _isResidualExecuting, value)) return;
            GenerateResidualPlanCommand.RaiseCanExecuteChanged();
            ExecuteResidualPlanCommand.RaiseCanExecuteChanged();
            CancelResidualExecutionCommand.RaiseCanExecuteChanged();
        }
    }
    /// <summary>
    /// Requires a snapshot whose plan is Ready and no running scan or residual execution. The
    /// property pattern is false when the snapshot is null.
    /// </summary>
    private bool CanExecuteResidualPlan() => !IsResidualExecuting && !IsScanning
        && _residualSnapshot is { Plan.Status: SWCleanFix.Core.Enums.ResidualPlanStatus.Ready };

    /// <summary>
    /// Clears the snapshot and everything derived from it, so a version change or a new scan cannot
    /// reuse an old residual plan.
    /// </summary>
    private void ResetResidualExecutionState()
    {
        _residualSnapshot = null;
        ResidualPlanFingerprint = string.Empty;
        ResidualRequiredConfirmation = string.Empty;
        ResidualConfirmationText = string.Empty;
        ResidualAcknowledged = false;
    }

    /// <summary>
    /// Choosing another task clears the typed rollback phrase and acknowledgement, so a
    /// confirmation for one task cannot be used for another.
    /// </summary>
    public RepairTaskRowViewModel? SelectedRepairTask
    {
        get => _selectedRepairTask;
        set
        {
            if (!SetProperty(ref _selectedRepairTask, value)) return;
            RollbackConfirmationText = string.Empty;
            RollbackAcknowledged = false;
            OnPropertyChanged(nameof(RollbackRequiredConfirmationText));
            RollbackRepairTaskCommand.RaiseCanExecuteChanged();
        }
    }
    public string? RollbackConfirmationText
    {
        get => _rollbackConfirmationText;
        set { if (SetProperty(ref _rollbackConfirmationText, value)) RollbackRepairTaskCommand.RaiseCanExecuteChanged(); }
    }
    /// <summary>
    /// The phrase embeds the selected task id, in the form "ROLLBACK &lt;task id&gt;".
    /// </summary>
    public string RollbackRequiredConfirmationText => SelectedRepairTask is null
        ? "选择一个可回滚任务" : $"输入：ROLLBACK {SelectedRepairTask.TaskId}";
    public bool RollbackAcknowledged
    {
        get => _rollbackAcknowledged;
        set { if (SetProperty(ref _rollbackAcknowledged, value)) RollbackRepairTaskCommand.RaiseCanExecuteChanged(); }
    }
    /// <summary>
    /// Rollback is allowed only for tasks shown as Completed, CompletedWithWarnings or Failed,
    /// compared as display strings, and never while a rollback is running.
    /// </summary>
    private bool CanRollbackRepairTask()
    {
        if (_isRollbackBusy || SelectedRepairTask is null)
        {
            return false;
        }

        return SelectedRepairTask.State is "Completed" or "CompletedWithWarnings" or "Failed";
    }

    /// <summary>
    /// Rolls back one repair task after a dialog. File quarantine is undone first, then registry
    /// backups if the task is not already rolled back, and afterwards the records are refreshed and
    /// the machine is rescanned.
    /// </summary>
    private async Task RollbackRepairTaskAsync()
    {
        if (!CanRollbackRepairTask() || SelectedRepairTask is null) return;
        string taskId = SelectedRepairTask.TaskId;
        if (!_dialogs.Confirm("确认恢复", "软件将使用已校验的备份恢复此任务处理过的文件和注册表。现有冲突文件不会被覆盖。\n\n是否继续恢复？",
            MessageBoxImage.Question))
        {
            RepairRecordsStatus = "已取消恢复，没有修改任何内容。";
            return;
        }
        // The phrase and acknowledgement are filled in from the dialog answer and cleared in the
        // finally block.
        RollbackConfirmationText = $"ROLLBACK {taskId}";
        RollbackAcknowledged = true;
        // The busy flag is a plain field, so the command has to be re-evaluated explicitly after
        // setting it.
        _isRollbackBusy = true;
        RollbackRepairTaskCommand.RaiseCanExecuteChanged();
        try
        {
            var manifest = await _repairTaskManager.GetAsync(taskId, CancellationToken.None)
                ?? throw new InvalidDataException($"找不到任务 {taskId}。");
            // An operation still needs rollback if it is of the right type, supports rollback,
            // succeeded, and its rollback status is neither Succeeded nor NotRequired. The same
            // test is applied to quarantine and registry operations.
            bool hasQuarantine = manifest.Operations.Any(item => item.OperationType == RepairOperationType.FileQuarantine
                && item.RollbackSupported && item.Result == RepairOperationResult.Success
                && item.RollbackStatus is not (RepairRollbackStatus.Succeeded or RepairRollbackStatus.NotRequired));
            bool hasRegistry = manifest.Operations.Any(item => item.OperationType == RepairOperationType.RegistryBackup
                && item.RollbackSupported && item.Result == RepairOperationResult.Success
                && item.RollbackStatus is not (RepairRollbackStatus.Succeeded or RepairRollbackStatus.NotRequired));
            if (!hasQuarantine && !hasRegistry)
            {
                throw new InvalidOperationException("所选任务没有可回滚操作。");
            }
            // Quarantine rollback runs first. The manifest is then reloaded because that step may
            // already have marked the whole task RolledBack.
            if (hasQuarantine)
            {
                await _fileQuarantineService.RollbackAsync(taskId, CancellationToken.None);
            }
            manifest = await _repairTaskManager.GetAsync(taskId, CancellationToken.None) ?? manifest;
            // Registry rollback is skipped when the reloaded task is already RolledBack, so the
            // same task is not rolled back twice.
            if (hasRegistry && manifest.State != RepairTaskState.RolledBack)
            {
                await _registryRollbackService.RollbackAsync(taskId, CancellationToken.None);
            }
            RepairRecordsStatus = $"任务 {taskId} 已完成回滚；正在刷新记录。";
            // The rescan runs after the records refresh. A null _scanResult afterwards means the
            // rollback worked but the rescan did not finish.
            await RefreshRepairRecordsAsync();
            await StartScanAsync();
            RepairRecordsStatus = _scanResult is null
                ? $"任务 {taskId} 已回滚，但复扫未完成（{StatusTitle}）。"
                : $"任务 {taskId} 已回滚并完成复扫。";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or InvalidDataException or InvalidOperationException)
        {
            _logger.LogError(exception, "Rollback failed for repair task {TaskId}", taskId);
            RepairRecordsStatus = $"任务 {taskId} 回滚失败：" + exception.Message;
            await RefreshRepairRecordsAsync();
        }
        finally
        {
            RollbackConfirmationText = string.Empty;
            RollbackAcknowledged = false;
            _isRollbackBusy = false;
            RollbackRepairTaskCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Each edit re-evaluates the uninstall execute command.
    /// </summary>
    public string? UninstallConfirmationText
    {
        get => _uninstallConfirmationText;
        set
        {
            if (SetProperty(ref _uninstallConfirmationText, value))
            {
                ExecuteUninstallPlanCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string? UninstallRequiredConfirmation
    {
        get => _uninstallRequiredConfirmation;
        private set
        {
            if (SetProperty(ref _uninstallRequiredConfirmation, value))
            {
                OnPropertyChanged(nameof(UninstallRequiredConfirmationText));
            }
        }
    }

    public string? UninstallPlanFingerprint
    {
        get => _uninstallPlanFingerprint;
        private set
        {
            if (SetProperty(ref _uninstallPlanFingerprint, value))
            {
                OnPropertyChanged(nameof(UninstallPlanFingerprintText));
            }
        }
    }

    /// <summary>
    /// An empty phrase means no plan with a version exists, so the text asks for a plan to be
    /// generated.
    /// </summary>
    public string UninstallRequiredConfirmationText =>
        string.IsNullOrWhiteSpace(UninstallRequiredConfirmation)
            ? "请先生成可执行计划。"
            : $"必须完整输入：{UninstallRequiredConfirmation}";

    public string UninstallPlanFingerprintText =>
        string.IsNullOrWhiteSpace(UninstallPlanFingerprint)
            ? "计划指纹：—"
            : $"计划指纹：{UninstallPlanFingerprint}";

    public bool UninstallAcknowledged
    {
        get => _uninstallAcknowledged;
        set
        {
            if (SetProperty(ref _uninstallAcknowledged, value))
            {
                ExecuteUninstallPlanCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// While an uninstall runs, plan generation and execution are disabled and cancel is enabled.
    /// </summary>
    public bool IsUninstallExecuting
    {
        get => _isUninstallExecuting;
        private set
        {
            if (!SetProperty(ref _isUninstallExecuting, value))
            {
                return;
            }

            GenerateUninstallPlanCommand.RaiseCanExecuteChanged();
            ExecuteUninstallPlanCommand.RaiseCanExecuteChanged();
            CancelUninstallCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Only a Ready plan with at least one execution item can start. A Ready plan with nothing to
    /// execute stays disabled.
    /// </summary>
    private bool CanExecuteUninstallPlan() =>
        !IsUninstallExecuting
        && !IsScanning
        && _uninstallPlan?.Status == SWCleanFix.Core.Enums.UninstallPlanStatus.Ready
        && _uninstallPlan.ExecutionItems.Count > 0;

    /// <summary>
    /// Runs the uninstall after a confirmation dialog. It checks for a pending reboot, closes
    /// blocking SOLIDWORKS processes (gracefully first, forced only with a second confirmation),
    /// rescans, rebuilds the plan, asks again if the fingerprint changed, and then calls the
    /// uninstall orchestrator.
    /// </summary>
    private async Task ExecuteUninstallPlanAsync()
    {
        if (!CanExecuteUninstallPlan() || _uninstallPlan is null)
        {
            return;
        }

        // The version and fingerprint are captured now because the rescan below clears
        // _uninstallPlan and the selection.
        string targetVersion = _uninstallPlan.TargetVersion ?? SelectedTargetVersion ?? "—";
        string originalFingerprint = UninstallPlanFingerprint!;

        bool userConfirmed = _dialogs.Confirm(
            "确认安全卸载",
            $"即将卸载 SOLIDWORKS {targetVersion} 的 {_uninstallPlan.ExecutionItems.Count} 个已验证组件。\n\n"
            + "软件会保护其他版本、共享组件、Toolbox、许可证服务和用户数据，并在执行后重新扫描。\n\n"
            + "是否继续？",
            MessageBoxImage.Question);
        if (!userConfirmed)
        {
            UninstallPlanStatus = "已取消，未执行任何卸载。";
            return;
        }

        // Any previous token source is disposed before a new one is made. The new one serves the
        // reboot check, the process closing and the execution.
        _uninstallCancellation?.Dispose();
        _uninstallCancellation = new CancellationTokenSource();
        IsUninstallExecuting = true;
        try
        {
            UninstallPlanStatus = "正在检查 Windows 是否需要重启……";
            // Only the system part is scanned here, to find out quickly whether a reboot is
            // pending before anything else is done.
            var systemSnapshot = await _systemScanner.ScanAsync(_uninstallCancellation.Token);
            if (systemSnapshot.Data.RebootRequired)
            {
                string reasons = systemSnapshot.Data.RebootReasons.Count == 0
                    ? "Windows 有尚未完成的系统操作。"
                    : string.Join("；", systemSnapshot.Data.RebootReasons);
                bool restart = _dialogs.Confirm(
                    "需要重新启动电脑",
                    $"继续卸载前需要重新启动 Windows：\n\n{reasons}\n\n"
                    + "是否保存工作并立即重启？重新登录后 SWCleanFix 会自动重新扫描并恢复卸载准备。",
                    MessageBoxImage.Question);
                // Agreeing saves the target version as a pending action and restarts Windows;
                // declining only pauses. Either way the method returns, and the finally block
                // resets the busy flag.
                if (restart)
                {
                    _pendingConsumerAction.SaveUninstallResume(targetVersion);
                    UninstallPlanStatus = "已保存卸载进度，电脑将在 5 秒后重新启动。";
                    _windowsRestart.Restart();
                }
                else
                {
                    UninstallPlanStatus = "卸载已暂停。重新启动 Windows 后，软件会继续引导完成卸载。";
                }
                return;
            }

            UninstallPlanStatus = "正在检查并关闭可能占用文件的 SOLIDWORKS 程序……";
            // Processes that could hold SOLIDWORKS files open are collected, and the user must
            // agree before they are closed.
            var blockingProcesses = await _uninstallProcessPreparation
                .FindBlockingAsync(_uninstallCancellation.Token);
            if (blockingProcesses.Count > 0)
            {
                string description = UninstallProcessPreparationService.Describe(blockingProcesses);
                bool closeConfirmed = _dialogs.Confirm(
                    "关闭正在运行的 SOLIDWORKS 程序",
                    $"检测到以下程序仍在运行：\n\n{description}\n\n"
                    + "请先保存正在编辑的文件。是否由 SWCleanFix 自动关闭这些程序并继续卸载？",
                    MessageBoxImage.Question);
                if (!closeConfirmed)
                {
                    UninstallPlanStatus = $"卸载已取消：仍在运行 {description}。未执行任何卸载命令。";
                    return;
                }

                // The first close attempt is not forced. Only the processes it could not close are
                // offered for a forced close.
                ProcessCloseResult close = await _uninstallProcessPreparation
                    .CloseAsync(blockingProcesses, force: false, _uninstallCancellation.Token);
                if (close.Remaining.Count > 0)
                {
                    string remainingDescription = UninstallProcessPreparationService.Describe(close.Remaining);
                    bool forceConfirmed = _dialogs.Confirm(
                        "部分程序未能正常退出",
                        $"以下程序未能正常退出：\n\n{remainingDescription}\n\n"
                        + "强制关闭可能导致尚未保存的内容丢失。确认已经保存文件并强制关闭吗？",
                        MessageBoxImage.Question);
                    if (!forceConfirmed)
                    {
                        UninstallPlanStatus = $"卸载已取消：{remainingDescription} 未关闭。未执行任何卸载命令。";
                        return;
                    }

                    close = await _uninstallProcessPreparation
                        .CloseAsync(close.Remaining, force: true, _uninstallCancellation.Token);
                }

                // If processes are still running after all attempts, nothing is uninstalled and
                // the user is advised to restart.
                if (close.Remaining.Count > 0)
                {
                    string remainingDescription = UninstallProcessPreparationService.Describe(close.Remaining);
                    UninstallPlanStatus =
                        $"无法关闭 {remainingDescription}，因此未执行卸载。请保存工作并重新启动电脑后重试。";
                    _dialogs.Inform("无法继续卸载", UninstallPlanStatus, MessageBoxImage.Warning);
                    return;
                }
            }

            UninstallPlanStatus = "环境准备完成，正在自动重新扫描并刷新卸载计划……";
            // StartScanAsync clears the plan, the selection and the fingerprint, so the steps
            // below must select the version again and regenerate the plan.
            await StartScanAsync();
            if (_scanResult is null)
            {
                UninstallPlanStatus = $"重新扫描未完成（{StatusTitle}），未执行任何卸载。请重新扫描后再试。";
                return;
            }

            // The version is matched case-insensitively. If it is gone after closing processes and
            // rescanning, nothing more is done.
            var targetMatch = TargetVersions.FirstOrDefault(item =>
                string.Equals(item, targetVersion, StringComparison.OrdinalIgnoreCase));
            if (targetMatch is null)
            {
                UninstallPlanStatus =
                    $"重新扫描后未发现 SOLIDWORKS {targetVersion}，可能已经完成卸载。";
                return;
            }

            // Selecting again and regenerating gives a fresh plan and fingerprint based on the
            // state after the processes were closed.
            SelectedTargetVersion = targetMatch;
            GenerateUninstallPlan();
            if (_uninstallPlan is null
                || _uninstallPlan.Status != SWCleanFix.Core.Enums.UninstallPlanStatus.Ready
                || _uninstallPlan.ExecutionItems.Count == 0)
            {
                _dialogs.Inform("无法开始卸载", UninstallPlanStatus, MessageBoxImage.Warning);
                return;
            }

            // If the new fingerprint differs from the one the user first agreed to, a second
            // dialog shows the new item count; declining stops before execution.
            if (!string.Equals(originalFingerprint, UninstallPlanFingerprint, StringComparison.Ordinal)
                && !_dialogs.Confirm(
                    "卸载内容已经更新",
                    $"重新扫描后，卸载内容发生了变化。当前将卸载 {_uninstallPlan.ExecutionItems.Count} 个已验证组件，"
                    + "其余内容会保留或跳过。\n\n是否按更新后的内容继续？",
                    MessageBoxImage.Question))
            {
                UninstallPlanStatus = "已取消更新后的卸载计划，未执行任何卸载。";
                return;
            }

            // The typed confirmation is filled from the required phrase only after all checks and
            // dialogs, just before it is passed to the orchestrator.
            UninstallConfirmationText = UninstallRequiredConfirmation;
            UninstallAcknowledged = true;

            UninstallPlanStatus = "重新扫描和计划校验完成，正在启动官方卸载程序……";
            // Progress callbacks run on the UI thread through Progress<T> and show completed and
            // total steps, for example "执行进度 2/5：..." for the second of five.
            var progress = new Progress<UninstallExecutionProgress>(item =>
            {
                UninstallPlanStatus = $"执行进度 {item.CompletedSteps}/{item.TotalSteps}：{item.Message}";
            });
            // The request carries the plan, its fingerprint, its version, its item count and the
            // confirmation text, so the orchestrator can check them against the plan.
            var result = await _uninstallExecutionOrchestrator.ExecuteAsync(
                new UninstallExecutionRequest(
                    _uninstallPlan,
                    UninstallPlanFingerprint,
                    _uninstallPlan.TargetVersion ?? string.Empty,
                    _uninstallPlan.ExecutionItems.Count,
                    UninstallConfirmationText),
                progress,
                _uninstallCancellation.Token);
            // A null task means the orchestrator blocked before creating a task. The status then
            // shows "Blocked" and the joined blocking reasons.
            string status = result.Task?.Status.ToString() ?? "Blocked";
            string? blocker = result.Task?.StopReason ?? (result.BlockingReasons.Count > 0 ? string.Join(" ", result.BlockingReasons) : null);
            // Tells apart "nothing ran" from "ran and stopped", so the message can state that no
            // uninstall command was started.
            bool commandStarted = result.Task?.Steps.Any(item => item.CommandWasStarted) == true;
            // Only a Completed task triggers a rescan. The status then points at the evidence
            // folder and says whether the rescan finished.
            if (result.Task?.Status == UninstallExecutionTaskStatus.Completed)
            {
                await StartScanAsync();
                UninstallPlanStatus = _scanResult is null
                    ? $"卸载已完成，但重新扫描未完成（{StatusTitle}）。证据：{result.EvidenceDirectory}"
                    : $"卸载已完成并重新扫描。证据：{result.EvidenceDirectory}";
            }
            else
            {
                UninstallPlanStatus = !commandStarted
                    ? $"未执行任何卸载：{blocker ?? status} 请处理后重新扫描并生成计划。证据：{result.EvidenceDirectory}"
                    : string.IsNullOrWhiteSpace(blocker)
                        ? $"卸载执行结果：{status}。证据：{result.EvidenceDirectory}"
                        : $"卸载执行结果：{status}；{blocker} 证据：{result.EvidenceDirectory}";
                UninstallConfirmationText = string.Empty;
                UninstallAcknowledged = false;
                _dialogs.Inform("卸载未完成", UninstallPlanStatus, MessageBoxImage.Warning);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation may come during the reboot check, the process closing or the execution.
            // The message says later steps did not start.
            UninstallPlanStatus = "用户已取消；后续卸载步骤未启动。";
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException or InvalidDataException or InvalidOperationException)
        {
            _logger.LogError(exception, "Regular uninstall execution failed");
            UninstallPlanStatus = $"卸载执行失败：{exception.Message}";
        }
        finally
        {
            // The finally block always clears the confirmation and acknowledgement and drops the
            // busy flag, which re-enables plan generation.
            UninstallConfirmationText = string.Empty;
            UninstallAcknowledged = false;
            IsUninstallExecuting = false;
        }
    }

    /// <summary>
    /// Drops the plan and everything derived from it. It runs on every version change and at the
    /// start of each scan, so no plan outlives the selection or scan it was built for.
    /// </summary>
    private void ResetUninstallExecutionState()
    {
        _uninstallPlan = null;
        UninstallPlanFingerprint = string.Empty;
        UninstallRequiredConfirmation = string.Empty;
        UninstallConfirmationText = string.Empty;
        UninstallAcknowledged = false;
    }
}
