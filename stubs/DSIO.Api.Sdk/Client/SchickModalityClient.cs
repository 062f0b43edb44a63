// Stand-in for the Sirona sensor service SDK's modality client: a typed HTTP client; every call is
// one request to the service under MODALITY_PATH (protocol: ../PROTOCOL.md).
using System.Net;
using DSIO.Api.Sdk.Client.V1;

namespace DSIO.Api.Sdk.Client;

public class SchickModalityClient : ISchickModalityClient
{
    public const string MODALITY_PATH = "/modality/v1/";

    private readonly JsonHttp _http;

    public SchickModalityClient(HttpClient httpClient)
    {
        _http = new JsonHttp(httpClient, MODALITY_PATH);
    }

    public void SetBaseUrl(string url) => _http.SetBaseUrl(url);

    public async Task<bool> IsServiceAvailable()
    {
        try
        {
            using var response = await _http.SendRawAsync(HttpMethod.Get, "health", null, CancellationToken.None);
            return response.IsSuccessStatusCode;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public async Task<IReadOnlyList<DeviceInfo>> GetAllDevices() =>
        await _http.GetJsonAsync<List<DeviceInfo>>("devices");

    public Task<DeviceInfo> GetDevice(string deviceId) =>
        _http.GetJsonAsync<DeviceInfo>($"devices/{JsonHttp.Escape(deviceId)}");

    public async Task<Sensor?> GetSensor(string deviceId)
    {
        using var response =
            await _http.SendAsync(HttpMethod.Get, $"devices/{JsonHttp.Escape(deviceId)}/sensor", null);
        // 204: the device has no sensor.
        if (response.StatusCode == HttpStatusCode.NoContent)
        {
            return null;
        }

        return await JsonHttp.ReadJsonAsync<Sensor>(response, CancellationToken.None);
    }

    public async Task<IReadOnlyList<AcquisitionSession>> GetAcquisitionSessions() =>
        await _http.GetJsonAsync<List<AcquisitionSession>>("sessions");

    public Task<AcquisitionSession> CreateAcquisitionSession(AcquisitionSessionInfo sessionInfo) =>
        _http.SendJsonAsync<AcquisitionSession>(HttpMethod.Post, "sessions", sessionInfo);

    public async Task DeleteAcquisitionSession(string sessionId)
    {
        using var _ = await _http.SendAsync(HttpMethod.Delete, $"sessions/{JsonHttp.Escape(sessionId)}", null);
    }

    public async Task UpdateAcquisitionInfo(string sessionId, AcquisitionInfo acquisitionInfo)
    {
        using var _ = await _http.SendAsync(HttpMethod.Put,
            $"sessions/{JsonHttp.Escape(sessionId)}/acquisition", acquisitionInfo);
    }

    public Task<AcquisitionStatus> GetAcquisitionStatus(string sessionId) =>
        GetAcquisitionStatus(sessionId, CancellationToken.None);

    private Task<AcquisitionStatus> GetAcquisitionStatus(string sessionId, CancellationToken cancellationToken) =>
        _http.GetJsonAsync<AcquisitionStatus>($"sessions/{JsonHttp.Escape(sessionId)}/status", cancellationToken);

    // Makes no request itself: the subscription's first poll does, once started.
    public Task<ISubscription> SubscribeToAcquisitionStatus(string sessionId, Action<AcquisitionStatus> callback,
        int intervalMs)
    {
        ISubscription subscription =
            new PollingSubscription(token => GetAcquisitionStatus(sessionId, token), callback, intervalMs);
        return Task.FromResult(subscription);
    }

    public Task<Stream> GetImageMedia(string sessionId, string imageId) =>
        _http.SendForBytesAsync(HttpMethod.Get,
            $"sessions/{JsonHttp.Escape(sessionId)}/images/{JsonHttp.Escape(imageId)}/media", null);
}
