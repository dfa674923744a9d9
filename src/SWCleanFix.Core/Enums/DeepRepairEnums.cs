/*
 * Five enums for the deep-repair flow: plan and gate outcomes, two MSI actions, admission results
 * and candidate dispositions.
 */
namespace SWCleanFix.Core.Enums;

public enum DeepRepairExecutionPlanStatus { ReadyForConfirmation, Blocked }
public enum DeepRepairExecutionGateStatus { Authorized, Blocked }
public enum DeepRepairExecutionAction { MsiRepair, MsiUninstall }
public enum DeepRepairAdmissionStatus { ReadyForDiagnosis, Blocked, NoEligibleCandidates }
public enum DeepRepairDisposition { Diagnose, RegularUninstallFirst, Preserve, ManualReview, Blocked }
