using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Pellenex.Tests.Api;
using Xunit;

namespace Pellenex.Tests.Integrations;

/// <summary>
/// The stand-ins (stubs/Pellenex.Stubs) as a child process on free loopback ports. The project is built into
/// its own folder under the temp path, so it works on a clean checkout and under any artifacts path.
/// </summary>
public sealed class StubServer : IAsyncLifetime
{
    public static readonly int Port = FreePort(), PrinterPort = FreePort();
    public static string Url => $"http://127.0.0.1:{Port}";
    private readonly StringBuilder _log = new();
    private Process? _process;

    /// <summary>A client on the stand-ins, for the /test/... routes.</summary>
    public HttpClient Http { get; } = new() { BaseAddress = new Uri(Url) };

    public async Task InitializeAsync()
    {
        var project = Path.Combine(RepoRoot(), "stubs", "Pellenex.Stubs", "Pellenex.Stubs.csproj");
        var output = Path.Combine(Path.GetTempPath(), "pellenex-stubs-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(project)))[..12]);
        using (var build = Start(["build", project, "--artifacts-path", output, "-nodeReuse:false", "-v:q"]))
        {
            await build.WaitForExitAsync().WaitAsync(TimeSpan.FromMinutes(5));
            if (build.ExitCode != 0) throw new InvalidOperationException("Stand-in build failed:\n" + _log);
        }
        var dll = Directory.GetFiles(Path.Combine(output, "bin"), "Pellenex.Stubs.dll", SearchOption.AllDirectories).Single();
        _process = Start([dll, "--urls", Url, "--Printer:Ports", PrinterPort.ToString()]);
        for (var until = DateTime.UtcNow.AddSeconds(60); ; await Task.Delay(200))
        {
            if (_process.HasExited || DateTime.UtcNow > until) throw new InvalidOperationException("Stand-ins did not start:\n" + _log);
            try { if ((await Http.GetAsync("/test/yemeksepeti")).IsSuccessStatusCode) return; }
            catch (HttpRequestException) { }
        }
    }

    public Task DisposeAsync()
    {
        if (_process is { HasExited: false }) { _process.Kill(entireProcessTree: true); _process.WaitForExit(10_000); }
        _process?.Dispose();
        Http.Dispose();
        return Task.CompletedTask;
    }

    private Process Start(string[] args)
    {
        var psi = new ProcessStartInfo("dotnet", args) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        // The test host's MSBuild settings must not leak into the child build.
        foreach (var key in psi.Environment.Keys.Where(k => k.StartsWith("MSBUILD", StringComparison.OrdinalIgnoreCase)).ToList())
            psi.Environment.Remove(key);
        var p = new Process { StartInfo = psi };
        p.OutputDataReceived += (_, e) => { lock (_log) _log.AppendLine(e.Data); };
        p.ErrorDataReceived += (_, e) => { lock (_log) _log.AppendLine(e.Data); };
        p.Start();
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        return p;
    }

    private static string RepoRoot([CallerFilePath] string file = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file)!, "..", "..", ".."));

    private static int FreePort()
    {
        using var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        return ((IPEndPoint)l.LocalEndpoint).Port;
    }
}

[CollectionDefinition(Name)]
public sealed class StubCollection : ICollectionFixture<StubServer>
{
    public const string Name = "Stand-ins";
}

/// <summary>Points the program's configured addresses at the stand-ins and keeps the integration workers off, so tests run each round themselves.</summary>
internal static class StubSettings
{
    public static void Apply(IWebHostBuilder builder)
    {
        builder.UseSetting("Trendyol:BaseUrlOverride", StubServer.Url + "/trendyol/");
        builder.UseSetting("Fiscal:Tsm:BaseUrl", StubServer.Url + "/tsm");
        builder.UseSetting("Fiscal:Tsm:WorkerEnabled", "false");
        builder.ConfigureTestServices(s =>
        {
            foreach (var d in s.Where(d => d.ServiceType == typeof(IHostedService) && d.ImplementationType?.Namespace is { } ns
                         && (ns.StartsWith("Pellenex.Integrations") || ns.StartsWith("Pellenex.Application.Fiscal.Tsm"))).ToList())
                s.Remove(d);
        });
    }
}

/// <summary>The program with the real trial, against the stand-ins.</summary>
public class StubbedApp : PellenexApp
{
    protected override void ConfigureWebHost(IWebHostBuilder builder) { base.ConfigureWebHost(builder); StubSettings.Apply(builder); }
}

/// <summary>The program with every module granted (no trial grants the integration modules), against the stand-ins.</summary>
public class StubbedLicensedApp : LicensedApp
{
    protected override void ConfigureWebHost(IWebHostBuilder builder) { base.ConfigureWebHost(builder); StubSettings.Apply(builder); }
}
