/*
 * Checks a file quarantine request against storage options and returns a nullable string.
 */
using SWCleanFix.Core.Models;

namespace SWCleanFix.Core.Interfaces;

public interface IRepairSafetyPolicy
{
    string? ValidateFileQuarantine(
        FileQuarantineRequest request,
        RepairStorageOptions storageOptions);
}
