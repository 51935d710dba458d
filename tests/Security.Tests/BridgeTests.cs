/*
 * Black-box tests that start the bridge program in a child process through Bridge, then check its
 * HTTP health, event-stream and preflight answers, its exit codes and its console output. Each
 * test owns its own process and port, and disposing the Bridge kills the process and deletes the
 * pins file. Pins are written to the file as text, while the bridge reports them as decimal
 * numbers, so "0x5A" shows up as 90.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

public class BridgeTests
{
    /// <summary>
    /// Exact body expected from /health and from / once the pins file "0x5A" has been read, since
    /// 0x5A is 90.
    /// </summary>
    const string Health90 = "{\"ok\":true,\"bridge\":\"ft245rl-web\",\"version\":\"1\",\"lastPin\":90}";

    [Fact]
    public async Task HealthReportsThePinsOnceTheFirstReadIsIn()
    {
        using var bridge = new Bridge("0x5A");
        // GetUntil retries until the first read is in, so earlier answers may lack lastPin;
        // equality is checked only on the last body it returns.
        Assert.Equal(Health90, await bridge.GetUntil("/health", "\"lastPin\":90"));
        Assert.Equal(Health90, await bridge.GetUntil("/", "\"lastPin\":90"));
    }

    [Fact]
    public async Task SignalsSendsTheCurrentPinsAndThenEachChange()
    {
        using var bridge = new Bridge("0x5A");
        await bridge.GetUntil("/health", "\"lastPin\":90");
        using var response = await bridge.Send(HttpMethod.Get, "/signals");
        Assert.Equal("text/event-stream", response.Content.Headers.ContentType.MediaType);
        using var reader = new StreamReader(await response.Content.ReadAsStreamAsync());
        using var bound = new CancellationTokenSource(Bridge.Bound);
        // The first event carries the pins already read, and ts only has to be digits; the single
        // token bounds both reads of this test together.
        Assert.Matches("^data: \\{\"j1\":90,\"j2\":0,\"ts\":\\d+\\}$", await reader.ReadLineAsync(bound.Token));

        File.WriteAllText(bridge.PinsFile, "60");
        string line;
        // Lines that are not data events, such as blank separators, are skipped until the event
        // for the new pins arrives.
        while (!(line = await reader.ReadLineAsync(bound.Token)).StartsWith("data: ")) {}
        Assert.Matches("^data: \\{\"j1\":60,\"j2\":0,\"ts\":\\d+\\}$", line);
    }

    [Fact]
    public async Task ADisconnectedSignalsClientGivesBackItsSocket()
    {
        using var bridge = new Bridge("0x5A");
        await bridge.GetUntil("/health", "\"lastPin\":90");
        int open;
        using (var sse = new TcpClient()) {
            sse.Connect(IPAddress.Loopback, bridge.Port);
            // Linger 0 makes closing the client reset the connection at once instead of closing it
            // gracefully.
            sse.LingerState = new LingerOption(true, 0);
            sse.GetStream().Write(Encoding.ASCII.GetBytes("GET /signals HTTP/1.1\r\n\r\n"));
            bridge.WaitForOutput("SSE client connected");
            // Counted while the client is still connected, so the bridge's socket for it is
            // included; reading /proc makes this Linux-only.
            open = bridge.Sockets();
        }
        // The next keep-alive, 15 s after the connection, finds the client gone.
        bridge.WaitForOutput("SSE client disconnected", TimeSpan.FromSeconds(20));
        Assert.Equal(open - 1, bridge.Sockets());
    }

    [Fact]
    public async Task OptionsAnswersThePreflightAndUnknownPathsAreNotFound()
    {
        using var bridge = new Bridge("0x5A");
        using var options = await bridge.Send(HttpMethod.Options, "/signals");
        Assert.Equal(HttpStatusCode.NoContent, options.StatusCode);
        Assert.Equal("GET, OPTIONS", string.Join(", ", options.Headers.GetValues("Access-Control-Allow-Methods")));
        Assert.Equal("*", options.Headers.GetValues("Access-Control-Allow-Origin").Single());

        using var missing = await bridge.Send(HttpMethod.Get, "/nope");
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
        Assert.Equal("Not found\n", await missing.Content.ReadAsStringAsync());
    }

    [Fact]
    public void WithoutADeviceTheBridgeExitsWith3()
    {
        // Null leaves the device variable unset.
        using var bridge = new Bridge(null);
        Assert.Equal(3, bridge.Exit());
        Assert.Contains("[error] FT245RL", bridge.Output);
    }

    [Fact]
    public void APortInUseExitsWith5()
    {
        var held = new TcpListener(IPAddress.Loopback, 0);
        held.Start();
        try {
            // The held listener keeps the port busy, so the bridge cannot bind it.
            using var bridge = new Bridge("0x5A", ((IPEndPoint)held.LocalEndpoint).Port);
            // While the error waits for Enter, the poll thread must not read the closed device.
            bridge.WaitForOutput("Enter");
            // Gives the poll thread time to log a warning if it were still reading.
            Thread.Sleep(500);
            Assert.Equal(5, bridge.Exit());
            Assert.DoesNotContain("[warn]", bridge.Output);
            Assert.Contains("[error] ポート " + bridge.Port, bridge.Output);
        } finally { held.Stop(); }
    }

    [Fact]
    public async Task AnOutOfRangePortLeavesTheEarlierOne()
    {
        // The out-of-range --port comes after the free port Bridge passes; health still answering
        // on that first port shows it was kept.
        using var bridge = new Bridge("0x5A", 0, "--port=70000");
        Assert.Equal(Health90, await bridge.GetUntil("/health", "\"lastPin\":90"));
    }

    [Fact]
    public void FailedReadsBringTheWarning()
    {
        using var bridge = new Bridge("no number here");
        bridge.WaitForOutput("[warn] FT_GetBitMode");
    }
}
