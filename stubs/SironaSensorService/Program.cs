// Stand-in for the Sirona intraoral sensor service (the device's own server): serves the
// stand-ins' plain JSON protocol (../DSIO.Api.Sdk/PROTOCOL.md) for the devices named in the JSON
// file at $SIRONA_DEVICES_FILE. Listens on --urls (default http://127.0.0.1:43809).
using System.Text.Json;
using DSIO.Api.Sdk.Client;
using DSIO.Api.Sdk.Client.V1;
using DSIO.Filters.Api.Sdk.Types.V1;
using SironaSensorService;

var devicesPath = Environment.GetEnvironmentVariable("SIRONA_DEVICES_FILE");
if (string.IsNullOrWhiteSpace(devicesPath) || !File.Exists(devicesPath))
{
    Console.Error.WriteLine("Set SIRONA_DEVICES_FILE to the devices JSON file " +
                            "({\"devices\":[{\"deviceId\",\"name\",\"sensor\":{\"family\"}|null,\"exposureFolder\"}]}).");
    return 2;
}

List<DeviceConfig> devices;
try
{
    devices = LoadDevices(devicesPath);
}
catch (Exception e) when (e is JsonException or InvalidDataException or IOException)
{
    Console.Error.WriteLine($"Cannot use devices file {devicesPath}: {e.Message}");
    return 2;
}

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"]))
{
    builder.WebHost.UseUrls("http://127.0.0.1:43809");
}

builder.Services.AddSingleton(sp => new SensorState(devices, sp.GetRequiredService<ILogger<SensorState>>()));
builder.Services.AddHostedService<ExposureWatcher>();

var app = builder.Build();

var modality = app.MapGroup(SchickModalityClient.MODALITY_PATH.TrimEnd('/'));

modality.MapGet("/health", () => Results.Ok(new { service = "SironaSensorService stand-in" }));

modality.MapGet("/devices", (SensorState state) => Results.Ok(state.GetDevices()));

modality.MapGet("/devices/{deviceId}", (string deviceId, SensorState state) =>
    state.GetDevice(deviceId) is { } device ? Results.Ok(device) : UnknownDevice(deviceId));

modality.MapGet("/devices/{deviceId}/sensor", (string deviceId, SensorState state) =>
    state.FindDevice(deviceId) switch
    {
        null => UnknownDevice(deviceId),
        { Sensor: null } => Results.NoContent(),
        { Sensor: { } sensor } => Results.Ok(sensor)
    });

modality.MapGet("/sessions", (SensorState state) => Results.Ok(state.GetSessions()));

modality.MapPost("/sessions", (AcquisitionSessionInfo info, SensorState state) =>
{
    var (result, session) = state.CreateSession(info);
    return result switch
    {
        CreateSessionResult.Created => Results.Created($"sessions/{session!.SessionId}", session),
        CreateSessionResult.UnknownDevice => UnknownDevice(info.DeviceId),
        _ => Results.Text($"Device {info.DeviceId} is busy with another session.", statusCode: StatusCodes.Status409Conflict)
    };
});

modality.MapDelete("/sessions/{sessionId}", (string sessionId, SensorState state) =>
    state.DeleteSession(sessionId) ? Results.NoContent() : UnknownSession(sessionId));

modality.MapPut("/sessions/{sessionId}/acquisition", (string sessionId, AcquisitionInfo info, SensorState state) =>
    state.SetAcquisition(sessionId, info.Enable) ? Results.NoContent() : UnknownSession(sessionId));

modality.MapGet("/sessions/{sessionId}/status", (string sessionId, SensorState state) =>
    state.ReadStatus(sessionId) is { } status ? Results.Ok(status) : UnknownSession(sessionId));

modality.MapGet("/sessions/{sessionId}/images/{imageId}/media", (string sessionId, string imageId, SensorState state) =>
    state.GetImage(sessionId, imageId) is { } image
        ? Results.Bytes(image.Bytes, image.ContentType)
        : Results.Text($"No image {imageId} in session {sessionId}.", statusCode: StatusCodes.Status404NotFound));

var filters = app.MapGroup(SchickFiltersClient.FILTERS_PATH.TrimEnd('/'));

filters.MapPost("/images", (ModalitySession source, SensorState state) =>
    state.CreateResource(source) is { } resource
        ? Results.Created($"images/{resource.Id}", resource)
        : Results.Text($"No image {source.ImageId} in session {source.SessionId}.", statusCode: StatusCodes.Status404NotFound));

// Task (Standard) names vendor processing the stand-in does not know: only Sharpness is applied.
filters.MapPost("/images/{id}/supreme", (string id, SupremeFilterParameters parameters, SensorState state) =>
    Filter(state, id, image => ImageFilters.Sharpen(image, parameters.Sharpness)));

filters.MapPost("/images/{id}/ae", (string id, AEFilterParameters parameters, SensorState state) =>
    Filter(state, id, image => ImageFilters.Sharpen(image, parameters.Sharpness)));

// EnhancementMode names vendor processing the stand-in does not know: the image comes back as is.
filters.MapPost("/images/{id}/select", (string id, SelectFilterParameters parameters, SensorState state) =>
    Filter(state, id, image => image));

app.Run();
return 0;

static IResult Filter(SensorState state, string resourceId, Func<StoredImage, StoredImage> apply)
{
    if (state.GetResource(resourceId) is not { } image)
    {
        return Results.Text($"No image resource {resourceId}.", statusCode: StatusCodes.Status404NotFound);
    }

    try
    {
        var result = apply(image);
        return Results.Bytes(result.Bytes, result.ContentType);
    }
    catch (ArgumentOutOfRangeException e)
    {
        return Results.Text(e.Message, statusCode: StatusCodes.Status400BadRequest);
    }
    catch (Exception e) when (e is InvalidDataException or OpenCvSharp.OpenCVException)
    {
        return Results.Text(e.Message, statusCode: StatusCodes.Status422UnprocessableEntity);
    }
}

static IResult UnknownDevice(string deviceId) => Results.Text($"No device {deviceId}.", statusCode: StatusCodes.Status404NotFound);

static IResult UnknownSession(string sessionId) => Results.Text($"No session {sessionId}.", statusCode: StatusCodes.Status404NotFound);

// Relative exposure folders are taken from the devices file's folder; missing ones are created.
static List<DeviceConfig> LoadDevices(string path)
{
    var file = JsonSerializer.Deserialize<DevicesFile>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web))
               ?? throw new InvalidDataException("The file is empty.");
    var baseFolder = Path.GetDirectoryName(Path.GetFullPath(path))!;
    foreach (var device in file.Devices)
    {
        if (string.IsNullOrWhiteSpace(device.DeviceId) || string.IsNullOrWhiteSpace(device.ExposureFolder))
        {
            throw new InvalidDataException("Every device needs a deviceId and an exposureFolder.");
        }

        device.ExposureFolder = Path.GetFullPath(device.ExposureFolder, baseFolder);
        Directory.CreateDirectory(device.ExposureFolder);
    }

    if (file.Devices.GroupBy(d => d.DeviceId).Any(g => g.Count() > 1))
    {
        throw new InvalidDataException("Device ids must be unique.");
    }

    return file.Devices;
}
