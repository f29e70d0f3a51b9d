using System.Runtime.CompilerServices;
using Xunit;

// The stand-in's pipe name and the settings file are fixed, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObleTo.Tests;

/// <summary>The stand-ins, started once in-process; the user folders point at a temp folder.</summary>
internal static class Stand
{
    public static readonly string WebRoot = Directory.CreateTempSubdirectory().FullName;
    public static readonly string TunnelDir = Directory.CreateTempSubdirectory().FullName;
    public static readonly string Url = Start();

    [ModuleInitializer]
    internal static void UseTempUserFolders()
    {
        var home = Directory.CreateTempSubdirectory().FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, "data"));
    }

    private static string Start()
    {
        var app = StandIn.Build(["--urls", "http://127.0.0.1:0", "--webroot", WebRoot, "--TunnelDir", TunnelDir,
            "--Endpoint", "vpn.test:51820", "--Codes:HELD-1=2999-01-01",
            "--Codes:TUN-1=2999-01-01", "--Codes:AUTO-1=2999-01-01", "--Codes:OLD-1=2000-01-01"]);
        app.StartAsync().GetAwaiter().GetResult();
        return app.Urls.First();
    }
}
