/*
 * Sends test requests to the running service as JSON over HTTP, at SERVICE_URL or a local default;
 * every route replies with Status, Message and a Response that is itself JSON text.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace MobileServices.Tests
{
    public class Result
    {
        public int Status { get; set; }
        public string Message { get; set; }
        public string Response { get; set; }
    }

    // Calls the running service over HTTP, as the apps do.
    public static class Service
    {
        public const string AppKey = "YOUR_APP_KEY";
        /// <summary>
        /// One shared client for all tests, with a long timeout for slow database calls.
        /// </summary>
        static readonly HttpClient Client = new HttpClient
        {
            BaseAddress = new Uri(Environment.GetEnvironmentVariable("SERVICE_URL") ?? "http://127.0.0.1:8080/"),
            Timeout = TimeSpan.FromSeconds(120)
        };

        public static string Get(string route)
        {
            HttpResponseMessage response = Client.GetAsync(route).Result;
            // A non-success HTTP status throws, so a 403 seen in Result.Status comes from the
            // reply body.
            response.EnsureSuccessStatusCode();
            // The body is expected to be a JSON string literal, which is unwrapped to plain text.
            return JsonSerializer.Deserialize<string>(response.Content.ReadAsStringAsync().Result);
        }

        public static string PostString(string route, object body)
        {
            HttpResponseMessage response = Client.PostAsJsonAsync(route, body).Result;
            response.EnsureSuccessStatusCode();
            return response.Content.ReadAsStringAsync().Result;
        }

        public static Result Post(string route, object body)
        {
            // System.Text.Json matches names case-sensitively by default, so the reply must use
            // Status, Message and Response exactly.
            return JsonSerializer.Deserialize<Result>(PostString(route, body));
        }

        public static JsonElement Rows(string json)
        {
            // Parses Response text so rows can be indexed or enumerated.
            return JsonDocument.Parse(json).RootElement;
        }
    }
}
