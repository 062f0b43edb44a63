/*
 * Output shapes that list bridge plugins with their id, name, version and availability, for JSON
 * serialization.
 */
using System.Text.Json.Serialization;

namespace RenveLio.Models.Output;

public class BridgeConfiguration
{
  public required List<BridgePluginInfo> Plugins { get; init; }
}

public class BridgePluginInfo
{
  public required string Id { get; init; }
  public required string Name { get; init; }
  public required string Version { get; init; }
  
  /// <summary>
  /// In JSON this property is named "available" rather than taking its C# name.
  /// </summary>
  [JsonPropertyName("available")]
  public required bool IsAvailable { get; init; }
}
