// Stand-in for the Sirona sensor service SDK's modality model types (DSIO.Api.Sdk.Client.V1):
// only the types and members the callers use, as plain JSON-serializable classes.
using System.Text.Json.Serialization;

namespace DSIO.Api.Sdk.Client.V1;

[JsonConverter(typeof(JsonStringEnumConverter<DeviceStatus>))]
public enum DeviceStatus
{
    Available,
    // Another acquisition session holds the device.
    Busy
}

public class DeviceInfo
{
    public string DeviceId { get; set; } = "";
    public string Name { get; set; } = "";
    public DeviceStatus Status { get; set; }
}

public class Sensor
{
    // Sensor family, e.g. "Supreme", "Velocity" or "Select".
    public string Family { get; set; } = "";
}

public class AcquisitionSessionInfo
{
    public string DeviceId { get; set; } = "";
    public string ClientName { get; set; } = "";
}

public class AcquisitionSession
{
    public string SessionId { get; set; } = "";
    public string DeviceId { get; set; } = "";
    public string ClientName { get; set; } = "";
    public DateTimeOffset CreatedOn { get; set; }
}

public class AcquisitionInfo
{
    public bool Enable { get; set; }
}

public class AcquisitionStatus
{
    [JsonConverter(typeof(JsonStringEnumConverter<AcquisitionState>))]
    public enum AcquisitionState
    {
        Idle,
        Setup,
        Ready,
        WaitingForSensor,
        WaitingForX,
        Integrating,
        NewImage,
        Finished,
        Storage,
        NoSensor,
        NoHardware
    }

    public AcquisitionState State { get; set; }

    // Id of the session's most recent image; null until the first exposure.
    public string? LastImageId { get; set; }

    public override string ToString() =>
        LastImageId == null ? State.ToString() : $"{State} (last image {LastImageId})";
}
