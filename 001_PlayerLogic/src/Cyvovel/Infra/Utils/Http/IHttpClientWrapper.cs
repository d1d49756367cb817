namespace Cyvovel.Infra.Utils.Http;

using Task = System.Threading.Tasks.Task;

/// <summary>
/// HTTP calls of the player. Headers are sent with the request; content headers such as
/// Content-Type go onto the body.
/// </summary>
public interface IHttpClientWrapper
{
    Task<HttpResponseMessage> GetAsync(string url, IDictionary<string, string> headers = null, CancellationToken token = default);

    Task<HttpResponseMessage> DeleteAsync(string url, IDictionary<string, string> headers = null, CancellationToken token = default);

    /// <summary>
    /// Reads the reply body as JSON, property names matched without regard to case.
    /// </summary>
    Task<T> GetFromJsonAsync<T>(string url, CancellationToken token = default);

    /// <summary>
    /// Sends <paramref name="body"/> as text; a Content-Type header replaces the text/plain default.
    /// </summary>
    Task<HttpResponseMessage> SendRawDataAsync(HttpMethod method, string url, string body,
        IDictionary<string, string> headers = null, CancellationToken token = default);

    Task<HttpResponseMessage> SendFormUrlEncodedDataAsync(HttpMethod method, string url, IDictionary<string, string> formData,
        IDictionary<string, string> headers = null, CancellationToken token = default);

    Task<HttpResponseMessage> SendMultipartFormDataAsync(HttpMethod method, string url, IDictionary<string, string> formData,
        IDictionary<string, string> headers = null, CancellationToken token = default);

    /// <summary>
    /// Saves the reply body to <paramref name="destinationPath"/>; a reply that is not a success throws.
    /// </summary>
    Task DownloadFileAsync(string url, string destinationPath, CancellationToken token = default);
}
