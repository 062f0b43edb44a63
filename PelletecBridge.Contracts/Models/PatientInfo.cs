namespace PelletecBridge.Contracts.Models;

/// <summary>
/// The patient a bridge request is for, with the same details the service stores with an image.
/// </summary>
public class PatientInfo
{
    public int? PatientId { get; set; }
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public DateTime? DateOfBirth { get; set; }
}
