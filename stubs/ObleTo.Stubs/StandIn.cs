// Stand-in for the account server (HTTP) and the tunnel service (named pipe), in one process. The tunnel
// stand-in writes the config it is given to ObleTo.conf in its TunnelDir setting; it brings no tunnel up.
using System.IO.Pipes;
using System.Security.Cryptography;
using ObleTo.Shared;

StandIn.Build(args).Run();

public static class StandIn
{
    /// <summary>Host args (--urls, --webroot DIR) and settings Codes:&lt;code&gt;=&lt;expiry date&gt;, Endpoint, TunnelDir.</summary>
    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var bound = new Dictionary<string, (string Device, string Token)>(StringComparer.OrdinalIgnoreCase);
        var configs = new Dictionary<string, WireGuardConfig>();
        static string Key() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        string? DeviceOf(HttpRequest r)
        {
            var token = r.Headers.Authorization.ToString().Replace("Bearer ", "");
            lock (bound) return bound.Values.FirstOrDefault(b => b.Token == token).Device;
        }

        app.UseStaticFiles();
        app.MapPost("/api/activate", (Activation a) =>
        {
            if (app.Configuration[$"Codes:{a.Code}"] is not { } expiry) return Results.NotFound();
            if (DateTime.Parse(expiry) < DateTime.Today) return Results.StatusCode(StatusCodes.Status410Gone);
            lock (bound)
            {
                // Binding the code to this device revokes the old device's token.
                if (bound.TryGetValue(a.Code, out var held) && held.Device != a.Device && !a.Move) return Results.Conflict();
                var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
                bound[a.Code] = (a.Device, token);
                return Results.Ok(new { token });
            }
        });
        app.MapPost("/api/heartbeat", (HttpRequest r) => DeviceOf(r) is null ? Results.Unauthorized() : Results.Ok());
        app.MapGet("/api/config", (HttpRequest r) =>
        {
            if (DeviceOf(r) is not { } device) return Results.Unauthorized();
            lock (configs)
            {
                if (!configs.TryGetValue(device, out var config))
                    configs[device] = config = new WireGuardConfig(Key(), $"10.8.0.{configs.Count + 2}/32", Key(),
                        app.Configuration["Endpoint"] ?? "localhost:51820", "0.0.0.0/0", "");
                return Results.Ok(config);
            }
        });
        var conf = Path.Combine(app.Configuration["TunnelDir"] ?? Path.GetTempPath(), "ObleTo.conf");
        app.Lifetime.ApplicationStarted.Register(() => _ = ServeTunnelAsync(conf, app.Lifetime.ApplicationStopping));
        return app;
    }

    private static async Task ServeTunnelAsync(string conf, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            await using var pipe = new NamedPipeServerStream(IpcConstants.PipeName, PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            await pipe.WaitForConnectionAsync(ct);
            try
            {
                var request = await IpcMessage.ReadAsync<IpcRequest>(pipe);
                string? error = null;
                if (request?.Command == "Connect")
                {
                    error = request.Config is null ? "No config" : request.Config.Validate();
                    if (error is null) File.WriteAllText(conf, request.Config!.ToIniFormat());
                }
                else if (request?.Command == "Disconnect") File.Delete(conf);
                await IpcMessage.WriteAsync(pipe, new IpcResponse(error is not null ? TunnelState.Error
                    : File.Exists(conf) ? TunnelState.Connected : TunnelState.Disconnected, error));
            }
            catch (IOException) { } // The client went away; serve the next one.
        }
    }

    private sealed record Activation(string Code, string Device, bool Move);
}
