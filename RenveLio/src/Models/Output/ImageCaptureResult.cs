/*
 * ImageCaptureResult describes a stored captured image by its URL, size, device and upload flag;
 * MachineInfo identifies the host machine.
 */
using System.ComponentModel.DataAnnotations;

namespace RenveLio.Models.Output;

public class ImageCaptureResult
{
    [Required]
    public required string Id { get; init; }

    [Required]
    public required bool IsUploaded { get; init; }

    [Required]
    public required string Url { get; init; }

    [Required]
    public required DateTime DateTime { get; init; }

    [Required]
    public required int Width { get; init; }

    [Required]
    public required int Height { get; init; }

    [Required]
    public required string DeviceName { get; init; }
}

/// <summary>
/// Only MachineName and UniqueIdentifier must be set; the operating system and version fields may
/// stay null.
/// </summary>
public class MachineInfo
{
    public required string MachineName { get; init; }
    public required string UniqueIdentifier { get; init; }
    public string? OperatingSystem { get; init; }
    public string? OperatingSystemVersion { get; init; }
    public string? DotNetVersion { get; init; }
    public string? AisVersion { get; init; }
}
