using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using OperationsService;
using Xunit;

namespace TelsaTix.Tests;

/// <summary>
/// Starts the operations service stand-in on a free loopback port, with an empty data folder of
/// its own, and points the client at it before any client code runs.
/// </summary>
public sealed class ServiceFixture : IDisposable
{
    public static readonly Uri BaseUri;
    private readonly OperationsStub _stub;

    static ServiceFixture()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        BaseUri = new Uri($"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/");
        probe.Stop();
    }

    [ModuleInitializer]
    internal static void PointClientAtStub() =>
        Environment.SetEnvironmentVariable("QVCAM_SERVICE_URL", BaseUri.ToString());

    public string Data { get; } = Directory.CreateTempSubdirectory("qvcam-service-").FullName;

    public ServiceFixture()
    {
        _stub = new OperationsStub(BaseUri.ToString(), Data);
        _stub.Start();
    }

    /// <summary>Clears the data folder and writes the given files into it.</summary>
    public void Serve(params (string Name, string Text)[] files)
    {
        foreach (var entry in Directory.EnumerateFileSystemEntries(Data))
            if (Directory.Exists(entry)) Directory.Delete(entry, true); else File.Delete(entry);
        foreach (var (name, text) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Data, name))!);
            File.WriteAllText(Path.Combine(Data, name), text);
        }
    }

    public void Dispose()
    {
        _stub.Dispose();
        Directory.Delete(Data, true);
    }
}

[CollectionDefinition("service")]
public sealed class ServiceCollection : ICollectionFixture<ServiceFixture>;
