// Stand-in for the Sirona sensor service SDK's filters client interface: image resources made
// from session images, and the Supreme, AE and Select filters applied to them.
using DSIO.Api.Sdk.Client.V1;
using DSIO.Filters.Api.Sdk.Types.V1;

namespace DSIO.Api.Sdk.Client;

public interface ISchickFiltersClient
{
    Task<ImageResource> CreateImage(ModalitySession modalitySession);

    // Each filter call returns the filtered image's bytes.
    Task<Stream> SupremeFilter(string imageResourceId, SupremeFilterParameters parameters);
    Task<Stream> AeFilter(string imageResourceId, AEFilterParameters parameters);
    Task<Stream> SelectFilter(string imageResourceId, SelectFilterParameters parameters);
}
