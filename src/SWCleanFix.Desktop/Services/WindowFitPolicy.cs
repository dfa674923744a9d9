/*
 * Clamps a preferred window size to the work area, each dimension independently.
 */
namespace SWCleanFix.Desktop.Services;

public sealed record WindowFit(double Width, double Height);

public static class WindowFitPolicy
{
    public static WindowFit Fit(double preferredWidth, double preferredHeight, double workAreaWidth, double workAreaHeight)
    {
        // Any non-positive input throws, always reported under workAreaWidth; for example,
        // 1400×900 in a 1280×1024 area gives 1280×900.
        if (preferredWidth <= 0 || preferredHeight <= 0 || workAreaWidth <= 0 || workAreaHeight <= 0)
            throw new ArgumentOutOfRangeException(nameof(workAreaWidth), "Window and work-area dimensions must be positive.");
        return new WindowFit(Math.Min(preferredWidth, workAreaWidth), Math.Min(preferredHeight, workAreaHeight));
    }
}
