/*
 * Sends one request to the tunnel service over a fresh named pipe and returns its reply.
 * Connecting gives up after 2000 ms with a TimeoutException, and a null reply becomes an
 * IOException.
 */
using System.IO;
using System.IO.Pipes;
using ObleTo.Shared;

namespace ObleTo.App.Services;

/// <summary>One request per connection to the tunnel service on <see cref="IpcConstants.PipeName"/>.</summary>
public static class TunnelClient
{
    public static async Task<IpcResponse> SendAsync(IpcRequest request)
    {
        await using var pipe = new NamedPipeClientStream(".", IpcConstants.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(2000);
        await IpcMessage.WriteAsync(pipe, request);
        return await IpcMessage.ReadAsync<IpcResponse>(pipe) ?? throw new IOException("The tunnel service did not answer.");
    }
}
