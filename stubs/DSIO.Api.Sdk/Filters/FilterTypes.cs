// Stand-in for the Sirona sensor service SDK's filter types (DSIO.Filters.Api.Sdk.Types.V1).
namespace DSIO.Filters.Api.Sdk.Types.V1;

// Names an image of an acquisition session, the source of a filter image resource.
public class ModalitySession
{
    public string SessionId { get; set; } = "";
    public string ImageId { get; set; } = "";
}

// The filter service's own copy of an image; filter calls take its Id.
public class ImageResource
{
    public string Id { get; set; } = "";
}
