/*
 * Metadata stored with each image, covering the capture time, file details, patient identity,
 * device and mount. It also holds the upload flag.
 */
using RenveLio.Models.Enums;
using RenveLio.Models.Output;

namespace RenveLio.Entities;

public class ImageMetadata
{
    public required DateTime DateTime { get; init; }
    public required string FileName { get; init; }
    public required string MimeType { get; init; }
    public required int Width { get; init; }
    public required int Height { get; init; }
    public required CaptureApp CaptureApp { get; init; }
    /// <summary>
    /// Uploaded is one of only two mutable members, so it can be flipped once the image is stored.
    /// </summary>
    public bool Uploaded { get; set; }
    public int? PatientId { get; init; }
    public required string FirstName { get; init; }
    public required string LastName { get; init; }
    public required DateTime DateOfBirth { get; init; }
    /// <summary>
    /// Unlike the other required members, MountLayout has a setter and can change after creation.
    /// </summary>
    public required string MountLayout { get; set; }
    public required string DeviceName { get; init; }
    public DeviceInfo? DeviceInfo { get; init; }
    public int? MountId { get; init; }
}
