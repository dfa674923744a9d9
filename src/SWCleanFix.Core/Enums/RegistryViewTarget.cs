/*
 * Registry view to open: default, 32-bit or 64-bit.
 */
namespace SWCleanFix.Core.Enums;

public enum RegistryViewTarget
{
    Default,
    Registry32,
    Registry64
}
