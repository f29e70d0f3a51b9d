/*
 * Holds a single-peer WireGuard client tunnel and renders it as an INI config. Validate returns
 * the message for the first failing field, or null when all pass. ToIniFormat does no checking
 * itself, so Validate should run first to keep malformed or multi-line values out of the generated
 * file.
 */
using System.Text.RegularExpressions;

namespace ObleTo.Shared;

public sealed record WireGuardConfig(
    string ClientPrivateKey,
    string ClientAddress,
    string ServerPublicKey,
    string ServerEndpoint,
    string AllowedIps,
    string Dns,
    int PersistentKeepalive = 25)
{
    /// <summary>
    /// A 32-byte key encodes to 44 base64 characters: 43 data characters and one '=' pad.
    /// </summary>
    private static readonly Regex Base64Key = new(@"^[A-Za-z0-9+/]{43}=$", RegexOptions.Compiled);
    private static readonly Regex Cidr4 = new(@"^(\d{1,3}\.){3}\d{1,3}(/\d{1,2})?$", RegexOptions.Compiled);
    private static readonly Regex CidrList = new(@"^(\d{1,3}\.){3}\d{1,3}(/\d{1,2})?(\s*,\s*(\d{1,3}\.){3}\d{1,3}(/\d{1,2})?)*$", RegexOptions.Compiled);
    /// <summary>
    /// The host part may hold dots, hyphens and colons. Only the last colon must be followed by 1–5
    /// port digits.
    /// </summary>
    private static readonly Regex HostPort = new(@"^[A-Za-z0-9.\-:]+:\d{1,5}$", RegexOptions.Compiled);
    private static readonly Regex DnsAddr = new(@"^(\d{1,3}\.){3}\d{1,3}$", RegexOptions.Compiled);

    public string? Validate()
    {
        if (string.IsNullOrWhiteSpace(ClientPrivateKey) || !Base64Key.IsMatch(ClientPrivateKey)) return "ClientPrivateKey is not a valid 32-byte base64 WireGuard key";
        if (string.IsNullOrWhiteSpace(ServerPublicKey) || !Base64Key.IsMatch(ServerPublicKey)) return "ServerPublicKey is not a valid 32-byte base64 WireGuard key";
        if (string.IsNullOrWhiteSpace(ClientAddress) || !Cidr4.IsMatch(ClientAddress)) return "ClientAddress is not a valid IPv4 / CIDR";
        if (string.IsNullOrWhiteSpace(AllowedIps) || !CidrList.IsMatch(AllowedIps)) return "AllowedIps is not a comma-separated list of IPv4 CIDRs";
        if (string.IsNullOrWhiteSpace(ServerEndpoint) || !HostPort.IsMatch(ServerEndpoint)) return "ServerEndpoint is not host:port";
        // An empty Dns is accepted. When set, it must be exactly one IPv4 address.
        if (!string.IsNullOrWhiteSpace(Dns) && !DnsAddr.IsMatch(Dns)) return "Dns is not a valid IPv4 address";
        if (PersistentKeepalive < 0 || PersistentKeepalive > 65535) return "PersistentKeepalive out of range";
        // Every value is interpolated into its own INI line, so a CR or LF would inject extra
        // lines. The earlier checks have already rejected null for every field except Dns, hence
        // the ?? "".
        foreach (var s in new[] { ClientPrivateKey, ClientAddress, ServerPublicKey, ServerEndpoint, AllowedIps, Dns ?? "" })
            if (s.IndexOfAny(['\r', '\n']) >= 0) return "Config field contains illegal newline";
        return null;
    }

    public string ToIniFormat()
    {
        // Dns is optional; the DNS line is left out when it is empty.
        var dnsLine = string.IsNullOrWhiteSpace(Dns) ? "" : $"DNS = {Dns}";
        // PostUp: set the tunnel interface metric to 1 so the OS prefers it over the host network.
        return $"""
        [Interface]
        PrivateKey = {ClientPrivateKey}
        Address = {ClientAddress}
        {dnsLine}
        PostUp = powershell -NoProfile -ExecutionPolicy Bypass -Command "Set-NetIPInterface -InterfaceAlias '%i' -InterfaceMetric 1 -AddressFamily IPv4 -ErrorAction SilentlyContinue"

        [Peer]
        PublicKey = {ServerPublicKey}
        AllowedIPs = {AllowedIps}
        Endpoint = {ServerEndpoint}
        PersistentKeepalive = {PersistentKeepalive}
        """;
    }
}
