/*
 * Defines the request and response messages a client and a service exchange over a named pipe, and
 * how they are framed. Each message is serialized to JSON, with enums as names, then written as
 * one newline-terminated UTF-8 line and flushed. The reader takes one line back and deserializes
 * it.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObleTo.Shared;

public static class IpcConstants
{
    public const string PipeName = "ObleTo.Service";
}

public enum TunnelState { Disconnected, Connecting, Connected, Error }

/// <summary>Command is Connect (with Config), Disconnect or Status.</summary>
public sealed record IpcRequest(string Command, WireGuardConfig? Config = null);

public sealed record IpcResponse(TunnelState State, string? Error = null);

/// <summary>One JSON line each way per connection, enums as strings.</summary>
public static class IpcMessage
{
    private static readonly JsonSerializerOptions Options = new() { Converters = { new JsonStringEnumConverter() } };

    public static async Task WriteAsync<T>(Stream stream, T message)
    {
        // The trailing newline is the frame boundary that ReadAsync splits on. JSON escapes
        // newlines inside strings, so one message stays on one line.
        await stream.WriteAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(message, Options) + "\n"));
        await stream.FlushAsync();
    }

    public static async Task<T?> ReadAsync<T>(Stream stream) =>
        await new StreamReader(stream).ReadLineAsync() is { } line ? JsonSerializer.Deserialize<T>(line, Options) : default;
}
