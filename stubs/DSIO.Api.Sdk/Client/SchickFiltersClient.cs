// Stand-in for the Sirona sensor service SDK's filters client: a typed HTTP client; every call is
// one request to the service under FILTERS_PATH (protocol: ../PROTOCOL.md).
using DSIO.Api.Sdk.Client.V1;
using DSIO.Filters.Api.Sdk.Types.V1;

namespace DSIO.Api.Sdk.Client;

public class SchickFiltersClient : ISchickFiltersClient
{
    public const string FILTERS_PATH = "/filters/v1/";

    private readonly JsonHttp _http;

    public SchickFiltersClient(HttpClient httpClient)
    {
        _http = new JsonHttp(httpClient, FILTERS_PATH);
    }

    public Task<ImageResource> CreateImage(ModalitySession modalitySession) =>
        _http.SendJsonAsync<ImageResource>(HttpMethod.Post, "images", modalitySession);

    public Task<Stream> SupremeFilter(string imageResourceId, SupremeFilterParameters parameters) =>
        _http.SendForBytesAsync(HttpMethod.Post, $"images/{JsonHttp.Escape(imageResourceId)}/supreme", parameters);

    public Task<Stream> AeFilter(string imageResourceId, AEFilterParameters parameters) =>
        _http.SendForBytesAsync(HttpMethod.Post, $"images/{JsonHttp.Escape(imageResourceId)}/ae", parameters);

    public Task<Stream> SelectFilter(string imageResourceId, SelectFilterParameters parameters) =>
        _http.SendForBytesAsync(HttpMethod.Post, $"images/{JsonHttp.Escape(imageResourceId)}/select", parameters);
}
