/*
 * Output record wrapping the list of devices reported as available.
 */
namespace RenveLio.Models.Output;

public record AvailableDevices(List<DeviceInfo> Devices);
