/*
 * Output shape for one search hit: patient identity, mount details and the captured images, with
 * Images starting as an empty list.
 */
namespace RenveLio.Models.Output;

public class CaptureSessionSearchResult
{
  public int? PatientId { get; init; }
  public required string FirstName { get; init; }
  public required string LastName { get; init; }
  public required DateTime DateOfBirth { get; init; }
  public int? MountId { get; init; }
  public required string MountLayout { get; init; }
  public List<ImageCaptureResult> Images { get; init; } = [];
}
