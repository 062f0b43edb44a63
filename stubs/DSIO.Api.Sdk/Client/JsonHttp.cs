// Stand-in for the Sirona sensor service SDK's HTTP plumbing: sends one request per call to the
// stand-in service and reads the plain JSON (System.Text.Json, web defaults) or bytes it answers.
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace DSIO.Api.Sdk.Client;

internal sealed class JsonHttp
{
    internal static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _httpClient;
    private readonly string _path;

    // The base address is kept here rather than in HttpClient.BaseAddress, which can no longer
    // be changed once the client has sent a request.
    public Uri? BaseAddress { get; private set; }

    public JsonHttp(HttpClient httpClient, string path)
    {
        _httpClient = httpClient;
        _path = path;
        BaseAddress = httpClient.BaseAddress;
    }

    // Keeps the client's path constant, as AddSchick does.
    public void SetBaseUrl(string url)
    {
        BaseAddress = new UriBuilder(url) { Path = _path }.Uri;
    }

    public Task<HttpResponseMessage> SendRawAsync(HttpMethod method, string relative, object? body,
        CancellationToken cancellationToken)
    {
        var baseAddress = BaseAddress
            ?? throw new InvalidOperationException("The client has no base address; call SetBaseUrl first.");
        var request = new HttpRequestMessage(method, new Uri(baseAddress, relative));
        if (body != null)
        {
            request.Content = JsonContent.Create(body, body.GetType(), options: Options);
        }

        return _httpClient.SendAsync(request, cancellationToken);
    }

    public async Task<HttpResponseMessage> SendAsync(HttpMethod method, string relative, object? body,
        CancellationToken cancellationToken = default)
    {
        var response = await SendRawAsync(method, relative, body, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            var text = await response.Content.ReadAsStringAsync(cancellationToken);
            var status = response.StatusCode;
            response.Dispose();
            throw new HttpRequestException(
                $"{method} {relative} failed with {(int)status} {status}: {text}", null, status);
        }

        return response;
    }

    public async Task<T> GetJsonAsync<T>(string relative, CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(HttpMethod.Get, relative, null, cancellationToken);
        return await ReadJsonAsync<T>(response, cancellationToken);
    }

    public async Task<T> SendJsonAsync<T>(HttpMethod method, string relative, object body)
    {
        using var response = await SendAsync(method, relative, body);
        return await ReadJsonAsync<T>(response, CancellationToken.None);
    }

    // The whole body is read before returning, so the stream outlives the response.
    public async Task<Stream> SendForBytesAsync(HttpMethod method, string relative, object? body)
    {
        using var response = await SendAsync(method, relative, body);
        return new MemoryStream(await response.Content.ReadAsByteArrayAsync());
    }

    public static async Task<T> ReadJsonAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.StatusCode == HttpStatusCode.NoContent)
        {
            throw new HttpRequestException("The service answered with no content where JSON was expected.");
        }

        return await response.Content.ReadFromJsonAsync<T>(Options, cancellationToken)
            ?? throw new HttpRequestException("The service answered with an empty JSON body.");
    }

    public static string Escape(string segment) => Uri.EscapeDataString(segment);
}
