/*
 * A capture session that starts a named device on a driver and is stopped by async disposal.
 */
using RenveLio.Models.Enums;
using FluentResults;

namespace RenveLio.Common;

public interface ICaptureSession: IAsyncDisposable
{
    Task<Result> StartCapturingAsync(DriverType driverType, string deviceName);
}
