/*
 * Holds an HTTP response's content type, raw body and status, keeping the status both as its
 * number and as the enum name; HttpStatusCode.NotFound, for example, gives 404 and "NotFound".
 */
using System.Net;

namespace PlayerLogic.WebPlayer
{
    public class ApiCallResult
    {
        public string? ResponseType { get; set; }

        public int StatusCode { get; set; }

        public string? StatusCodeDescription { get; set; }

        public string? RawData { get; set; }

        public ApiCallResult(HttpStatusCode responseStatusCode, string? responseType, string? rawData)
        {
            ResponseType = responseType;
            StatusCode = (int)responseStatusCode;
            StatusCodeDescription = responseStatusCode.ToString();
            RawData = rawData;
        }
    }
}
