/*
 * Carries the outcome of a failed API call: the HTTP status (0 when no answer came), a
 * machine-readable code, the request id, and any details or retry hint from the server's error
 * body. IsTransient and IsConnectionProblem sort the failure for callers, and Describe formats it
 * as one log line.
 */
using System;
using Newtonsoft.Json.Linq;

namespace dorraTro.Api
{
    /// A request that did not succeed: no answer, an unreadable answer, or any
    /// status other than 200. The code is the server's own where it gave one.
    public sealed class ApiException : Exception
    {
        /// No answer arrived at all: DNS, refused connection.
        public const string NetworkError = "network_error";
        /// <summary>
        /// Set with status 0 when the request's own ten-second limit ran out.
        /// </summary>
        public const string Timeout = "timeout";
        /// <summary>
        /// Set with status 200 when the answer could not be read or was empty.
        /// </summary>
        public const string BadResponse = "bad_response";

        public ApiException(int status, string code, string message, string requestId = null,
            JObject details = null, int? retryAfterSeconds = null, Exception inner = null)
            : base(message, inner)
        {
            Status = status;
            Code = code;
            RequestId = requestId;
            Details = details;
            RetryAfterSeconds = retryAfterSeconds;
        }

        public int Status { get; private set; }
        public string Code { get; private set; }
        public string RequestId { get; private set; }
        public JObject Details { get; private set; }
        public int? RetryAfterSeconds { get; private set; }

        /// Worth retrying later: no answer, rate limited or a server failure,
        /// rather than the request being refused.
        public bool IsTransient
        {
            // Status 0 covers both network errors and timeouts. A bad_response carries 200 and is
            // therefore not transient.
            get { return Status == 0 || Status == 429 || Status >= 500; }
        }

        /// The administrator's connection is wrong (bad key, wrong domain,
        /// unknown store), not a passing condition.
        public bool IsConnectionProblem
        {
            // Matches only the server's own codes, never the http_ fallback codes that Refusal
            // builds.
            get { return Code == "unauthorized" || Code == "domain_mismatch" || Code == "store_not_found"; }
        }

        public string Describe()
        {
            // For example, status 0 with code timeout gives "timeout: No answer from …" with no
            // HTTP part. The request tag appears only when an id was known.
            return Code + (Status > 0 ? " (HTTP " + Status + ")" : "") + ": " + Message
                + (RequestId != null ? " [request " + RequestId + "]" : "");
        }
    }
}
