// Stand-in for the Sirona intraoral sensor service's device and session state: the configured
// devices, acquisition sessions with their acquisition state, captured images and filter image
// resources. All of it is in memory and guarded by one lock.
using DSIO.Api.Sdk.Client.V1;
using DSIO.Filters.Api.Sdk.Types.V1;
using State = DSIO.Api.Sdk.Client.V1.AcquisitionStatus.AcquisitionState;

namespace SironaSensorService;

// One device of the devices file. A device without "sensor" has no sensor to report.
public sealed class DeviceConfig
{
    public string DeviceId { get; set; } = "";
    public string Name { get; set; } = "";
    public Sensor? Sensor { get; set; }

    // Folder where a test drops image files; each one becomes an exposure while armed.
    public string ExposureFolder { get; set; } = "";
}

public sealed class DevicesFile
{
    public List<DeviceConfig> Devices { get; set; } = [];
}

public sealed record StoredImage(byte[] Bytes, string ContentType);

public enum CreateSessionResult { Created, UnknownDevice, DeviceBusy }

public sealed class SensorState(IReadOnlyList<DeviceConfig> devices, ILogger<SensorState> logger)
{
    private sealed class Session(AcquisitionSession info, DeviceConfig device)
    {
        public AcquisitionSession Info { get; } = info;
        public DeviceConfig Device { get; } = device;
        public bool Armed { get; set; }
        public bool Integrating { get; set; }
        public string? LastImageId { get; set; }
        public Dictionary<string, StoredImage> Images { get; } = new();

        // A fresh session has no acquisition enabled, which this service reports as Finished (the
        // state of a session whose last acquisition is over). That is also the state on which
        // SchickIntegration enables acquisition, so a new session gets armed by its client; Idle
        // would be reported to the user as an error.
        public AcquisitionStatus Reported { get; set; } = new() { State = State.Finished };

        // State changes not yet reported: each status read takes the next one, so a client that
        // polls once a second still sees every change (Integrating, NewImage, Finished) in order,
        // even when an exposure takes only milliseconds.
        public Queue<AcquisitionStatus> Pending { get; } = new();
    }

    private readonly object _lock = new();
    private readonly Dictionary<string, Session> _sessions = new();
    private readonly Dictionary<string, (string SessionId, StoredImage Image)> _resources = new();

    public IReadOnlyList<DeviceInfo> GetDevices()
    {
        lock (_lock)
        {
            return devices.Select(ToDeviceInfo).ToList();
        }
    }

    public DeviceInfo? GetDevice(string deviceId)
    {
        lock (_lock)
        {
            var device = FindDevice(deviceId);
            return device == null ? null : ToDeviceInfo(device);
        }
    }

    public DeviceConfig? FindDevice(string deviceId) => devices.FirstOrDefault(d => d.DeviceId == deviceId);

    public IReadOnlyList<AcquisitionSession> GetSessions()
    {
        lock (_lock)
        {
            return _sessions.Values.Select(s => s.Info).OrderBy(s => s.CreatedOn).ToList();
        }
    }

    public (CreateSessionResult Result, AcquisitionSession? Session) CreateSession(AcquisitionSessionInfo info)
    {
        lock (_lock)
        {
            var device = FindDevice(info.DeviceId);
            if (device == null)
            {
                return (CreateSessionResult.UnknownDevice, null);
            }

            if (IsBusy(device))
            {
                return (CreateSessionResult.DeviceBusy, null);
            }

            var session = new AcquisitionSession
            {
                SessionId = Guid.NewGuid().ToString("N"),
                DeviceId = device.DeviceId,
                ClientName = info.ClientName,
                CreatedOn = DateTimeOffset.UtcNow
            };
            _sessions[session.SessionId] = new Session(session, device);
            logger.LogInformation("Session {SessionId} created on device {DeviceId} for client {ClientName}",
                session.SessionId, device.DeviceId, session.ClientName);
            return (CreateSessionResult.Created, session);
        }
    }

    public bool DeleteSession(string sessionId)
    {
        lock (_lock)
        {
            if (!_sessions.Remove(sessionId))
            {
                return false;
            }

            foreach (var id in _resources.Where(r => r.Value.SessionId == sessionId).Select(r => r.Key).ToList())
            {
                _resources.Remove(id);
            }

            logger.LogInformation("Session {SessionId} deleted", sessionId);
            return true;
        }
    }

