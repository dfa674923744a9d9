/*
 * Status of one scan module. Failed, AccessDenied or NotSupported on a critical module makes
 * readiness Unknown.
 */
namespace SWCleanFix.Core.Enums;

public enum ModuleExecutionStatus
{
    Success,
    PartialSuccess,
    Failed,
    AccessDenied,
    NotSupported,
    Cancelled
}
