/*
 * Sends JSON requests through a shared HttpClient and turns every failure into an ApiException
 * that carries a status and a stable code. Both SendAsync overloads go through SendCoreAsync. It
 * builds the request, applies an optional per-request timeout, and either returns a success
 * response or throws. The typed overload then deserializes the body, and the untyped one just
 * disposes the response. Both directions use ApiJson.Options.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;

namespace DorvaVia.Core.Api
{
    /// <summary>
    /// Shared plumbing for web-API clients: executes a request and translates
    /// HTTP/network/error-envelope failures into <see cref="ApiException"/>.
    /// </summary>
    public abstract class ApiClientBase
    {
        protected ApiClientBase(HttpClient http) => Http = http;

        protected HttpClient Http { get; }

        /// <summary>
        /// The binary's version, sent as X-Client-Version.
        /// </summary>
        public static string? ClientVersion { get; set; }

        /// <summary>
        /// Null means no deadline beyond the HttpClient's own Timeout. A derived client overrides
        /// this to cap each request.
        /// </summary>
        protected virtual TimeSpan? RequestTimeout => null;

        /// <summary>Send a request and deserialize the JSON response body.</summary>
        protected async Task<T> SendAsync<T>(HttpMethod method, string path, object? body = null, CancellationToken ct = default)
        {
            using var response = await SendCoreAsync(method, path, body, ct);
            // A body of JSON null deserializes to null. That is reported with the success status
            // and code bad_response instead of being returned.
            return await response.Content.ReadFromJsonAsync<T>(ApiJson.Options, ct)
                   ?? throw new ApiException((int)response.StatusCode, "bad_response", "Empty response.");
        }

        /// <summary>Send a request that returns no body (204 on success).</summary>
        protected async Task SendAsync(HttpMethod method, string path, object? body = null, CancellationToken ct = default)
        {
            using var _ = await SendCoreAsync(method, path, body, ct);
        }

        /// <summary>
        /// Returns only success responses, which the caller owns and must dispose. Every failure
        /// path throws instead.
        /// </summary>
        private async Task<HttpResponseMessage> SendCoreAsync(HttpMethod method, string path, object? body, CancellationToken ct)
        {
            using var request = new HttpRequestMessage(method, path);
            if (body is not null)
                request.Content = JsonContent.Create(body, options: ApiJson.Options);
            if (ClientVersion is not null)
                request.Headers.TryAddWithoutValidation("X-Client-Version", ClientVersion);

            // A linked source is created only when a timeout applies, so its token trips on either
            // the caller's cancellation or the deadline.
            var timeout = RequestTimeout is { } value
                ? CancellationTokenSource.CreateLinkedTokenSource(ct)
                : null;

            try
            {
                if (timeout is not null)
                    timeout.CancelAfter(RequestTimeout!.Value);

                HttpResponseMessage response;
                try
                {
                    // If the timeout fires while ct is still live, the resulting
                    // TaskCanceledException is reported as network_error with status 0. A
                    // cancellation by the caller propagates unchanged.
                    response = await Http.SendAsync(request, timeout?.Token ?? ct);
                }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or ObjectDisposedException && !ct.IsCancellationRequested)
                {
                    throw new ApiException(0, "network_error", ex.Message);
                }

                if (response.IsSuccessStatusCode)
                    return response;

                // Disposes the failed response when the exception below is thrown, since it is
                // never handed back.
                using var failedResponse = response;
                ApiError? error = null;
                try
                {
                    error = await failedResponse.Content.ReadFromJsonAsync<ApiError>(ApiJson.Options, ct);
                }
                catch (Exception ex) when (ex is System.Text.Json.JsonException or NotSupportedException)
                {
                    // Not every failure has a JSON body (proxy pages, etc.);
                    // fall back to a code derived from the status.
                }

                var status = (int)failedResponse.StatusCode;
                // The envelope's code wins. Otherwise the status picks one: a 429 proxy page with
                // no JSON body yields rate_limited with the reason phrase as message, and a 502
                // yields server_error.
                var code = error?.Code ?? (status switch
                {
                    401 => "unauthorized",
                    403 => "forbidden",
                    404 => "not_found",
                    429 => "rate_limited",
                    _ => "server_error",
                });
                throw new ApiException(status, code, error?.Message ?? failedResponse.ReasonPhrase ?? code);
            }
            finally
            {
                timeout?.Dispose();
            }
        }
    }
}
