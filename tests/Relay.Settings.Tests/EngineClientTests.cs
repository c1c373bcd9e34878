using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;
using Relay.Engine;
using Relay.Settings;
using Xunit;

public class EngineClientTests
{
    // Serves one request on the pipe: reads the framed request, answers with the
    // given length header and body, then reads the one-byte ack.
    static async Task<string> ServeOnce(string name, int length, byte[] body)
    {
        using var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        await server.WaitForConnectionAsync();
        var header = new byte[4];
        await server.ReadExactlyAsync(header);
        var request = new byte[BitConverter.ToInt32(header)];
        await server.ReadExactlyAsync(request);
        await server.WriteAsync(BitConverter.GetBytes(length));
        await server.WriteAsync(body);
        // The server waits for the ack only when a full, non-empty body was sent. For the
        // four-byte null body it still waits, so that case finishes only if the client
        // acknowledges the read body before rejecting its contents.
        if (length > 0 && body.Length == length) await server.ReadExactlyAsync(new byte[1]);
        return Encoding.UTF8.GetString(request);
    }

    [Fact]
    public async Task RequestIsFramedAndAnswerParsed()
    {
        var name = "relay-test-" + Guid.NewGuid().ToString("N");
        var answer = Encoding.UTF8.GetBytes("{\"ok\":true}");
        // Not awaited here, so the server is already waiting for a connection while RequestAsync
        // connects.
        var served = ServeOnce(name, answer.Length, answer);
        var reply = await new EngineClient(name).RequestAsync(new JsonObject { ["action"] = "state" });
        Assert.True((bool)reply["ok"]!);
        // The request arrives as compact JSON with no whitespace, carrying exactly the fields the
        // JsonObject was built with.
        Assert.Equal("{\"action\":\"state\"}", await served);
    }

    [Theory]
    [InlineData(0, "", "win.settings.engine.responseSize")]
    [InlineData(4_194_305, "", "win.settings.engine.responseSize")]
    [InlineData(4, "null", "win.settings.engine.responseInvalid")]
    public async Task BadAnswersAreRefused(int length, string body, string key)
    {
        var name = "relay-test-" + Guid.NewGuid().ToString("N");
        var served = ServeOnce(name, length, Encoding.UTF8.GetBytes(body));
        var error = await Assert.ThrowsAsync<IOException>(
            () => new EngineClient(name).RequestAsync(new JsonObject { ["action"] = "state" }));
        // The expected text is looked up through the same L10n.T call, so the comparison holds
        // whatever language the strings resolve to.
        Assert.Equal(L10n.T(key), error.Message);
        // Awaiting the server afterwards surfaces any exception it raised and keeps the pipe from
        // outliving the test.
        await served;
    }

    [Fact]
    public async Task DesktopSessionReadsTheStateAndSavesThroughTheEngine()
    {
        var name = "relay-test-" + Guid.NewGuid().ToString("N");
        using var stop = new CancellationTokenSource();
        var serving = new EngineStandIn().ServeAsync(name, stop.Token);
        var engine = new EngineClient(name);
        var state = await engine.RequestAsync(new JsonObject { ["action"] = "state", ["home_visible"] = true });
        Assert.True((bool)state["ok"]!);
        // Checked first so that the later save of dark is a visible change rather than a value
        // that was already set.
        Assert.NotEqual("dark", (string?)state["config"]!["appearance"]);
        var saved = await engine.RequestAsync(new JsonObject { ["action"] = "save", ["key"] = "appearance", ["value"] = "dark" });
        Assert.Equal("dark", (string?)saved["config"]!["appearance"]);
        // EngineStandIn keeps serving until its token is cancelled, so the test cancels it and
        // then awaits it to let it end.
        stop.Cancel();
        await serving;
    }

    [Fact]
    public async Task CommandWaitsLongerThanAStateRequest()
    {
        var name = "relay-test-" + Guid.NewGuid().ToString("N");
        var answer = Encoding.UTF8.GetBytes("{\"ok\":true,\"path\":\"d.zip\"}");
        // The pipe is not created until nine seconds have passed, so the client must keep waiting
        // for a server. With 85000 passed to CommandAsync, the call is expected to outlast that
        // delay.
        var served = Task.Run(async () => { await Task.Delay(TimeSpan.FromSeconds(9)); return await ServeOnce(name, answer.Length, answer); });
        var reply = await new EngineClient(name).CommandAsync("export_diagnostic_logs", 85000);
        Assert.Equal("d.zip", (string?)reply["path"]);
        Assert.Equal("{\"action\":\"export_diagnostic_logs\"}", await served);
    }

    [Fact]
    public void OnlyTheAccountRoutesMakeWebsiteAddresses()
    {
        Assert.Equal("https://accounts.example/pricing/", EngineClient.SupportedWebsiteUri("pricing/"));
        // A relative route is joined onto the account site base, while a full address on another
        // host is refused with ArgumentOutOfRangeException.
        Assert.Throws<ArgumentOutOfRangeException>(() => EngineClient.SupportedWebsiteUri("https://evil.example/"));
    }
}
