using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;

namespace Relay.Settings;

internal sealed class EngineClient
{
    private readonly string pipe;
    private readonly SemaphoreSlim serial = new(1, 1);

    public EngineClient(string endpoint)
    {
        pipe = endpoint;
    }

    public async Task<JsonObject> RequestAsync(JsonObject request)
    {
        await serial.WaitAsync();
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            using var client = new NamedPipeClientStream(
                ".", pipe, PipeDirection.InOut, PipeOptions.Asynchronous);
            await client.ConnectAsync(timeout.Token);
            var body = Encoding.UTF8.GetBytes(request.ToJsonString());
            await client.WriteAsync(BitConverter.GetBytes(body.Length), timeout.Token);
            await client.WriteAsync(body, timeout.Token);
            var header = new byte[4];
            await client.ReadExactlyAsync(header, timeout.Token);
            var length = BitConverter.ToInt32(header);
            if (length is < 1 or > 4_194_304)
                throw new IOException(L10n.T("win.settings.engine.responseSize"));
            var response = new byte[length];
            await client.ReadExactlyAsync(response, timeout.Token);
            await client.WriteAsync(new byte[] { 1 }, timeout.Token);
            return JsonNode.Parse(response)?.AsObject()
                ?? throw new IOException(L10n.T("win.settings.engine.responseInvalid"));
        }
        finally
        {
            serial.Release();
        }
    }
}
