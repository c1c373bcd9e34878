/*
 * Sends JSON requests to the engine over a local named pipe, one exchange at a time. Each call
 * connects anew, writes a 4-byte length and the UTF-8 body, reads a length-prefixed reply, and
 * then sends one acknowledgement byte. It also builds account website addresses, but only from a
 * fixed list of routes.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;

namespace Relay.Settings;

internal sealed class EngineClient
{
    private readonly string pipe;
    /// <summary>
    /// One permit, so only one pipe exchange runs at a time. It is released in the finally block
    /// even after a timeout or failure.
    /// </summary>
    private readonly SemaphoreSlim serial = new(1, 1);

    public EngineClient(string endpoint)
    {
        pipe = endpoint;
    }

    public async Task<JsonObject> RequestAsync(JsonObject request, int timeoutMs = 8000)
    {
        // The timeout starts only after this wait, so time spent queued behind another request
        // does not count.
        await serial.WaitAsync();
        try
        {
            // One deadline covers connecting, writing, reading and acknowledging together. Expiry
            // surfaces as OperationCanceledException.
            using var timeout = new CancellationTokenSource(TimeSpan.FromMilliseconds(timeoutMs));
            using var client = new NamedPipeClientStream(
                ".", pipe, PipeDirection.InOut, PipeOptions.Asynchronous);
            await client.ConnectAsync(timeout.Token);
            var body = Encoding.UTF8.GetBytes(request.ToJsonString());
            // BitConverter uses the machine's byte order for both the length sent here and the
            // length read back.
            await client.WriteAsync(BitConverter.GetBytes(body.Length), timeout.Token);
            await client.WriteAsync(body, timeout.Token);
            var header = new byte[4];
            await client.ReadExactlyAsync(header, timeout.Token);
            var length = BitConverter.ToInt32(header);
            // Zero, negative and over-4-MiB lengths are rejected before any buffer is allocated.
            if (length is < 1 or > 4_194_304)
                throw new IOException(L10n.T("win.settings.engine.responseSize"));
            var response = new byte[length];
            await client.ReadExactlyAsync(response, timeout.Token);
            // The acknowledgement goes only after the whole reply has been read.
            await client.WriteAsync(new byte[] { 1 }, timeout.Token);
            return JsonNode.Parse(response)?.AsObject()
                ?? throw new IOException(L10n.T("win.settings.engine.responseInvalid"));
        }
        finally
        {
            serial.Release();
        }
    }

    // A bare command that may take longer than a state request, such as export_diagnostic_logs.
    public Task<JsonObject> CommandAsync(string action, int timeoutMs) =>
        RequestAsync(new JsonObject { ["action"] = action }, timeoutMs);

    // The account website pages the Settings app opens, by route; any other route is refused.
    private static readonly string[] WebsiteRoutes = ["account", "pricing/", "contact/", "redeem", "support"];

    /// <summary>
    /// The route must match a listed entry exactly, so "pricing" without its slash is refused. An
    /// accepted route is appended to the fixed base address.
    /// </summary>
    public static string SupportedWebsiteUri(string route) =>
        WebsiteRoutes.Contains(route)
            ? "https://accounts.example/" + route
            : throw new ArgumentOutOfRangeException(nameof(route), route, "Unsupported website route");
}
