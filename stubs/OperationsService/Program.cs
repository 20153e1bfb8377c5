/*
 * Stand-in for the operations service that QVCam talks to. It is not the real service: it serves
 * the client's endpoints from files in a data folder on a loopback prefix, so that the client can
 * be run and tested on this machine.
 *   GET  api/client-config.php  config.json
 *   POST api/client-sync        config, announcements.json, update.json (or null) and the queued
 *                               commands.json; acked commands leave the queue; 403 while a file
 *                               named "blocked" exists
 *   GET  api/media.php?file=N   media/N
 *   GET  api/update.php         update.json, or null (no offer) when there is none
 *   GET  downloads/N            downloads/N
 * Usage: OperationsService http://127.0.0.1:8080/ DATA_FOLDER
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace OperationsService;

public sealed class OperationsStub : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _data;
    private readonly object _queueGate = new();

    public OperationsStub(string prefix, string dataFolder)
    {
        var host = new Uri(prefix).Host;
        if (host is not ("127.0.0.1" or "localhost" or "[::1]"))
            throw new ArgumentException("the stand-in listens on loopback only", nameof(prefix));
        _listener.Prefixes.Add(prefix);
        _data = Path.GetFullPath(dataFolder);
    }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) when (!_listener.IsListening) { return; }
                _ = Task.Run(() => Serve(context));
            }
        });
    }

    private void Serve(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            var request = context.Request;
            var path = request.Url!.AbsolutePath.TrimStart('/');
            var (status, body) = (request.HttpMethod, path) switch
            {
                ("GET", "api/client-config.php") => FromFile("config.json"),
                ("POST", "api/client-sync") => Sync(request),
                ("GET", "api/media.php") => FromFile("media", request.QueryString["file"]),
                ("GET", "api/update.php") => (200, JsonSerializer.SerializeToUtf8Bytes(ReadJson("update.json"))),
                ("GET", _) when path.StartsWith("downloads/", StringComparison.Ordinal) =>
                    FromFile("downloads", path["downloads/".Length..]),
                _ => (404, Array.Empty<byte>()),
            };
            response.StatusCode = status;
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex);
            response.StatusCode = 500;
        }
        finally { response.Close(); }
    }

    private (int, byte[]) FromFile(string folder, string? name = null)
    {
        // Only a plain file name inside the folder is served.
        if (name is not null && (name.Length == 0 || Path.GetFileName(name) != name || name.StartsWith('.')))
            return (404, Array.Empty<byte>());
        var file = name is null ? Path.Combine(_data, folder) : Path.Combine(_data, folder, name);
        return File.Exists(file) ? (200, File.ReadAllBytes(file)) : (404, Array.Empty<byte>());
    }

    private (int, byte[]) Sync(HttpListenerRequest request)
    {
        if (File.Exists(Path.Combine(_data, "blocked"))) return (403, Array.Empty<byte>());
        using var reader = new StreamReader(request.InputStream);
        var acked = (JsonNode.Parse(reader.ReadToEnd())?["acks"] as JsonArray ?? [])
            .Select(ack => ack?["id"]?.GetValue<string>()).ToHashSet();
        JsonArray commands;
        lock (_queueGate)
        {
            commands = ReadJson("commands.json") as JsonArray ?? [];
            var done = commands.Where(c => acked.Contains(c?["id"]?.GetValue<string>())).ToList();
            foreach (var command in done) commands.Remove(command);
            if (done.Count > 0)
                File.WriteAllText(Path.Combine(_data, "commands.json"), commands.ToJsonString());
        }
        var config = ReadJson("config.json");
        var reply = new JsonObject
        {
            ["config_revision"] = config?["revision"]?.DeepClone() ?? 0,
            ["poll_seconds"] = 300,
            ["config"] = config?["config"]?.DeepClone() ?? new JsonObject(),
            ["commands"] = commands.DeepClone(),
            ["announcements"] = ReadJson("announcements.json") ?? new JsonArray(),
            ["update"] = ReadJson("update.json"),
        };
        return (200, JsonSerializer.SerializeToUtf8Bytes(reply));
    }

    private JsonNode? ReadJson(string name)
    {
        var file = Path.Combine(_data, name);
        return File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file)) : null;
    }

    public void Dispose() => _listener.Close();

    public static void Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.Error.WriteLine("usage: OperationsService http://127.0.0.1:PORT/ DATA_FOLDER");
            Environment.Exit(2);
        }
        using var stub = new OperationsStub(args[0], args[1]);
        stub.Start();
        Console.WriteLine($"operations service stand-in on {args[0]}, data in {args[1]}; Enter stops it");
        Console.ReadLine();
    }
}
