using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObleTo.Shared;

public static class IpcConstants
{
    /// <summary>
    /// Service and client must use this same name to connect.
    /// </summary>
    public const string PipeName = "ObleTo.Service";
}

public enum TunnelState { Disconnected, Connecting, Connected, Error }
