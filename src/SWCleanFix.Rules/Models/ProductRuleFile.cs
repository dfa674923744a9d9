/*
 * Shape products.json binds to; Rules stays empty when the key is absent.
 */
namespace SWCleanFix.Rules.Models;

internal sealed class ProductRuleFile
{
    public int SchemaVersion { get; set; }
    public List<ProductRule> Rules { get; set; } = [];
}
