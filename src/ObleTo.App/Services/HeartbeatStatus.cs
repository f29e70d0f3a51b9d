namespace ObleTo.App.Services;

/// <summary>Classification of a heartbeat result: <see cref="Ok"/>, <see cref="Revoked"/>
/// (token revoked/expired) or <see cref="Transient"/> (a temporary failure).</summary>
public enum HeartbeatStatus
{
    Ok,
    /// <summary>
    /// Token revoked or expired, as opposed to a temporary failure.
    /// </summary>
    Revoked,
    Transient,
}
