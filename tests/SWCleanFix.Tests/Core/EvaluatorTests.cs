/*
 * Tests four components with in-memory inputs and no file system or registry access: the
 * installation readiness evaluator, the deep-repair admission evaluator, the orphan installation
 * record evaluator and the locked-file continuation state machine. Each test builds one baseline
 * that passes every check. It then derives variants with `with`, and each variant changes a single
 * field, so each asserted outcome traces back to that one change. The readiness test also
 * round-trips a report through JSON with string enums.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using SWCleanFix.Core.DeepRepair;
using SWCleanFix.Core.Enums;
using SWCleanFix.Core.Models;

namespace SWCleanFix.Tests.Core;

public sealed class EvaluatorTests
{
    [Fact]
    public void ReadinessIsReadyAfterRebootOrBlockedAndRoundTripsAsTheReadinessPageReadsIt()
    {
        // The same array is passed as both the before and after inventory, so the protected
        // inventory comparison always matches and never explains a non-Ready result below.
        ProtectedInventoryEntry[] inventory = [new("ProtectedData", "/sw/SOLIDWORKS Data", "2020|Toolbox")];
        // Every check flag is true and RebootPending is left at its default, so the evaluator is
        // expected to return Ready for this request.
        var clean = new InstallationReadinessRequest
        {
            TargetVersion = "2020",
            Phase3Completed = true, Phase4Completed = true,
            Batch01Completed = true, Batch02Completed = true, Batch03Completed = true, Batch04Completed = true,
            RuleLibraryHealthy = true, CriticalScanComplete = true, FinalReportConsistent = true,
            TargetProductRecordsAbsent = true, TargetMsiProductsAbsent = true, TargetCoreDirectoriesAbsent = true,
            TargetProcessesStopped = true, TargetServicesStopped = true, InstallationManagerConflictAbsent = true,
            OtherVersionsIntact = true, ProtectedInventoryCaptureComplete = true,
            ProtectedInventoryBefore = inventory, ProtectedInventoryAfter = inventory
        };
        var evaluator = new InstallationReadinessEvaluator();

        var ready = evaluator.Evaluate(clean);
        var reboot = evaluator.Evaluate(clean with { RebootPending = true });
        var blocked = evaluator.Evaluate(clean with { TargetProcessesStopped = false });
        // Null here means "not known" rather than false: an unknown check gives
        // ManualReviewRequired, while the false flag on the previous line gives Blocked.
        var unknown = evaluator.Evaluate(clean with { OtherVersionsIntact = null });

        // Only the Ready conclusion lets installation proceed; a pending reboot changes the
        // conclusion to ReadyAfterReboot and InstallationMayProceed stays false.
        Assert.Equal((InstallationReadinessConclusion.Ready, true), (ready.Conclusion, ready.InstallationMayProceed));
        Assert.Equal((InstallationReadinessConclusion.ReadyAfterReboot, false), (reboot.Conclusion, reboot.InstallationMayProceed));
        Assert.Equal(InstallationReadinessConclusion.Blocked, blocked.Conclusion);
        // The blocker message is matched exactly, so any rewording in the evaluator breaks this
        // assertion.
        Assert.Contains("仍有目标版本相关进程运行。", blocked.Blockers);
        Assert.Equal(InstallationReadinessConclusion.ManualReviewRequired, unknown.Conclusion);

        // The report is written with string enums and read back as
        // InstallationReadinessFinalReport with case-insensitive names, so the evaluator's result
        // must serialize into that shape.
        var options = new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() } };
        var read = JsonSerializer.Deserialize<InstallationReadinessFinalReport>(
            JsonSerializer.Serialize(blocked, options),
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true, Converters = { new JsonStringEnumConverter() } })!;
        Assert.Equal(InstallationReadinessConclusion.Blocked, read.Conclusion);
        // Assert.Equal compares these collections element by element, so findings and stage
        // dependencies must survive the round trip in the same order.
        Assert.Equal(blocked.Findings, read.Findings);
        Assert.Equal(blocked.StageDependencies, read.StageDependencies);
        // The protected inventory given as ProtectedInventoryBefore is expected to come back as
        // ProtectedItems on the report that was read.
        Assert.Equal(inventory, read.ProtectedItems);
    }

    [Fact]
    public void AdmissionAllowsOnlyDiagnosisOfProvenCandidatesAndNeverWrites()
    {
        // Every proof flag is true and LocalPackagePresent is left unset, which is the only case
        // below expected to be admitted for diagnosis.
        var cacheMissing = new DeepRepairCandidate
        {
            Id = "C1", RuleId = "SW-PRODUCT-001", DetectedVersion = "2020", Kind = DeepRepairCandidateKind.MsiCacheMissing,
            RuleMatched = true, EvidenceComplete = true, HasExactTargetVersionEvidence = true,
            ProductCodePresent = true, InstallContextKnown = true, InstallStateKnown = true, LocalPackageExpected = true
        };
        var request = new DeepRepairAdmissionRequest
        {
            TargetVersion = "2020", Phase3Completed = true, Phase4Completed = true, RuleLibraryHealthy = true, CriticalScanComplete = true,
            Candidates =
            [
                cacheMissing,
                cacheMissing with { Id = "C2", IsSharedComponent = true },
                cacheMissing with { Id = "C3", OfficialUninstallAvailable = true },
                cacheMissing with { Id = "C4", LocalPackagePresent = true }
            ]
        };
        var evaluator = new DeepRepairAdmissionEvaluator();

        var plan = evaluator.Evaluate(request);
        var rebooting = evaluator.Evaluate(request with { RebootPending = true });

        // EligibleCount counts only C1. WriteActionsAllowed stays false even when a candidate is
        // eligible, because admission only permits diagnosis.
        Assert.Equal((DeepRepairAdmissionStatus.ReadyForDiagnosis, 1, false), (plan.Status, plan.EligibleCount, plan.WriteActionsAllowed));
        Assert.Equal(
            [DeepRepairDisposition.Diagnose, DeepRepairDisposition.Preserve, DeepRepairDisposition.RegularUninstallFirst, DeepRepairDisposition.Blocked],
            plan.Items.Select(item => item.Disposition));
        // A pending reboot blocks the whole plan, and every item becomes Blocked, including C1,
        // which was otherwise eligible.
        Assert.Equal(DeepRepairAdmissionStatus.Blocked, rebooting.Status);
        Assert.All(rebooting.Items, item => Assert.Equal(DeepRepairDisposition.Blocked, item.Disposition));
    }

    [Fact]
    public void OrphanRecordsNeedAgreeingEvidenceFromEverySource()
    {
        // MSI reports Absent and every physical trace is false, the case expected to be a
        // ConfirmedOrphan that is eligible for controlled handling.
        var absent = new InstallationRecordCandidate
        {
            Id = "R1", RuleId = "SW-PRODUCT-001", ProductCode = "{20202020-0000-0000-0000-000000000001}", ProductCodeValid = true,
            DetectedVersion = "2020", HasExactTargetVersionEvidence = true, InstallContext = ProductInstallContext.Machine,
            InstallState = ProductState.Absent, LocalPackagePresent = false, UninstallEntryPresent = false, UninstallCommandTargetPresent = false,
            CoreFilesPresent = false, ProductServicePresent = false, ProductProcessPresent = false,
            RuleMatched = true, EvidenceComplete = true, Evidence = ["MSI 状态 Absent"]
        };

        // R2 is Broken, and its service and process presence are unknown, which is expected to
        // give LikelyOrphan with manual review. R3 still has core files, so it is NotOrphan. R4
        // has an invalid product code, so it is Uncertain.
        var plan = new InstallationRecordOrphanEvaluator().Evaluate("2020",
        [
            absent,
            absent with { Id = "R2", InstallState = ProductState.Broken, ProductServicePresent = null, ProductProcessPresent = null },
            absent with { Id = "R3", CoreFilesPresent = true },
            absent with { Id = "R4", ProductCodeValid = false }
        ]);

        Assert.Equal(
            [OrphanClassification.ConfirmedOrphan, OrphanClassification.LikelyOrphan, OrphanClassification.NotOrphan, OrphanClassification.Uncertain],
            plan.Items.Select(item => item.Classification));
        Assert.True(plan.Items[0].EligibleForControlledHandling);
        Assert.True(plan.Items[1].RequiresManualReview);
        // Classification never permits writing, even when one record is a confirmed orphan.
        Assert.False(plan.WriteActionsAllowed);
    }

    [Fact]
    public void LockedFileContinuationResumesOnceAfterAVerifiedReboot()
    {
        var now = DateTimeOffset.UtcNow;
        var task = new LockedFileContinuationTask { PlanFingerprint = new string('A', 64), ToolFingerprint = new string('B', 64), AuthorizedMachineName = "PC-01" };
        var machine = new LockedFileContinuationStateMachine();
        // The request uses a lowercase plan fingerprint and "pc-01", yet the flow below reaches
        // Completed. Plan fingerprint and machine name must therefore match without regard to
        // case.
        var resume = new LockedFileResumeRequest(new string('a', 64), new string('B', 64), "pc-01", RebootObserved: true, SandboxValidated: true);

        machine.MarkWaitingForReboot(task, lockConfirmed: true, now);
        // Resume is refused when no reboot was observed and when the tool fingerprint differs.
        Assert.False(machine.EvaluateResume(task, resume with { RebootObserved = false }).Allowed);
        Assert.False(machine.EvaluateResume(task, resume with { ExpectedToolFingerprint = new string('C', 64) }).Allowed);
        // BeginResume takes the result of EvaluateResume, so the required order is
        // MarkWaitingForReboot, EvaluateResume, BeginResume, BeginValidation, CompleteValidation.
        machine.BeginResume(task, machine.EvaluateResume(task, resume), now);
        machine.BeginValidation(task, targetMovedToQuarantine: true, now);
        machine.CompleteValidation(task, validationSucceeded: true, now);

        Assert.Equal(LockedFileContinuationStatus.Completed, task.Status);
        // Four entries match the four state-changing calls, so EvaluateResume adds no history.
        Assert.Equal(4, task.History.Count);
        // The same request that was allowed before is now refused, so a task resumes only once.
        // Fail on a completed task throws.
        Assert.False(machine.EvaluateResume(task, resume).Allowed);
        Assert.Throws<InvalidOperationException>(() => machine.Fail(task, "重复失败", now));
    }
}
