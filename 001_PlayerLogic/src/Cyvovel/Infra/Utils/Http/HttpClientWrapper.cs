using System.Net.Http.Json;

namespace Cyvovel.Infra.Utils.Http;

using Task = System.Threading.Tasks.Task;

public class HttpClientWrapper : IHttpClientWrapper
{
    private readonly HttpClient _httpClient;

    public HttpClientWrapper(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public Task<HttpResponseMessage> GetAsync(string url, IDictionary<string, string> headers = null, CancellationToken token = default)
    {
        return SendAsync(HttpMethod.Get, url, null, headers, token);
    }

    public Task<HttpResponseMessage> DeleteAsync(string url, IDictionary<string, string> headers = null, CancellationToken token = default)
    {
        return SendAsync(HttpMethod.Delete, url, null, headers, token);
    }

    public Task<T> GetFromJsonAsync<T>(string url, CancellationToken token = default)
    {
        return _httpClient.GetFromJsonAsync<T>(url, token);
    }

    public Task<HttpResponseMessage> SendRawDataAsync(HttpMethod method, string url, string body,
        IDictionary<string, string> headers = null, CancellationToken token = default)
    {
        return SendAsync(method, url, new StringContent(body ?? string.Empty), headers, token);
    }

    public Task<HttpResponseMessage> SendFormUrlEncodedDataAsync(HttpMethod method, string url, IDictionary<string, string> formData,
        IDictionary<string, string> headers = null, CancellationToken token = default)
    {
        return SendAsync(method, url, new FormUrlEncodedContent(formData ?? new Dictionary<string, string>()), headers, token);
    }

    public Task<HttpResponseMessage> SendMultipartFormDataAsync(HttpMethod method, string url, IDictionary<string, string> formData,
        IDictionary<string, string> headers = null, CancellationToken token = default)
    {
        var content = new MultipartFormDataContent();
        foreach (var field in formData ?? new Dictionary<string, string>())
        {
            content.Add(new StringContent(field.Value ?? string.Empty), field.Key);
        }

        return SendAsync(method, url, content, headers, token);
    }

    public async Task DownloadFileAsync(string url, string destinationPath, CancellationToken token = default)
    {
        using var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        await using var file = File.Create(destinationPath);
        await response.Content.CopyToAsync(file, token);
    }

    private Task<HttpResponseMessage> SendAsync(HttpMethod method, string url, HttpContent content,
        IDictionary<string, string> headers, CancellationToken token)
    {
        var request = new HttpRequestMessage(method, url) { Content = content };
        // "UsingSensitiveData" is the caller's note that the values are sensitive, not a header to send.
        foreach (var header in (headers ?? new Dictionary<string, string>()).Where(header => header.Key != "UsingSensitiveData"))
        {
            if (request.Headers.TryAddWithoutValidation(header.Key, header.Value))
            {
                continue;
            }

            // Content headers (Content-Type and the like) are refused on the request; they replace
            // the body's own.
            if (content != null)
            {
                content.Headers.Remove(header.Key);
                content.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
        }

        return _httpClient.SendAsync(request, token);
    }
}
