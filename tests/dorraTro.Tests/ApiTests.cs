/*
 * The rules of reaching the store: ConnectionSettings' checks of the configuration and the import
 * of dorratro.json, and how ApiClient reads refusals, odd answers and a server that is not there.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using dorraTro.Api;
using Xunit;

namespace dorraTro.Tests
{
    public sealed class ApiTests
    {
        /// <summary>
        /// Builds a Configuration from only the address, key and server id, so each check of
        /// ConnectionSettings.From can be tried alone. It returns null when the settings are
        /// refused; problem then holds the reason and warning any remark on settings that are still
        /// accepted.
        /// </summary>
        static ConnectionSettings From(string apiUrl, string key, string serverId, out string problem, out string warning)
        {
            var config = new Configuration { ApiUrl = apiUrl, Key = key, ServerId = serverId };
            return ConnectionSettings.From(config, out problem, out warning);
        }

        [Fact]
        public void AddressFormsAndThePlainHttpWarning()
        {
            string problem, warning;
            // A trailing "/v1/plugin/" and slash are cut off, leaving the bare origin as ApiUrl,
            // and an https address draws no warning.
            Assert.Equal("https://shop.example", From("https://shop.example/v1/plugin/", Harness.Key, "", out problem, out warning).ApiUrl);
            Assert.Null(warning);
            // An address with a query string is refused like one with another scheme.
            Assert.Null(From("https://shop.example?x=1", Harness.Key, "", out problem, out warning));
            Assert.Contains("must be an http(s) address", problem);
            Assert.Null(From("ftp://shop.example", Harness.Key, "", out problem, out warning));

            // Plain HTTP to a remote host is accepted but warned about. The localhost case below
            // shows that a loopback address is not warned about.
            Assert.NotNull(From("http://shop.example", Harness.Key, "", out problem, out warning));
            Assert.Contains("plain HTTP", warning);
            From("http://localhost:5080", Harness.Key, "", out problem, out warning);
            Assert.Null(warning);
        }

        [Fact]
        public void KeyAndServerIdForms()
        {
            string problem, warning;
            // A key of the right shape is refused when it is a test key.
            Assert.Null(From("https://shop.example", "adk_test_0123456789abcdef_" + new string('0', 48), "", out problem, out warning));
            Assert.Contains("is a test key", problem);
            // A live key with the wrong shape is refused with a different message.
            Assert.Null(From("https://shop.example", "adk_live_XYZ", "", out problem, out warning));
            Assert.Contains("is not an dorraTro store key", problem);

            // An empty ServerId leaves Server null. The masked key is only the shortened form
            // ending in "...", so the full key never has to be printed.
            ConnectionSettings settings = From("https://shop.example", Harness.Key, "", out problem, out warning);
            Assert.Null(settings.Server);
            Assert.Equal("adk_9924774a1ae12b55_...", settings.MaskedKey);
            Assert.Equal("eu-west-2", From("https://shop.example", Harness.Key, "eu-west-2", out problem, out warning).Server);
            // A ServerId with capitals, and one of 41 characters, are both refused; only the last
            // problem is checked for naming ServerId.
            Assert.Null(From("https://shop.example", Harness.Key, "Upper", out problem, out warning));
            Assert.Null(From("https://shop.example", Harness.Key, new string('a', 41), out problem, out warning));
            Assert.Contains("ServerId", problem);
        }

        [Fact]
        public void LegacyFileNeverOverwritesAKey()
        {
            // A dorratro.json with another key and address is written next to a configuration that
            // already has a key.
            string folder = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(folder, "dorratro.json"), "{\"key\":\"adk_other\",\"apiUrl\":\"https://old.example\"}");
            var config = new Configuration { ApiUrl = "https://platform.example", Key = Harness.Key, ServerId = "" };

            // TakeLegacyFile reports that it took nothing, and the configured key and address stay
            // as they were.
            Assert.False(ConnectionSettings.TakeLegacyFile(config, folder));
            Assert.Equal(Harness.Key, config.Key);
            Assert.Equal("https://platform.example", config.ApiUrl);
            Directory.Delete(folder, true);
        }

        [Fact]
        public async Task RefusalWithTheErrorBody()
        {
            using (var server = new Harness(load: false))
            using (var client = new ApiClient(server.ApiUrl, "adk_wrong", "test"))
            {
                // A 401 is read from the JSON error body: its code, message and a request id
                // beginning "req_". It counts as a connection problem but not as transient, so
                // waiting alone will not cure it.
                var error = await Assert.ThrowsAsync<ApiException>(() => client.HandshakeAsync(CancellationToken.None));
                Assert.Equal(401, error.Status);
                Assert.Equal("unauthorized", error.Code);
                Assert.Equal("The key is not a key of this store.", error.Message);
                Assert.StartsWith("req_", error.RequestId);
                Assert.True(error.IsConnectionProblem);
                Assert.False(error.IsTransient);
            }
        }

        [Fact]
        public async Task RefusalWithOnlyAStatus()
        {
            // A 502 whose body is not JSON falls back to a code built from the status and a
            // message from the status line, and counts as transient. Content-Length 7 matches
            // "<html/>" so the client reads the whole body.
            var error = await Answer("HTTP/1.1 502 Bad Gateway\r\nContent-Length: 7\r\n\r\n<html/>");
            Assert.Equal("http_502", error.Code);
            Assert.Equal("HTTP 502 Bad Gateway", error.Message);
            Assert.True(error.IsTransient);
        }

        [Fact]
        public async Task RetryAfterHeaderWinsOverTheDetails()
        {
            // body.Length serves as Content-Length because every character is one ASCII byte. A
            // Retry-After header of 7 wins over retryAfterSeconds 30 in the details, which are
            // used only when the header is absent.
            const string body = "{\"error\":{\"code\":\"rate_limited\",\"message\":\"slow down\",\"details\":{\"retryAfterSeconds\":30}}}";
            Assert.Equal(7, (await Answer("HTTP/1.1 429 Too Many Requests\r\nRetry-After: 7\r\nContent-Length: " + body.Length + "\r\n\r\n" + body)).RetryAfterSeconds);
            Assert.Equal(30, (await Answer("HTTP/1.1 429 Too Many Requests\r\nContent-Length: " + body.Length + "\r\n\r\n" + body)).RetryAfterSeconds);
        }

        [Fact]
        public async Task UnreadableAnswerToASuccess()
        {
            // A 200 whose body cannot be read as JSON still fails, as BadResponse, keeping status
            // 200.
            var error = await Answer("HTTP/1.1 200 OK\r\nContent-Length: 6\r\n\r\n<html>");
            Assert.Equal(ApiException.BadResponse, error.Code);
            Assert.Equal(200, error.Status);
        }

        [Fact]
        public async Task ServerThatCannotBeReached()
        {
            // A free port is reserved and released at once, so nothing listens there when the
            // client connects.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            using (var client = new ApiClient("http://127.0.0.1:" + port, Harness.Key, "test"))
            {
                // A refused connection has no HTTP status, so Status is 0; it is reported as
                // NetworkError and counted as transient.
                var error = await Assert.ThrowsAsync<ApiException>(() => client.HandshakeAsync(CancellationToken.None));
                Assert.Equal(ApiException.NetworkError, error.Code);
                Assert.Equal(0, error.Status);
                Assert.True(error.IsTransient);
            }
        }

        /// <summary>What ApiClient makes of one raw HTTP answer to a handshake.</summary>
        static async Task<ApiException> Answer(string response)
        {
            // Port 0 lets the system choose a free loopback port; the client reads it back from
            // LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task serve = Task.Run(() =>
            {
                // Serves exactly one connection: it reads the request's header lines up to the
                // blank line and ignores any body. It then writes the raw response as ASCII bytes
                // and closes the socket, which ends the answer.
                using (var socket = listener.AcceptTcpClient())
                {
                    var stream = socket.GetStream();
                    var request = new StreamReader(stream, Encoding.ASCII);
                    while (request.ReadLine().Length > 0)
                    {
                    }

                    byte[] bytes = Encoding.ASCII.GetBytes(response);
                    stream.Write(bytes, 0, bytes.Length);
                }
            });
            using (var client = new ApiClient("http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port, Harness.Key, "test"))
            {
                var error = await Assert.ThrowsAsync<ApiException>(() => client.HandshakeAsync(CancellationToken.None));
                // The serving task is awaited so any failure in it fails the test, and the
                // listener is stopped only after the one connection is done.
                await serve;
                listener.Stop();
                return error;
            }
        }
    }
}
