using System.Text.Json.Serialization;

namespace SWCleanFix.Updater;

[JsonSourceGenerationOptions(WriteIndented = true, PropertyNameCaseInsensitive = true)]
[JsonSerializable(typeof(UpdatePreferences))]
[JsonSerializable(typeof(TrustedUpdateKeyFile))]
internal sealed partial class UpdateJsonContext : JsonSerializerContext
{
}
