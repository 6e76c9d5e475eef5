/*
 * Stand-in for the store's plugin API, not the real service. It serves /v1/plugin/ on one
 * 127.0.0.1 address from the state that StoreState reads from a JSON data file: every request must
 * carry one of the file's keys in X-Dorratro-Key, every answer carries an X-Request-Id, and a
 * refusal has the error body that the plugin's ApiClient reads. One line on standard output tells
 * what each request did.
 *
 *     dotnet run --project stubs/StoreApi -- stubs/StoreApi/store.json http://127.0.0.1:5080
 */
using System;
using System.Text.Json.Serialization;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace StoreApi
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: StoreApi <data file> <http://127.0.0.1:port>");
                Environment.ExitCode = 2;
                return;
            }

            Create(StoreState.Read(args[0]), args[1]).Run();
        }

        /// <summary>The API on <paramref name="url"/>, which must be a 127.0.0.1 address.</summary>
        public static WebApplication Create(StoreState store, string url)
        {
            if (new Uri(url).Host != "127.0.0.1")
            {
                throw new ArgumentException("the store API stand-in listens on 127.0.0.1 only, not " + url);
            }

            WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.UseUrls(url);
            builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull);
            WebApplication app = builder.Build();

            int requests = 0;
            app.Use(async (context, next) =>
            {
                string requestId = "req_" + Interlocked.Increment(ref requests);
                context.Items["requestId"] = requestId;
                context.Response.Headers["X-Request-Id"] = requestId;
                KeyEntry key = store.KeyFor(context.Request.Headers["X-Dorratro-Key"]);
                if (key == null)
                {
                    Console.WriteLine("[api] " + requestId + " " + context.Request.Method + " " + context.Request.Path + ": refused, unknown key");
                    await Refuse(context, new Refusal(401, "unauthorized", "The key is not a key of this store.")).ExecuteAsync(context);
                    return;
                }

                context.Items["key"] = key;
                await next();
            });

            app.MapGet("/v1/plugin/handshake", (HttpContext context) =>
                Handle(context, key => store.Handshake(key)));
            app.MapPost("/v1/plugin/deliveries/claim", (HttpContext context, ClaimBody body) =>
                Handle(context, key => store.Claim(key, body)));
            app.MapPost("/v1/plugin/deliveries/{id}/complete", (HttpContext context, string id, SettleBody body) =>
                Handle(context, key => store.Complete(id, body.ClaimToken)));
            app.MapPost("/v1/plugin/deliveries/{id}/fail", (HttpContext context, string id, SettleBody body) =>
                Handle(context, key => store.Fail(id, body)));
            app.MapPost("/v1/plugin/heartbeat", (HttpContext context, HeartbeatBody body) =>
                Handle(context, key => store.Heartbeat(key, body)));
            app.MapFallback((HttpContext context) =>
                Handle(context, key => throw new Refusal(404, "not_found", "There is no " + context.Request.Method + " " + context.Request.Path + ".")));
            return app;
        }

        /// <summary>Runs one request's work for the caller's key; a refusal becomes the error body.</summary>
        static IResult Handle(HttpContext context, Func<KeyEntry, (object Body, string Outcome)> work)
        {
            KeyEntry key = (KeyEntry)context.Items["key"];
            string what = context.Items["requestId"] + " key " + key.Id + " " + context.Request.Method + " " + context.Request.Path;
            try
            {
                (object body, string outcome) = work(key);
                Console.WriteLine("[api] " + what + ": " + outcome);
                return Results.Json(body);
            }
            catch (Refusal refusal)
            {
                Console.WriteLine("[api] " + what + ": refused, " + refusal.Status + " " + refusal.Code + " (" + refusal.Message + ")");
                return Refuse(context, refusal);
            }
        }

        static IResult Refuse(HttpContext context, Refusal refusal)
        {
            return Results.Json(new
            {
                error = new { code = refusal.Code, message = refusal.Message, details = refusal.Details },
                requestId = context.Items["requestId"]
            }, statusCode: refusal.Status);
        }
    }
}
