/*
 * Fetches the text at a URI, with support for cancellation.
 */
namespace SWCleanFix.Updater;

public interface IUpdateTransport
{
    Task<string> GetStringAsync(Uri uri, CancellationToken cancellationToken);
}
