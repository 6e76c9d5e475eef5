/*
 * Wraps one HttpClient for the plugin API under the configured address. Each public method
 * supplies only an HTTP verb, a relative path and a body, and SendAsync does the rest. SendAsync
 * serialises POST bodies with ApiJson.Settings and applies a ten-second limit linked to the
 * caller's token. It turns every outcome other than a readable 200 answer into an ApiException.
 * Refusal reads the server's error envelope and retry hint when there is one, and falls back to
 * the HTTP status otherwise. The instance owns its HttpClient, so Dispose must come after the last
 * call.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace dorraTro.Api
{
    /// The plugin's HTTP client. Only this file knows what a URL, a header or
    /// a status code looks like.
    ///
    /// The key travels in X-Dorratro-Key and appears in no address.
    public sealed class ApiClient : IDisposable
    {
        public const string KeyHeader = "X-Dorratro-Key";

        readonly HttpClient http;
        readonly Uri root;

        public ApiClient(string apiUrl, string key, string userAgent)
        {
            // Trailing slash: "handshake" relative to ".../v1/plugin/"
            // must NOT fall back to ".../v1/".
            root = new Uri(apiUrl.TrimEnd('/') + "/v1/plugin/");

            // Timeout is per request, not a global: the token passed to each
            // call decides how long this request may take.
            http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
            // TryAddWithoutValidation sets the key and user agent on every request without
            // checking their header format.
            http.DefaultRequestHeaders.TryAddWithoutValidation(KeyHeader, key);
            http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", userAgent);
            http.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

            // Send the body right away, without an Expect: 100-continue round.
            http.DefaultRequestHeaders.ExpectContinue = false;
        }

        public Task<HandshakeResponse> HandshakeAsync(CancellationToken cancellation)
        {
            // GET sends no body, because SendAsync sets content only for POST.
            return SendAsync<HandshakeResponse>(HttpMethod.Get, "handshake", null, cancellation);
        }

        public Task<ClaimResult> ClaimAsync(ClaimRequest request, CancellationToken cancellation)
        {
            return SendAsync<ClaimResult>(HttpMethod.Post, "deliveries/claim", request, cancellation);
        }

        public Task<Delivery> CompleteAsync(string deliveryId, string claimToken, CancellationToken cancellation)
        {
            // The id is escaped as a single path segment and the claim token travels in the body,
            // so id "a/b" becomes deliveries/a%2Fb/complete.
            return SendAsync<Delivery>(HttpMethod.Post, "deliveries/" + Segment(deliveryId) + "/complete",
                new CompleteRequest { ClaimToken = claimToken }, cancellation);
        }

        public Task<Delivery> FailAsync(string deliveryId, string claimToken, string reason, bool retry, CancellationToken cancellation)
        {
            // Reason and Retry are sent exactly as given; FailRequest always writes Retry, even
            // when false.
            return SendAsync<Delivery>(HttpMethod.Post, "deliveries/" + Segment(deliveryId) + "/fail",
                new FailRequest { ClaimToken = claimToken, Reason = reason, Retry = retry }, cancellation);
        }

        public Task<HeartbeatResponse> HeartbeatAsync(HeartbeatRequest request, CancellationToken cancellation)
        {
            return SendAsync<HeartbeatResponse>(HttpMethod.Post, "heartbeat", request, cancellation);
        }

        public void Dispose()
        {
            http.Dispose();
        }

        /// An id is not trusted to be path-safe; escaping keeps "/" from
        /// turning one id into two routes.
        static string Segment(string value)
        {
            // A null id is escaped as the empty string.
            return Uri.EscapeDataString(value ?? "");
        }

        /// How long one request may take, answered or not: a stalled
        /// connection is cut off rather than parking the caller forever.
        static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(10);

        async Task<T> SendAsync<T>(HttpMethod method, string path, object body, CancellationToken cancellation) where T : class
        {
            // The linked source cancels when either the caller's token fires or RequestTimeout
            // passes, whichever comes first.
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
            using (var request = new HttpRequestMessage(method, new Uri(root, path)))
            {
                if (method == HttpMethod.Post)
                {
                    // A POST without a body still sends "{}", so the server always receives a JSON
                    // object.
                    request.Content = new StringContent(body == null ? "{}" : JsonConvert.SerializeObject(body, ApiJson.Settings), Encoding.UTF8, "application/json");
                }

                // Only the scheme and authority of root go into the error texts below, never the
                // /v1/plugin/ path.
                string address = root.GetLeftPart(UriPartial.Authority);
                // The timer starts here, after the request and its body are built.
                timeout.CancelAfter(RequestTimeout);

                HttpResponseMessage response;
                try
                {
                    // ResponseContentRead buffers the whole body inside this timed call, so a slow
                    // body also counts against the limit. If the caller's own token fired, neither
                    // catch applies and the cancellation propagates unchanged. Only the internal
                    // timeout becomes ApiException.Timeout, with status 0.
                    response = await http.SendAsync(request, HttpCompletionOption.ResponseContentRead, timeout.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException exception) when (!cancellation.IsCancellationRequested)
                {
                    // "No answer" rather than .NET's "The operation was
                    // canceled", which reads as trouble on the administrator's side.
                    throw new ApiException(0, ApiException.Timeout,
                        "No answer from " + address + " within " + RequestTimeout.TotalSeconds + " seconds", null, null, null, exception);
                }
                catch (Exception exception) when (!cancellation.IsCancellationRequested && IsNetworkFailure(exception))
                {
                    // Network failures get status 0 and the message of the deepest inner
                    // exception. Exceptions that IsNetworkFailure does not recognise propagate
                    // unwrapped.
                    throw new ApiException(0, ApiException.NetworkError,
                        "Cannot reach " + address + ": " + Innermost(exception).Message, null, null, null, exception);
                }

                using (response)
                {
                    // The body is read before the status check, so a refusal can still be parsed
                    // for its error envelope.
                    string text = response.Content == null ? "" : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    string requestId = Header(response, "X-Request-Id");

                    // Only 200 counts as success; any other status, including 201 or 204, goes
                    // through Refusal.
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        throw Refusal(response, text, requestId);
                    }

                    T answer;
                    try
                    {
                        // ApiJson.Settings ignores unknown properties, so only malformed JSON
                        // reaches the catch.
                        answer = JsonConvert.DeserializeObject<T>(text, ApiJson.Settings);
                    }
                    catch (JsonException exception)
                    {
                        throw new ApiException(200, ApiException.BadResponse,
                            "Unreadable answer to " + method + " " + path + ": " + exception.Message, requestId, null, null, exception);
                    }

                    // Empty text or a literal null deserialises to null and is reported as a bad
                    // response, still with status 200.
                    if (answer == null)
                    {
                        throw new ApiException(200, ApiException.BadResponse, "Empty answer to " + method + " " + path, requestId);
                    }

                    return answer;
                }
            }
        }

        static ApiException Refusal(HttpResponseMessage response, string text, string requestId)
        {
            // Without an error envelope, a 404 ends up with code http_404 and message "HTTP 404"
            // followed by the response's reason phrase.
            int status = (int)response.StatusCode;
            string code = null;
            string message = null;
            JObject details = null;

            try
            {
                // JObject.Parse throws a JsonException subclass when the text is not a JSON
                // object, for example an HTML page or an array.
                var answer = JObject.Parse(text);
                var error = answer["error"] as JObject;
                if (error != null)
                {
                    code = (string)error["code"];
                    message = (string)error["message"];
                    details = error["details"] as JObject;
                }
                // The X-Request-Id header wins, and the body's requestId is used only when the
                // header is absent.
                if (requestId == null) requestId = (string)answer["requestId"];
            }
            catch (JsonException)
            {
                // The body was not JSON: a proxy page, an HTML failure notice.
                // The status code still says what the server thinks.
            }

            int? retryAfter = null;
            var header = response.Headers.RetryAfter;
            if (header != null && header.Delta.HasValue)
            {
                // The header's delta is rounded up, so 1.2 seconds becomes 2. A Retry-After given
                // as a date leaves Delta empty and is not used.
                retryAfter = (int)Math.Ceiling(header.Delta.Value.TotalSeconds);
            }
            // details.retryAfterSeconds is used only when the header gave none and the value is a
            // JSON integer, so 30.5 or "30" are ignored.
            if (retryAfter == null && details != null && details["retryAfterSeconds"] != null && details["retryAfterSeconds"].Type == JTokenType.Integer)
            {
                retryAfter = (int)details["retryAfterSeconds"];
            }

            // An empty code means the server wrote no error envelope; the
            // status stands in for it.
            return new ApiException(status, string.IsNullOrEmpty(code) ? "http_" + status : code,
                string.IsNullOrEmpty(message) ? "HTTP " + status + " " + response.ReasonPhrase : message,
                requestId, details, retryAfter);
        }

        static string Header(HttpResponseMessage response, string name)
        {
            System.Collections.Generic.IEnumerable<string> values;
            // Returns the first value of the header, or null when the header is absent.
            return response.Headers.TryGetValues(name, out values) ? values.FirstOrDefault() : null;
        }

        static bool IsNetworkFailure(Exception error)
        {
            // Only these exception types count as "cannot reach". Everything else leaves SendAsync
            // unchanged.
            return error is HttpRequestException || error is WebException || error is IOException || error is System.Net.Sockets.SocketException;
        }

        static Exception Innermost(Exception error)
        {
            while (error.InnerException != null) error = error.InnerException;
            // Follows InnerException to the end of the chain and returns the last exception.
            return error;
        }
    }
}
