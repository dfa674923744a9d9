/*
 * Creates an optional Windows system restore point and records it as one operation of a repair
 * task. TryCreateAsync first checks the runtime guard and the task state. It then adds a
 * SystemRestorePoint operation, marks it in progress, and runs a PowerShell script that calls
 * Checkpoint-Computer and reads back the newest restore point carrying the task's description. The
 * script's JSON output is parsed and checked against that description before the operation is
 * marked Success with the proof stored in its metadata. A timeout, a non-zero exit code or one of
 * the listed exceptions marks the operation Skipped and returns a not-created result instead of
 * throwing. Cancellation marks it ConfirmationRequired and rethrows.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using SWCleanFix.Core.Enums;
using SWCleanFix.Core.Interfaces;
using SWCleanFix.Core.Models;

namespace SWCleanFix.Infrastructure.Repair;

public sealed class SystemRestorePointService : ISystemRestorePointService
{
    private readonly IRepairTaskManager _taskManager;
    private readonly IRepairRuntimeGuard _runtimeGuard;
    private readonly ICommandRunner _commandRunner;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<SystemRestorePointService> _logger;

    public SystemRestorePointService(
        IRepairTaskManager taskManager,
        IRepairRuntimeGuard runtimeGuard,
        ICommandRunner commandRunner,
        TimeProvider timeProvider,
        ILogger<SystemRestorePointService> logger)
    {
        _taskManager = taskManager;
        _runtimeGuard = runtimeGuard;
        _commandRunner = commandRunner;
        _timeProvider = timeProvider;
        _logger = logger;
    }

    public async Task<SystemRestorePointResult> TryCreateAsync(
        string taskId,
        SystemRestorePointRequest request,
        CancellationToken cancellationToken)
    {
        // Admin rights and rule health are checked before the task is looked up, so a failure here
        // throws and adds no operation to the task.
        EnsureRuntimeReady();
        if (string.IsNullOrWhiteSpace(request.RuleId))
        {
            throw new ArgumentException("系统还原点操作必须关联 RuleId。", nameof(request));
        }

        var manifest = await _taskManager.GetAsync(taskId, cancellationToken).ConfigureAwait(false)
            ?? throw new KeyNotFoundException($"不存在修复任务 {taskId}。");
        // A restore point is accepted only while the task is in the BackingUp state.
        if (manifest.State != RepairTaskState.BackingUp)
        {
            throw new InvalidOperationException($"任务状态 {manifest.State} 不允许创建系统还原点。");
        }

        // This exact text is both passed to Checkpoint-Computer and used to find the created
        // point. For task "t1" it is "SWCleanFix t1".
        var description = $"SWCleanFix {taskId}";
        var operation = await _taskManager.AddOperationAsync(
            taskId,
            new CreateRepairOperationRequest(
                RepairOperationType.SystemRestorePoint,
                description,
                request.RuleId,
                RiskLevel.Medium,
                RequiresReboot: false,
                Metadata: new Dictionary<string, string>
                {
                    ["optional"] = bool.TrueString,
                    ["doesNotReplaceIndependentBackup"] = bool.TrueString
                }),
            cancellationToken).ConfigureAwait(false);

        // From here the paths below replace InProgress with Success, Skipped or
        // ConfirmationRequired.
        await _taskManager.UpdateOperationAsync(taskId, operation.OperationId, item =>
        {
            item.Result = RepairOperationResult.InProgress;
        }, cancellationToken).ConfigureAwait(false);

        // An absolute path under the Windows directory is used, so the PATH variable does not
        // decide which powershell.exe runs.
        var powerShell = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            "System32",
            "WindowsPowerShell",
            "v1.0",
            "powershell.exe");
        var escapedDescription = EscapePowerShellSingleQuoted(description);
        // ErrorActionPreference Stop turns command errors into a terminating failure and a
        // non-zero exit code. Silencing progress and warnings keeps standard output to the single
        // compressed JSON line. @() makes $points an array so that [0] works for a single match,
        // and sorting by SequenceNumber descending picks the newest point with this description.
        var command = "$ErrorActionPreference='Stop';" +
                      "$ProgressPreference='SilentlyContinue';" +
                      "$WarningPreference='SilentlyContinue';" +
                      $"$description='{escapedDescription}';" +
                      "Checkpoint-Computer -Description $description -RestorePointType 'MODIFY_SETTINGS';" +
                      "$points=@(Get-ComputerRestorePoint | Where-Object { $_.Description -eq $description } | Sort-Object SequenceNumber -Descending);" +
                      "$point=$points[0];" +
                      "if($null -eq $point){throw 'Checkpoint command completed but the requested restore point was not found.'};" +
                      "[pscustomobject]@{SequenceNumber=$point.SequenceNumber;Description=$point.Description;CreationTime=$point.CreationTime;RestorePointType=$point.RestorePointType;EventType=$point.EventType}|ConvertTo-Json -Compress";

        try
        {
            var commandRequest = new CommandExecutionRequest(
                powerShell,
                new[] { "-NoProfile", "-NonInteractive", "-Command", command },
                TimeSpan.FromMinutes(10));
            var commandResult = await _commandRunner.RunAsync(commandRequest, cancellationToken).ConfigureAwait(false);
            // A timeout or a failing exit code is not thrown; it is recorded as an optional
            // failure, with stderr flattened to one line.
            if (commandResult.TimedOut || commandResult.ExitCode != 0)
            {
                var reason = commandResult.TimedOut
                    ? "创建系统还原点超时。"
                    : $"PowerShell 返回退出代码 {commandResult.ExitCode}：{Sanitize(commandResult.StandardError)}";
                return await RecordOptionalFailureAsync(taskId, operation.OperationId, reason).ConfigureAwait(false);
            }

            // Parsing failures raise InvalidDataException, JsonException, FormatException or
            // OverflowException, and the filtered catch below turns each of these into a Skipped
            // record.
            var proof = ParseVerificationOutput(commandResult.StandardOutput, description);

            await _taskManager.UpdateOperationAsync(taskId, operation.OperationId, item =>
            {
                item.Result = RepairOperationResult.Success;
                item.CompletedAt = _timeProvider.GetLocalNow();
                item.NewState = $"Verified restore point {proof.SequenceNumber}: {proof.Description}";
                item.Metadata["verificationSource"] = "Get-ComputerRestorePoint";
                item.Metadata["restorePointSequenceNumber"] = proof.SequenceNumber.ToString(CultureInfo.InvariantCulture);
                item.Metadata["restorePointDescription"] = proof.Description;
                item.Metadata["restorePointCreationTime"] = proof.CreationTime;
                item.Metadata["restorePointType"] = proof.RestorePointType;
                item.Metadata["restorePointEventType"] = proof.EventType;
            }, cancellationToken).ConfigureAwait(false);

            return new SystemRestorePointResult(
                taskId,
                operation.OperationId,
                true,
                $"系统还原点已创建并验证，SequenceNumber={proof.SequenceNumber}。");
        }
        catch (OperationCanceledException)
        {
            // 已提交的系统还原点操作不能由外层取消合成“未创建”结果；调用方必须核查 ConfirmationRequired 记录。
            await _taskManager.UpdateOperationAsync(taskId, operation.OperationId, item =>
            {
                // The update uses CancellationToken.None because the caller's token is already
                // canceled and would otherwise abort writing this record.
                item.Result = RepairOperationResult.ConfirmationRequired;
                item.CompletedAt = _timeProvider.GetLocalNow();
                item.Error = "操作已取消；系统还原点是否已创建需要人工核查。";
            }, CancellationToken.None).ConfigureAwait(false);
            throw;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException
            or InvalidOperationException or JsonException or FormatException or OverflowException)
        {
            // Only these exception types become a Skipped record; any other type propagates
            // without this update.
            _logger.LogWarning(ex, "Optional system restore point failed for task {TaskId}", taskId);
            return await RecordOptionalFailureAsync(taskId, operation.OperationId, $"{ex.GetType().Name}: {ex.Message}")
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Marks the operation Skipped with the reason and returns Created = false. The update uses
    /// CancellationToken.None, so the record is written even during cancellation. The message
    /// states that an independent backup is still required.
    /// </summary>
    private async Task<SystemRestorePointResult> RecordOptionalFailureAsync(
        string taskId,
        string operationId,
        string reason)
    {
        await _taskManager.UpdateOperationAsync(taskId, operationId, item =>
        {
            item.Result = RepairOperationResult.Skipped;
            item.CompletedAt = _timeProvider.GetLocalNow();
            item.Error = reason;
        }, CancellationToken.None).ConfigureAwait(false);

        return new SystemRestorePointResult(
            taskId,
            operationId,
            false,
            "系统还原点未创建：" + reason + " 独立备份仍是后续执行的必要条件。");
    }

    /// <summary>
    /// Administrator rights are checked before rule health; each failure throws rather than
    /// returning a result.
    /// </summary>
    private void EnsureRuntimeReady()
    {
        if (!_runtimeGuard.IsAdministrator)
        {
            throw new UnauthorizedAccessException("创建系统还原点需要管理员权限。");
        }

        if (!_runtimeGuard.RulesHealthy)
        {
            throw new InvalidOperationException("规则库未通过校验，全部修复能力已禁用。");
        }
    }

    /// <summary>
    /// Joins lines with spaces, trims the text and cuts it to 500 characters. For example, "a\r\nb"
    /// becomes "a  b", and null becomes an empty string.
    /// </summary>
    private static string Sanitize(string value)
    {
        var singleLine = (value ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ').Trim();
        return singleLine.Length <= 500 ? singleLine : singleLine[..500];
    }

    /// <summary>
    /// Requires a JSON object with SequenceNumber, Description and CreationTime. The description
    /// must match ordinally and the creation time must not be blank. RestorePointType and EventType
    /// are optional and default to an empty string.
    /// </summary>
    private static RestorePointProof ParseVerificationOutput(string output, string expectedDescription)
    {
        if (string.IsNullOrWhiteSpace(output))
        {
            throw new InvalidDataException("PowerShell 未返回系统还原点验证证据。");
        }

        using var document = JsonDocument.Parse(output.Trim());
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty("SequenceNumber", out var sequenceElement) ||
            !root.TryGetProperty("Description", out var descriptionElement) ||
            !root.TryGetProperty("CreationTime", out var creationElement))
        {
            throw new InvalidDataException("系统还原点验证输出缺少必要字段。");
        }

        var description = descriptionElement.GetString() ?? string.Empty;
        var creation = creationElement.ToString();
        if (!string.Equals(description, expectedDescription, StringComparison.Ordinal) ||
            string.IsNullOrWhiteSpace(creation))
        {
            throw new InvalidDataException("系统还原点验证结果与本任务描述不一致。");
        }

        // SequenceNumber may arrive as a number or as a string: "57" goes through long.Parse and
        // gives 57. Out-of-range or non-numeric text throws FormatException or OverflowException.
        var sequence = sequenceElement.ValueKind == JsonValueKind.Number
            ? sequenceElement.GetInt64()
            : long.Parse(sequenceElement.ToString(), CultureInfo.InvariantCulture);
        return new RestorePointProof(
            sequence,
            description,
            creation,
            root.TryGetProperty("RestorePointType", out var typeElement) ? typeElement.ToString() : string.Empty,
            root.TryGetProperty("EventType", out var eventElement) ? eventElement.ToString() : string.Empty);
    }

    /// <summary>
    /// PowerShell also treats these four Unicode quote marks as single quotes, so each one is
    /// doubled like the ASCII quote to keep the text literal. For example, "a'b" becomes "a''b".
    /// </summary>
    private static string EscapePowerShellSingleQuoted(string value)
    {
        return value
            .Replace("'", "''", StringComparison.Ordinal)
            .Replace("\u2018", "\u2018\u2018", StringComparison.Ordinal)
            .Replace("\u2019", "\u2019\u2019", StringComparison.Ordinal)
            .Replace("\u201A", "\u201A\u201A", StringComparison.Ordinal)
            .Replace("\u201B", "\u201B\u201B", StringComparison.Ordinal);
    }

    /// <summary>
    /// CreationTime is kept as the raw JSON text rather than being parsed into a date.
    /// </summary>
    private sealed record RestorePointProof(
        long SequenceNumber,
        string Description,
        string CreationTime,
        string RestorePointType,
        string EventType);
}
