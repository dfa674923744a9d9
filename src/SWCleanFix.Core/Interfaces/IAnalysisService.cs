/*
 * Contract for filling a ScanResult's issues and readiness in place; nothing is returned.
 */
using SWCleanFix.Core.Models;

namespace SWCleanFix.Core.Interfaces;

public interface IAnalysisService
{
    void Analyze(ScanResult result);
}
