/*
 * Tests the deep-repair review session, which turns MSI remediation candidates into a locked plan.
 * Only eligible candidates can be selected, and locking requires a selection. A locked plan
 * carries a 64-character uppercase hex fingerprint and a required confirmation text, and its
 * selection can no longer change. A global blocker such as a pending reboot makes every item
 * unselectable. The two internal helpers build a fully eligible candidate and package, and
 * DeepRepairExecutionTests reuses them.
 */
using SWCleanFix.Core.DeepRepair;
using SWCleanFix.Core.Enums;
using SWCleanFix.Core.Models;

namespace SWCleanFix.Tests.Core;

public sealed class DeepRepairReviewSessionTests
{
    private const string BrokenCode = "{11111111-2222-3333-4444-555555555555}";
    private const string ProtectedCode = "{AAAAAAAA-2222-3333-4444-555555555555}";
    private const string CacheMissingCode = "{BBBBBBBB-2222-3333-4444-555555555555}";

    [Fact]
    public void EligibleCandidateIsSelectedAndLockedWhileProtectedOrIneligibleCannotBeSelected()
    {
        using var temp = new TempDirectory();
        // Three candidates: one eligible, one protected, and one whose cached local package is
        // missing and unvalidated.
        var package = Package(temp.Path,
            Candidate(BrokenCode, temp.Path),
            Candidate(ProtectedCode, temp.Path) with { IsProtected = true },
            Candidate(CacheMissingCode, temp.Path) with { LocalPackagePresent = false, LocalPackageValidated = false });
        var session = new DeepRepairExecutionReviewSession(package, "PC-01");

        Assert.True(session.Items.Single(item => item.CandidateId == BrokenCode).CanSelect);
        Assert.Throws<InvalidOperationException>(() => session.SetSelected(ProtectedCode, true));
        Assert.Throws<InvalidOperationException>(() => session.SetSelected(CacheMissingCode, true));
        // Nothing is selected yet, so locking must fail.
        Assert.Throws<InvalidOperationException>(() => session.LockPlan());

        session.SetSelected(BrokenCode, true);
        var plan = session.LockPlan();

        Assert.Equal(DeepRepairExecutionPlanStatus.ReadyForConfirmation, plan.Status);
        var item = Assert.Single(plan.Items);
        Assert.Equal(DeepRepairExecutionAction.MsiRepair, item.Action);
        Assert.Matches("^[0-9A-F]{64}$", plan.Fingerprint);
        // The expected text is a fixed prefix followed by the first 12 characters of the
        // fingerprint.
        Assert.Equal("CONFIRM SOLIDWORKS 2020 " + plan.Fingerprint[..12], plan.RequiredConfirmation);
        // Once the plan is locked, even deselecting must throw.
        Assert.Throws<InvalidOperationException>(() => session.SetSelected(BrokenCode, false));
        var confirmation = session.CreateConfirmation(true, plan.RequiredConfirmation);
        Assert.Equal(plan.Fingerprint, confirmation.PlanFingerprint);
        // The confirmation must refer to the same fingerprint and to exactly the plan's single
        // operation.
        Assert.Equal([item.OperationId], confirmation.OperationIds);
    }

    [Fact]
    public void GlobalGateBlocksEverySelection()
    {
        using var temp = new TempDirectory();
        var package = Package(temp.Path, Candidate(BrokenCode, temp.Path));
        package.RemediationRequest.RebootPending = true;
        // Apart from the pending reboot, the package is eligible, so that flag alone must block
        // selection.
        var session = new DeepRepairExecutionReviewSession(package, "PC-01");

        Assert.False(Assert.Single(session.Items).CanSelect);
        Assert.Throws<InvalidOperationException>(() => session.SetSelected(BrokenCode, true));
    }

    /// <summary>
    /// Writes a small placeholder .msi named after the product code without braces. Every
    /// eligibility flag is then set to the passing value, so each test flips only the property it
    /// is exercising.
    /// </summary>
    internal static MsiRemediationCandidate Candidate(string productCode, string root)
    {
        var localPackage = Path.Combine(root, productCode.Trim('{', '}') + ".msi");
        File.WriteAllText(localPackage, "msi");
        return new MsiRemediationCandidate
        {
            Id = productCode,
            RuleId = "SW-PRODUCT-001",
            DisplayName = "SOLIDWORKS 2020",
            ProductCode = productCode,
            ProductCodeValid = true,
            DetectedVersion = "2020",
            HasExactTargetVersionEvidence = true,
            InstallContext = ProductInstallContext.Machine,
            InstallState = ProductState.Broken,
            LocalPackagePath = localPackage,
            LocalPackagePresent = true,
            LocalPackageValidated = true,
            ProductRegistrationPresent = true,
            RepairSupported = true,
            UninstallSupported = true,
            Intent = MsiRemediationIntent.Repair,
            RuleMatched = true,
            EvidenceComplete = true,
            Evidence = ["RuleId=SW-PRODUCT-001"]
        };
    }

    internal static DeepRepairExecutionReviewPackage Package(string root, params MsiRemediationCandidate[] candidates)
    {
        // Creates one backup folder per candidate under Backups, keyed by candidate Id.
        // ToDictionary throws if two candidates share an Id.
        var backups = candidates.ToDictionary(
            item => item.Id,
            item => Directory.CreateDirectory(Path.Combine(root, "Backups", item.Id.Trim('{', '}'))).FullName);
        // Every gate flag on the request is set to its passing value, with target version "2020".
        // The evidence fingerprint is a fixed 64-character string.
        return new DeepRepairExecutionReviewPackage
        {
            EvidenceFingerprint = new string('A', 64),
            SourceEvidenceDirectory = root,
            BackupLocations = backups,
            RemediationRequest = new MsiRemediationRequest
            {
                TargetVersion = "2020",
                Phase3Completed = true,
                Phase4Completed = true,
                RuleLibraryHealthy = true,
                CriticalScanComplete = true,
                IsAdministrator = true,
                IsVirtualMachine = true,
                MsiexecTrusted = true,
                Candidates = candidates
            }
        };
    }
}
