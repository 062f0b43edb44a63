/*
 * Output shape describing one capture device: a required name and driver type, plus optional
 * identifying details.
 */
using RenveLio.Models.Enums;

namespace RenveLio.Models.Output;

public class DeviceInfo
{
  public required string Name { get; init; }
  public required DriverType DriverType { get; init; }
  public string? DeviceId { get; init; }
  public string? Manufacturer { get; init; }
  public string? ProductFamily { get; init; }
  public string? Version { get; init; }
}
