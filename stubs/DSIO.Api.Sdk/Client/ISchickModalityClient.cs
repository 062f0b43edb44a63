// Stand-in for the Sirona sensor service SDK's modality client interface: devices, sensors,
// acquisition sessions, acquisition status and image media.
using DSIO.Api.Sdk.Client.V1;

namespace DSIO.Api.Sdk.Client;

public interface ISchickModalityClient
{
    // Re-points the client at another service; the client's path (MODALITY_PATH) is kept.
    void SetBaseUrl(string url);

    // True only when the service answers with a success status; never throws.
    Task<bool> IsServiceAvailable();

    Task<IReadOnlyList<DeviceInfo>> GetAllDevices();
    Task<DeviceInfo> GetDevice(string deviceId);

    // Null when the device has no sensor.
    Task<Sensor?> GetSensor(string deviceId);

    Task<IReadOnlyList<AcquisitionSession>> GetAcquisitionSessions();
    Task<AcquisitionSession> CreateAcquisitionSession(AcquisitionSessionInfo sessionInfo);
    Task DeleteAcquisitionSession(string sessionId);

    Task UpdateAcquisitionInfo(string sessionId, AcquisitionInfo acquisitionInfo);
    Task<AcquisitionStatus> GetAcquisitionStatus(string sessionId);

    // The subscription polls the session's status every intervalMs once started.
    Task<ISubscription> SubscribeToAcquisitionStatus(string sessionId, Action<AcquisitionStatus> callback,
        int intervalMs);

    // The image's bytes as the sensor stored them.
    Task<Stream> GetImageMedia(string sessionId, string imageId);
}
