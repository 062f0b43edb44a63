/*
 * Starts and stops a capture for a hub connection, keyed by the connection id.
 */
using RenveLio.Common;
using RenveLio.Models.Input;
using RenveLio.Models.Output;
using RenveLio.Models.Enums;
using RenveLio.Services;
using Microsoft.AspNetCore.SignalR;
using Serilog;
using RenveLio.Models.Events;

namespace RenveLio.Hubs.Imaging;

public interface IImagingHubCaptureService
{
    Task<FluentResults.Result> Start(string connectionId, DriverType driverType, string deviceName, CaptureInfo captureInfo);
    Task Stop(string connectionId);
}
