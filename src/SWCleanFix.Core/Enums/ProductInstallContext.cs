/*
 * Product install context: machine, managed user, unmanaged user, or Unknown.
 */
namespace SWCleanFix.Core.Enums;

public enum ProductInstallContext
{
    Unknown,
    Machine,
    UserManaged,
    UserUnmanaged
}
