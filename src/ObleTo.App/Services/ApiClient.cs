/*
 * Wraps the account server's three calls over one HttpClient with a 15-second timeout. The device
 * token lives only in that client's default Authorization header, so once Token is set every later
 * request carries it, and setting null removes the header. Activation hands the raw status back
 * for the caller to interpret. The heartbeat folds every outcome into one of three statuses. The
 * config fetch signals a revoked token by returning null.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using ObleTo.Shared;

namespace ObleTo.App.Services;

/// <summary>The account server; the device token goes as a bearer token.</summary>
public sealed class ApiClient(string serverUrl)
{
    private readonly HttpClient _http = new() { BaseAddress = new Uri(serverUrl), Timeout = TimeSpan.FromSeconds(15) };

    public string? Token
    {
        get => _http.DefaultRequestHeaders.Authorization?.Parameter;
        set => _http.DefaultRequestHeaders.Authorization = value is null ? null : new AuthenticationHeaderValue("Bearer", value);
    }

    /// <summary>The token comes back on 200 only; throws when the server does not answer.</summary>
    public async Task<(HttpStatusCode Status, string? Token)> ActivateAsync(string code, bool move)
    {
        // The machine name is sent as this device's identity. With move true, the caller asks to
        // take a code that another device already holds.
        using var r = await _http.PostAsJsonAsync("api/activate", new { code, device = Environment.MachineName, move });
        // The token is read only on a 2xx status. A success body of JSON null also yields a null
        // token.
        return (r.StatusCode, r.IsSuccessStatusCode ? (await r.Content.ReadFromJsonAsync<Activation>())?.Token : null);
    }

    public async Task<HeartbeatStatus> HeartbeatAsync()
    {
        try
        {
            using var r = await _http.PostAsync("api/heartbeat", null);
            // Only 401 counts as Revoked. Any other non-200 status, such as 500, is Transient.
            return r.StatusCode switch
            {
                HttpStatusCode.OK => HeartbeatStatus.Ok,
                HttpStatusCode.Unauthorized => HeartbeatStatus.Revoked,
                _ => HeartbeatStatus.Transient,
            };
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            // A request timeout surfaces as TaskCanceledException, so it is Transient too and
            // never signs anyone out.
            return HeartbeatStatus.Transient;
        }
    }

    /// <summary>Null when the token is revoked (401).</summary>
    public async Task<WireGuardConfig?> GetConfigAsync()
    {
        using var r = await _http.GetAsync("api/config");
        // This is checked before EnsureSuccessStatusCode, which would otherwise throw on 401.
        if (r.StatusCode == HttpStatusCode.Unauthorized) return null;
        // Every other failure status throws HttpRequestException to the caller.
        r.EnsureSuccessStatusCode();
        return await r.Content.ReadFromJsonAsync<WireGuardConfig>();
    }

    private sealed record Activation(string Token);
}
