/*
 * Patient and mount details needed to start a capture, with optional patient and mount ids.
 */
using RenveLio.Models.Enums;
using System.ComponentModel.DataAnnotations;

namespace RenveLio.Models.Input;

public class CaptureInfo
{
    /// <summary>
    /// These properties carry both the required modifier, checked when the object is created, and
    /// the [Required] attribute, checked during validation.
    /// </summary>
    [Required]
    public required string FirstName { get; set; }

    [Required]
    public required string LastName { get; set; }

    [Required]
    public required DateTime DateOfBirth { get; set; }

    [Required]
    public required string MountLayout { get; set; }

    public required CaptureApp CaptureApp { get; set; }

    public int? PatientId { get; set; }

    public int? MountId { get; set; }
}
