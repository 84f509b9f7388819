/*
 * Runs the built ProcessHost under Mono and checks its JSON lines and exit codes. A single port
 * argument gets one answer naming the process that listens there, or an error. With --server it
 * prints a ready line, then answers each "id port" line from standard input under that id. The
 * test process opens its own loopback listener, so the expected owner is itself.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Xunit;

public class ProcessHostTests
{
    static (int Code, string[] Lines) Run(string input, params string[] args) =>
        Mono.Run("ProcessHost", input, args);

    static int FreePort()
    {
        // Binding port 0 lets the system pick an unused port, and stopping the probe leaves it
        // unbound, so a later lookup should find no listener on it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    // The test process itself listens, so it is the owner ProcessHost must name.
    static void AssertOwnListener(JsonElement result, int port)
    {
        Assert.Equal(port, result.GetProperty("port").GetInt32());
        Assert.Equal("127.0.0.1", result.GetProperty("address").GetString());
        Assert.Equal(Environment.ProcessId, result.GetProperty("pid").GetInt32());
        Assert.Equal(Environment.ProcessPath, result.GetProperty("executable").GetString());
        // started is a count of 100-nanosecond ticks, the form ToFileTimeUtc gives, so 20,000,000
        // ticks allow two seconds either side of the test process's start time.
        var started = long.Parse(result.GetProperty("started").GetString()!);
        var expected = Process.GetCurrentProcess().StartTime.ToFileTimeUtc();
        Assert.InRange(started, expected - 20_000_000, expected + 20_000_000);
    }

    [Theory]
    [InlineData("80")]
    [InlineData("70000")]
    [InlineData("abc")]
    [InlineData()]
    [InlineData("8080", "8081")]
    public void BadPortOrArgumentsAreRejected(params string[] args)
    {
        // Ports 80 and 70000, a non-number, no argument and two arguments all give exit code 1 and
        // the same single error line.
        var (code, lines) = Run("", args);
        Assert.Equal(1, code);
        Assert.Equal(new[] { "{\"error\":\"INVALID_MOD_PORT\"}" }, lines);
    }

    [Fact]
    public void OneShotNamesTheListeningProcess()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var (code, lines) = Run("", port.ToString());
            Assert.Equal(0, code);
            var result = JsonDocument.Parse(Assert.Single(lines)).RootElement;
            Assert.Equal(1, result.GetProperty("schema").GetInt32());
            AssertOwnListener(result, port);
        }
        finally { listener.Stop(); }
    }

    [Fact]
    public void OneShotReportsAPortNobodyListensOn()
    {
        var (code, lines) = Run("", FreePort().ToString());
        Assert.Equal(1, code);
        Assert.Equal(new[] { "{\"error\":\"NATIVE_LISTENER_NOT_FOUND\"}" }, lines);
    }

    [Fact]
    public void ServerAnswersEachRequestUnderItsId()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // The first request names the open listener and the second a port with no listener;
            // both get answers, so serving goes on after a not-found result.
            var (code, lines) = Run($"1 {port}\n2 {FreePort()}\n", "--server");
            Assert.Equal(0, code);
            Assert.Equal(3, lines.Length);
            Assert.Equal("{\"schema\":2,\"ready\":true}", lines[0]);
            var first = JsonDocument.Parse(lines[1]).RootElement;
            Assert.Equal(1, first.GetProperty("id").GetInt32());
            AssertOwnListener(first.GetProperty("result"), port);
            Assert.Equal("{\"schema\":2,\"id\":2,\"result\":{\"error\":\"NATIVE_LISTENER_NOT_FOUND\"}}", lines[2]);
        }
        finally { listener.Stop(); }
    }

    [Theory]
    [InlineData("bad")]
    [InlineData("3 +8080")]
    [InlineData("0 8080")]
    [InlineData("1 80")]
    [InlineData("1 8080                                                          x")]
    public void ServerEndsOnAMalformedLine(string line)
    {
        // The valid "1 8080" after the malformed line is never answered: the output holds only the
        // ready line and the error, and the exit code is 1.
        var (code, lines) = Run(line + "\n1 8080\n", "--server");
        Assert.Equal(1, code);
        Assert.Equal(new[] { "{\"schema\":2,\"ready\":true}", "{\"error\":\"NATIVE_PROCESS_UNVERIFIED\"}" }, lines);
    }
}
