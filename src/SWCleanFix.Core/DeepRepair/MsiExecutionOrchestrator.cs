/*
 * Runs the Windows Installer repair or uninstall operations of an authorized deep-repair plan one
 * at a time, and records evidence for each run in a fresh directory. ExecuteAsync checks the
 * evidence directory and takes a lock without waiting, so only one run proceeds per orchestrator
 * instance. It then hands off to ExecuteAuthorizedAsync. That method asks the gate for a decision,
 * re-evaluates the current remediation request, builds each command through the command policy,
 * re-checks it against a fixed msiexec template, runs it through the injected runner and
 * classifies the exit code with MsiExecutionResultInterpreter. The loop stops at the first
 * operation that is unresolvable or does not plainly succeed. Every path that returns a result
 * writes a summary JSON through FinishAsync.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using SWCleanFix.Core.Enums;
using SWCleanFix.Core.Interfaces;
using SWCleanFix.Core.Models;

namespace SWCleanFix.Core.DeepRepair;

/// <summary>
/// 用户显式复选执行的 MSI 修复编排器。门禁通过后才逐项调用官方批准修复命令。
/// </summary>
public sealed class MsiExecutionOrchestrator : IMsiExecutionOrchestrator, IDisposable
{
    /// <summary>
    /// Shared by every evidence file: output is indented, and enums are written as their names
    /// instead of numbers.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly ICommandRunner _runner;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// The gate, evaluator and command policy are created per orchestrator rather than injected, so
    /// only the runner and the clock can be replaced.
    /// </summary>
    private readonly DeepRepairExecutionGate _gate = new();
    private readonly MsiRemediationEvaluator _evaluator = new();
    private readonly MsiRemediationCommandPolicy _commandPolicy = new();
    /// <summary>
    /// One-slot semaphore. ExecuteAsync tries it with a zero timeout, so a second concurrent call
    /// on this instance gets an InstallerBusy result instead of queuing.
    /// </summary>
    private readonly SemaphoreSlim _executionLock = new(1, 1);

    /// <summary>创建编排器。</summary>
    /// <param name="runner">受超时保护的命令执行策略。</param>
    /// <param name="timeProvider">证据时间戳来源。</param>
    public MsiExecutionOrchestrator(ICommandRunner runner, TimeProvider timeProvider)
    {
        _runner = runner ?? throw new ArgumentNullException(nameof(runner));
        _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
    }

    /// <summary>复核模型后顺序执行已批准 MSI 项，并持久化每个操作的分项证据。</summary>
    /// <param name="request">包含模型、授权和全新证据目录的执行请求。</param>
    /// <param name="cancellationToken">用于停止尚未开始的后续操作；当前官方进程由执行器在超时后负责终止保护。</param>
    /// <returns>完整执行结果；阻断或官方失败时昭示后续项未继续执行。</returns>
    public async Task<MsiExecutionOrchestrationResult> ExecuteAsync(
        MsiExecutionOrchestrationRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.GateRequest);
        // Rejects empty, relative, UNC and Installer-cache paths. It returns the normalized full
        // path that every later evidence file name is built from.
        var evidenceDirectory = ValidateEvidenceDirectory(request.EvidenceDirectory);
        // A directory that already holds any file or subdirectory is refused so earlier evidence
        // is never overwritten. A missing directory is accepted and created below, before the lock
        // is tried, so even a busy result writes its summary there.
        if (Directory.Exists(evidenceDirectory)
            && Directory.EnumerateFileSystemEntries(evidenceDirectory).Any())
        {
            throw new InvalidOperationException("MSI 执行证据目录必须为空，禁止覆盖既有执行日志。");
        }

        Directory.CreateDirectory(evidenceDirectory);
        var startedAt = _timeProvider.GetUtcNow();
        // A zero timeout means no waiting: if another call holds the slot, this returns false at
        // once. A token that is already cancelled makes WaitAsync throw instead.
        if (!await _executionLock.WaitAsync(0, cancellationToken).ConfigureAwait(false))
        {
            // The gate is never consulted on this path, so the fingerprint comes straight from the
            // plan and is empty when the plan is null.
            return await FinishAsync(
                evidenceDirectory,
                new MsiExecutionOrchestrationResult
                {
                    Status = MsiExecutionRunStatus.InstallerBusy,
                    PlanFingerprint = request.GateRequest.Plan?.Fingerprint ?? string.Empty,
                    StartedAt = startedAt,
                    CompletedAt = _timeProvider.GetUtcNow(),
                    Blockers = ["当前进程已有 Windows Installer 编排正在运行；未启动第二个操作。"]
                },
                cancellationToken).ConfigureAwait(false);
        }

        // Only callers that acquired the slot reach this try, so the busy path above never
        // releases a slot it does not own.
        try
        {
            return await ExecuteAuthorizedAsync(request, evidenceDirectory, startedAt, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _executionLock.Release();
        }
    }

    private async Task<MsiExecutionOrchestrationResult> ExecuteAuthorizedAsync(
        MsiExecutionOrchestrationRequest request,
        string evidenceDirectory,
        DateTimeOffset startedAt,
        CancellationToken cancellationToken)
    {
        // The decision is written to disk before it is acted on, so a blocked run still leaves its
        // reasons as evidence.
        var gateDecision = _gate.Authorize(request.GateRequest);
        await WriteJsonAsync(
            Path.Combine(evidenceDirectory, "execution-gate-decision.json"),
            gateDecision,
            cancellationToken).ConfigureAwait(false);
        // Any status other than Authorized ends the run before any operation starts, and the
        // gate's blockers are copied into the result.
        if (gateDecision.Status != DeepRepairExecutionGateStatus.Authorized)
        {
            return await FinishAsync(
                evidenceDirectory,
                new MsiExecutionOrchestrationResult
                {
                    Status = MsiExecutionRunStatus.Blocked,
                    PlanFingerprint = gateDecision.PlanFingerprint,
                    StartedAt = startedAt,
                    CompletedAt = _timeProvider.GetUtcNow(),
                    Blockers = gateDecision.Blockers
                },
                cancellationToken).ConfigureAwait(false);
        }

        // Commands are built from these freshly evaluated items, not from the planned items. Each
        // planned item must map to exactly one of them by CandidateId.
        var sourcePlan = _evaluator.Evaluate(request.GateRequest.CurrentRemediationRequest);
        var operations = new List<MsiExecutionOperationResult>();
        var blockers = new List<string>();
        var runStatus = MsiExecutionRunStatus.Completed;

        // Ordinal ordering by OperationId fixes the execution order whatever the plan's listing
        // order. For example, "op-10" runs before "op-2" because the comparison goes character by
        // character.
        foreach (var planned in request.GateRequest.Plan!.Items.OrderBy(
                     static item => item.OperationId,
                     StringComparer.Ordinal))
        {
            // Two results are enough to tell no match, one match and several matches apart.
            var sourceItems = sourcePlan.Items
                .Where(item => string.Equals(item.CandidateId, planned.CandidateId, StringComparison.Ordinal))
                .Take(2)
                .ToArray();
            // A missing or ambiguous candidate, or an operation absent from the gate's authorized
            // list, stops the loop as Blocked. Operations that already ran stay in the result.
            if (sourceItems.Length != 1
                || !gateDecision.AuthorizedOperationIds.Contains(
                    planned.OperationId,
                    StringComparer.Ordinal))
            {
                runStatus = MsiExecutionRunStatus.Blocked;
                blockers.Add($"授权操作在执行时无法唯一解析：{planned.OperationId}");
                break;
            }

            // Per-operation file names derive from OperationId. For example, "op1" yields
            // op1.msi.log for msiexec's verbose log and op1.execution.json for this tool's record.
            var installerLogPath = Path.Combine(
                evidenceDirectory,
                $"{planned.OperationId}.msi.log");
            var executionLogPath = Path.Combine(
                evidenceDirectory,
                $"{planned.OperationId}.execution.json");
            // The policy throws on an ineligible item or a bad log path. That exception leaves
            // ExecuteAsync without a summary file, while the finally block still releases the
            // lock.
            var command = _commandPolicy.Create(sourceItems[0], installerLogPath);
            // Cross-checks the built command against the planned Action and ProductCode. A fresh
            // item whose disposition or code differs from the plan throws instead of running.
            ValidateSupportedCommand(command, planned, installerLogPath);
            var operationStartedAt = _timeProvider.GetUtcNow();
            // A Starting record goes to disk before the process runs, so the command is named even
            // if the run never returns. The full result overwrites it afterwards.
            await WriteJsonAsync(
                executionLogPath,
                new
                {
                    Stage = "Starting",
                    planned.OperationId,
                    planned.CandidateId,
                    planned.RuleId,
                    planned.Action,
                    planned.ProductCode,
                    command.FileName,
                    command.Arguments,
                    InstallerLogPath = installerLogPath,
                    StartedAt = operationStartedAt
                },
                cancellationToken).ConfigureAwait(false);
            // The exit code and the timeout flag go to the interpreter, which classifies a timeout
            // as TimedOut whatever the exit code.
            var processResult = await _runner.RunAsync(command, cancellationToken).ConfigureAwait(false);
            var assessment = MsiExecutionResultInterpreter.Interpret(
                processResult.ExitCode,
                processResult.TimedOut);
            // Arguments are copied into a new read-only array rather than keeping a reference to
            // the command's list.
            var operation = new MsiExecutionOperationResult
            {
                OperationId = planned.OperationId,
                CandidateId = planned.CandidateId,
                RuleId = planned.RuleId,
                Action = planned.Action,
                ProductCode = planned.ProductCode,
                ExecutablePath = command.FileName,
                Arguments = Array.AsReadOnly(command.Arguments.ToArray()),
                InstallerLogPath = installerLogPath,
                ExecutionLogPath = executionLogPath,
                StartedAt = operationStartedAt,
                CompletedAt = _timeProvider.GetUtcNow(),
                Assessment = assessment,
                StandardOutput = processResult.StandardOutput,
                StandardError = processResult.StandardError
            };
            operations.Add(operation);
            await WriteJsonAsync(executionLogPath, operation, cancellationToken).ConfigureAwait(false);
            // Anything other than plain success stops the loop, including success that needs a
            // reboot. For example, exit code 3010 maps to CompletedRebootRequired, which is not
            // Completed, so later operations are skipped.
            runStatus = MapRunStatus(assessment);
            if (runStatus != MsiExecutionRunStatus.Completed)
            {
                break;
            }
        }

        // runStatus stays Completed when the plan has no items, giving a completed run with no
        // operations.
        return await FinishAsync(
            evidenceDirectory,
            new MsiExecutionOrchestrationResult
            {
                Status = runStatus,
                PlanFingerprint = gateDecision.PlanFingerprint,
                AuthorizationFingerprint = gateDecision.AuthorizationFingerprint,
                StartedAt = startedAt,
                CompletedAt = _timeProvider.GetUtcNow(),
                Operations = Array.AsReadOnly(operations.ToArray()),
                Blockers = Array.AsReadOnly(blockers.ToArray())
            },
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Outcomes without a run status of their own, such as TimedOut and ProductNotInstalled, fall
    /// into Failed.
    /// </summary>
    private static MsiExecutionRunStatus MapRunStatus(MsiExecutionAssessment assessment)
    {
        return assessment.Outcome switch
        {
            MsiExecutionOutcome.Succeeded => MsiExecutionRunStatus.Completed,
            MsiExecutionOutcome.SucceededRebootRequired => MsiExecutionRunStatus.CompletedRebootRequired,
            MsiExecutionOutcome.UserCancelled => MsiExecutionRunStatus.UserCancelled,
            MsiExecutionOutcome.InstallerBusy => MsiExecutionRunStatus.InstallerBusy,
            MsiExecutionOutcome.SourceMissing => MsiExecutionRunStatus.SourceMissing,
            _ => MsiExecutionRunStatus.Failed
        };
    }

    /// <summary>
    /// Stamps the summary path into a copy of the result with a with-expression and writes that
    /// copy, so the returned object and the file agree.
    /// </summary>
    private async Task<MsiExecutionOrchestrationResult> FinishAsync(
        string evidenceDirectory,
        MsiExecutionOrchestrationResult result,
        CancellationToken cancellationToken)
    {
        var summaryLogPath = Path.Combine(evidenceDirectory, "msi-execution-summary.json");
        var completed = result with { SummaryLogPath = summaryLogPath };
        await WriteJsonAsync(summaryLogPath, completed, cancellationToken).ConfigureAwait(false);
        return completed;
    }

    private static void ValidateSupportedCommand(
        CommandExecutionRequest command,
        DeepRepairExecutionPlanItem planned,
        string installerLogPath)
    {
        // Rebuilds the expected command independently of the policy. The file must resolve to
        // msiexec.exe in the system directory, and all six arguments must match in order,
        // case-insensitively. Any Action other than MsiRepair expects /x.
        var msiExec = Path.Combine(Environment.SystemDirectory, "msiexec.exe");
        var modeArgument = planned.Action == DeepRepairExecutionAction.MsiRepair ? "/fa" : "/x";
        string[] expectedArguments =
        [
            modeArgument,
            planned.ProductCode,
            "/qn",
            "/norestart",
            "/L*v",
            Path.GetFullPath(installerLogPath)
        ];
        if (!string.Equals(Path.GetFullPath(command.FileName), Path.GetFullPath(msiExec),
                StringComparison.OrdinalIgnoreCase)
            || !command.Arguments.SequenceEqual(expectedArguments, StringComparer.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("执行编排只允许系统 msiexec.exe 的受支持 /fa 或 /x 参数模板。");
        }
    }

    private static string ValidateEvidenceDirectory(string path)
    {
        // Checks run in order: a non-blank, fully qualified path; then no leading double backslash
        // after normalization; then not the Windows Installer folder or anything inside it.
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path))
        {
            throw new ArgumentException("MSI 执行证据目录必须是本机绝对路径。", nameof(path));
        }

        var fullPath = Path.GetFullPath(path);
        if (fullPath.StartsWith(@"\\", StringComparison.Ordinal))
        {
            throw new InvalidDataException("MSI 执行证据目录不能使用 UNC 网络路径。");
        }

        // Trailing separators are trimmed so the check matches both the folder itself and anything
        // below it. Appending a separator before StartsWith keeps a sibling such as
        // C:\Windows\InstallerLogs from matching.
        var installerCache = Path.GetFullPath(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                "Installer"))
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (fullPath.StartsWith(installerCache + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase)
            || string.Equals(fullPath, installerCache, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("禁止在 Windows Installer 缓存目录中创建、删除或伪造执行证据。");
        }

        return fullPath;
    }

    private static Task WriteJsonAsync<T>(string path, T value, CancellationToken cancellationToken)
    {
        // Writes UTF-8 without a byte order mark and replaces any existing file, which is how the
        // Starting record gets overwritten.
        return File.WriteAllTextAsync(
            path,
            JsonSerializer.Serialize(value, JsonOptions),
            new UTF8Encoding(false),
            cancellationToken);
    }

    /// <summary>释放执行所有权信号量。</summary>
    public void Dispose()
    {
        // Disposing while a run holds the slot would make its final Release fail, so dispose only
        // after runs finish.
        _executionLock.Dispose();
    }
}