    // Enabling arms the session (Ready, then WaitingForX) until an exposure arrives; on a device
    // without a sensor it reports NoSensor instead. Disabling disarms it (Finished).
    public bool SetAcquisition(string sessionId, bool enable)
    {
        lock (_lock)
        {
            if (!_sessions.TryGetValue(sessionId, out var session))
            {
                return false;
            }

            if (enable && session.Device.Sensor == null)
            {
                Push(session, State.NoSensor);
            }
            else if (enable && !session.Armed)
            {
                session.Armed = true;
                Push(session, State.Ready);
                Push(session, State.WaitingForX);
            }
            else if (!enable && session.Armed)
            {
                session.Armed = false;
                session.Integrating = false;
                Push(session, State.Finished);
            }

            return true;
        }
    }

    public AcquisitionStatus? ReadStatus(string sessionId)
    {
        lock (_lock)
        {
            if (!_sessions.TryGetValue(sessionId, out var session))
            {
                return null;
            }

            if (session.Pending.Count > 0)
            {
                session.Reported = session.Pending.Dequeue();
            }

            return new AcquisitionStatus { State = session.Reported.State, LastImageId = session.Reported.LastImageId };
        }
    }

    public StoredImage? GetImage(string sessionId, string imageId)
    {
        lock (_lock)
        {
            return _sessions.TryGetValue(sessionId, out var session) && session.Images.TryGetValue(imageId, out var image)
                ? image
                : null;
        }
    }

    public ImageResource? CreateResource(ModalitySession source)
    {
        lock (_lock)
        {
            var image = GetImage(source.SessionId, source.ImageId);
            if (image == null)
            {
                return null;
            }

            var resource = new ImageResource { Id = Guid.NewGuid().ToString("N") };
            _resources[resource.Id] = (source.SessionId, image);
            return resource;
        }
    }

    public StoredImage? GetResource(string resourceId)
    {
        lock (_lock)
        {
            return _resources.TryGetValue(resourceId, out var resource) ? resource.Image : null;
        }
    }

    // Armed sessions and their exposure folders, for the exposure watcher.
    public IReadOnlyList<(string SessionId, string Folder)> GetArmedSessions()
    {
        lock (_lock)
        {
            return _sessions.Values.Where(s => s.Armed).Select(s => (s.Info.SessionId, s.Device.ExposureFolder))
                .ToList();
        }
    }

    public bool IsArmed(string sessionId)
    {
        lock (_lock)
        {
            return _sessions.TryGetValue(sessionId, out var session) && session.Armed;
        }
    }

    // An image file has appeared in the armed session's folder.
    public void BeginExposure(string sessionId)
    {
        lock (_lock)
        {
            if (_sessions.TryGetValue(sessionId, out var session) && session.Armed && !session.Integrating)
            {
                session.Integrating = true;
                Push(session, State.Integrating);
            }
        }
    }

    // The file has been read: it becomes the session's newest image (NewImage, then Finished) and
    // the session is disarmed until acquisition is enabled again. Null when the session has been
    // deleted or disarmed meanwhile.
    public string? CompleteExposure(string sessionId, StoredImage image)
    {
        lock (_lock)
        {
            if (!_sessions.TryGetValue(sessionId, out var session) || !session.Armed)
            {
                return null;
            }

            var imageId = Guid.NewGuid().ToString("N");
            session.Images[imageId] = image;
            session.LastImageId = imageId;
            session.Armed = false;
            session.Integrating = false;
            Push(session, State.NewImage);
            Push(session, State.Finished);
            return imageId;
        }
    }

    private void Push(Session session, State state)
    {
        session.Pending.Enqueue(new AcquisitionStatus { State = state, LastImageId = session.LastImageId });
        logger.LogInformation("Session {SessionId}: {State}", session.Info.SessionId, state);
    }

    private bool IsBusy(DeviceConfig device) => _sessions.Values.Any(s => s.Device == device);

    private DeviceInfo ToDeviceInfo(DeviceConfig device) => new()
    {
        DeviceId = device.DeviceId,
        Name = device.Name,
        Status = IsBusy(device) ? DeviceStatus.Busy : DeviceStatus.Available
    };
}
