/*
 * Tests the MSI repair orchestrator against a fake command runner. A plan locked through a review
 * session must produce exactly one msiexec repair call. That call's evidence files and
 * reboot-required outcome are written to the evidence folder. A plan whose package changed after
 * locking is blocked, and a non-empty evidence folder causes a throw. In neither case is any
 * command issued.
 */
using SWCleanFix.Core.DeepRepair;
using SWCleanFix.Core.Enums;
using SWCleanFix.Core.Models;

namespace SWCleanFix.Tests.Core;

public sealed class DeepRepairExecutionTests : IDisposable
{
    private const string BrokenCode = "{11111111-2222-3333-4444-555555555555}";
    private readonly TempDirectory _temp = new();
    /// <summary>
    /// Every call answers with exit code 3010, the Windows Installer code for success that needs a
    /// reboot, so the expected status is CompletedRebootRequired.
    /// </summary>
    private readonly FakeCommandRunner _msiexec = new() { Respond = _ => new CommandExecutionResult(3010, "ok", string.Empty, false) };

    public void Dispose() => _temp.Dispose();

    [Fact]
    public async Task LockedRepairRunsOneMsiexecCommandAndRecordsItsEvidenceAndOutcome()
    {
        var (session, package, plan) = LockedPlan();
        var evidence = _temp.Combine("evidence");
        using var orchestrator = new MsiExecutionOrchestrator(_msiexec, TimeProvider.System);

        var result = await orchestrator.ExecuteAsync(Request(session, package, plan, evidence), CancellationToken.None);

        Assert.Equal(MsiExecutionRunStatus.CompletedRebootRequired, result.Status);
        var command = Assert.Single(_msiexec.Requests);
        // The expected arguments are a full-file repair (/fa) of the product code, run silently
        // with no restart, with a verbose log named from the operation ID in the evidence folder.
        Assert.Equal(["/fa", BrokenCode, "/qn", "/norestart", "/L*v", Path.Combine(evidence, plan.Items[0].OperationId + ".msi.log")], command.Arguments);
        var operation = Assert.Single(result.Operations);
        Assert.Equal((MsiExecutionOutcome.SucceededRebootRequired, true), (operation.Assessment.Outcome, operation.Assessment.RebootRequired));
        Assert.True(File.Exists(Path.Combine(evidence, "execution-gate-decision.json")));
        Assert.True(File.Exists(operation.ExecutionLogPath));
        Assert.Equal(Path.Combine(evidence, "msi-execution-summary.json"), result.SummaryLogPath);
        Assert.Contains("CompletedRebootRequired", File.ReadAllText(result.SummaryLogPath));
    }

    [Fact]
    public async Task ChangedPlanOrUsedEvidenceDirectoryStartsNoCommand()
    {
        var (session, package, plan) = LockedPlan();
        using var orchestrator = new MsiExecutionOrchestrator(_msiexec, TimeProvider.System);
        // Only the candidate's local package path changes, which is enough for the gate to report
        // that the MSI plan has changed.
        var changed = package with
        {
            RemediationRequest = package.RemediationRequest with
            {
                Candidates = [package.RemediationRequest.Candidates[0] with { LocalPackagePath = _temp.Combine("other.msi") }]
            }
        };
        // A folder that already holds a file counts as used. The test expects ExecuteAsync to
        // throw rather than return a blocked result.
        var used = Directory.CreateDirectory(_temp.Combine("used")).FullName;
        File.WriteAllText(Path.Combine(used, "earlier.json"), "{}");

        var blocked = await orchestrator.ExecuteAsync(Request(session, changed, plan, _temp.Combine("changed")), CancellationToken.None);
        await Assert.ThrowsAsync<InvalidOperationException>(() => orchestrator.ExecuteAsync(Request(session, package, plan, used), CancellationToken.None));

        Assert.Equal(MsiExecutionRunStatus.Blocked, blocked.Status);
        Assert.Contains("执行时 MSI 诊断计划已变化。", blocked.Blockers);
        // Neither the blocked run nor the throwing run may reach the command runner.
        Assert.Empty(_msiexec.Requests);
    }

    /// <summary>
    /// Builds the package with the review-session test helpers, selects the single broken candidate
    /// and locks it. A plan can only be locked after a selection.
    /// </summary>
    private (DeepRepairExecutionReviewSession, DeepRepairExecutionReviewPackage, DeepRepairExecutionPlan) LockedPlan()
    {
        var package = DeepRepairReviewSessionTests.Package(_temp.Path, DeepRepairReviewSessionTests.Candidate(BrokenCode, _temp.Path));
        var session = new DeepRepairExecutionReviewSession(package, "PC-01");
        session.SetSelected(BrokenCode, true);
        return (session, package, session.LockPlan());
    }

    private static MsiExecutionOrchestrationRequest Request(
        DeepRepairExecutionReviewSession session,
        DeepRepairExecutionReviewPackage current,
        DeepRepairExecutionPlan plan,
        string evidence) => new()
    {
        GateRequest = new DeepRepairExecutionGateRequest
        {
            Plan = plan,
            Confirmation = session.CreateConfirmation(true, plan.RequiredConfirmation),
            CurrentRemediationRequest = current.RemediationRequest,
            CurrentEvidenceFingerprint = current.EvidenceFingerprint,
            CurrentMachineName = "PC-01"
        },
        EvidenceDirectory = evidence
    };
}
