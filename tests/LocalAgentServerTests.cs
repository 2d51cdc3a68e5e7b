/*
 * Starts the local agent server on its fixed port and checks, over real HTTP, four replies:
 * health, a hardware snapshot, a CORS preflight and an unknown path. It also checks that all four
 * carry the same CORS headers.
 */
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

// The server's port is fixed, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PCGCAgent.Tests;

public class LocalAgentServerTests
{
    [Fact]
    public async Task AnswersHealthHardwarePreflightAndUnknownPaths()
    {
        using var reader = new HardwareReader();
        using var server = new LocalAgentServer(() => reader.Read());
        server.Start();
        using var client = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:47831/") };

        var health = await client.GetAsync("health");
        Assert.Equal(HttpStatusCode.OK, health.StatusCode);
        // A parsed JObject keeps its keys in order, so comparing the two strings checks the key
        // order as well as the values.
        Assert.Equal(new JObject { ["ok"] = true, ["version"] = "0.1.5", ["port"] = 47831 }.ToString(), JObject.Parse(await health.Content.ReadAsStringAsync()).ToString());

        // The upper-case path with a trailing slash must still reach the hardware handler.
        var hardware = await client.GetAsync("HARDWARE/");
        Assert.Equal(HttpStatusCode.OK, hardware.StatusCode);
        var snapshot = JObject.Parse(await hardware.Content.ReadAsStringAsync());
        Assert.True((int)snapshot["ProcessCount"]! > 0);
        Assert.Equal("0.1.5", (string?)snapshot["AgentVersion"]);

        // OPTIONS on any path must answer 204 with no body.
        var preflight = await client.SendAsync(new HttpRequestMessage(HttpMethod.Options, "anything"));
        Assert.Equal(HttpStatusCode.NoContent, preflight.StatusCode);

        var unknown = await client.GetAsync("nothing-here");
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
        Assert.Equal("{\"ok\":false,\"error\":\"not_found\"}", await unknown.Content.ReadAsStringAsync());

        // Single() also fails if a header is sent twice, so each header must appear exactly once
        // on every response, including the 404.
        foreach (var response in new[] { health, hardware, preflight, unknown })
        {
            Assert.Equal("https://agent-web.example", response.Headers.GetValues("Access-Control-Allow-Origin").Single());
            Assert.Equal("GET, OPTIONS", response.Headers.GetValues("Access-Control-Allow-Methods").Single());
        }
    }
}
