/*
 * Search criteria for capture sessions; calibration sessions are excluded by default and the date
 * filter defaults to On.
 */
using RenveLio.Models.Enums;

namespace RenveLio.Models.Input;

public class CaptureSessionCriteria
{
    public DateTime? DateTime { get; set; }

    public DateFilterType DateFilterType { get; set; } = DateFilterType.On;

    public int? PatientId { get; set; }

    public int? MountId { get; set; }

    public string? FirstName { get; set; }

    public string? LastName { get; set; }

    public bool? IncludeUploaded { get; set; }

    public bool? IncludeCalibration { get; set; } = false;

    /// <summary>
    /// First name that marks calibration sessions; this is a mutable static field, not a constant.
    /// </summary>
    public static string CalibrationFirstName = "CALIBRATION";
}
