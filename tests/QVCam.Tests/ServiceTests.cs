using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace TelsaTix.Tests;

/// <summary>The client's calls to the operations service, against the stand-in.</summary>
[Collection("service")]
public class ServiceTests(ServiceFixture service)
{
    /// <summary>
    /// Revision 3 and a 12-hour interval, both read back in the first test.
    /// </summary>
    private const string Config = """{"revision": 3, "config": {"updates": {"interval_hours": 12}}}""";
    /// <summary>
    /// 32 hex digits, the form the id check accepts; an id of 1 is refused below.
    /// </summary>
    private const string CommandId = "0123456789abcdef0123456789abcdef";
    private static readonly string Commands =
        $$"""[{"id": "{{CommandId}}", "command": "watermark", "payload": {"text": "Live", "position": "top-left"} }]""";

    /// <summary>
    /// Only the acks vary between calls; the channel is empty and the other arguments stay the
    /// same.
    /// </summary>
    private static Task<SyncResponse> Sync(params SyncAck[] acks) =>
        ClientSync.SyncAsync("install", "", "1.0.0", false, true, false, acks, CancellationToken.None);

    [Fact]
    public async Task A_queued_command_arrives_until_a_sync_acks_it()
    {
        service.Serve(("config.json", Config), ("commands.json", Commands));
        var first = await Sync();
        Assert.Equal(3, first.ConfigRevision);
        Assert.Equal(12, first.Config.Updates.IntervalHours);
        var command = Assert.Single(first.Commands);
        Assert.Equal("watermark", command.Command);
        Assert.Equal("Live", command.Payload["text"].GetString());
        Assert.Single((await Sync()).Commands);

        var acked = await Sync(new SyncAck(command.Id, "ok", "水印已应用"));
        Assert.Empty(acked.Commands);
        Assert.DoesNotContain(CommandId, File.ReadAllText(Path.Combine(service.Data, "commands.json")));
    }

    [Fact]
    public async Task A_blocked_device_gets_DeviceBlockedException()
    {
        service.Serve(("config.json", Config), ("blocked", ""));
        await Assert.ThrowsAsync<DeviceBlockedException>(() => Sync());
    }

    [Fact]
    public async Task Oversized_or_badly_formed_sync_replies_are_refused()
    {
        // About 300,000 characters, refused with an HttpRequestException rather than a validation
        // error.
        var huge = $$"""[{"id": 1, "title": "big", "body": "{{new string('x', 300_000)}}"}]""";
        service.Serve(("config.json", Config), ("announcements.json", huge));
        await Assert.ThrowsAsync<HttpRequestException>(() => Sync());

        service.Serve(("config.json", Config), ("commands.json", """[{"id": "1", "command": "quit_app"}]"""));
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => Sync());
        Assert.Equal("远程指令 ID 无效", error.Message);

        service.Serve(("config.json", """{"revision": 1, "config": {"updates": {"interval_hours": 0}}}"""));
        await Assert.ThrowsAsync<InvalidDataException>(() => Sync());
    }

    [Fact]
    public async Task FetchAsync_returns_the_checked_config_and_refuses_a_broken_one()
    {
        service.Serve(("config.json", """
            {"revision": 7, "config": {"banner": {"enabled": true, "campaign_id": "c1", "title": "Hi",
             "link": "https://camera-service.example/offer", "countries": "US,DE"}}}
            """));
        var response = await ClientOperations.FetchAsync();
        Assert.Equal(7, response.Revision);
        // The banner has no start or end time and lists DE, so it is active now for DE.
        Assert.True(response.Config.Banner.IsActive(DateTimeOffset.UtcNow, "DE"));

        service.Serve(("config.json", "null"));
        await Assert.ThrowsAsync<InvalidDataException>(() => ClientOperations.FetchAsync());
        service.Serve();
        await Assert.ThrowsAsync<HttpRequestException>(() => ClientOperations.FetchAsync());
    }

    [Fact]
    public async Task CheckForUpdateAsync_offers_only_a_newer_valid_version()
    {
        // An upper-case hash is accepted.
        const string hash = "ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789";
        var url = "https://camera-service.example/downloads/QVCam-9.0.zip";
        service.Serve(("update.json", $$"""{"version": "9.0.0", "url": "{{url}}", "sha256": "{{hash}}", "notes": "n"}"""));
        var manifest = await RemoteServices.CheckForUpdateAsync();
        Assert.Equal(("9.0.0", url), (manifest!.Version, manifest.Url));

        service.Serve();
        Assert.Null(await RemoteServices.CheckForUpdateAsync());
        service.Serve(("update.json", $$"""{"version": "{{RemoteServices.CurrentVersion()}}", "url": "{{url}}", "sha256": "{{hash}}"}"""));
        Assert.Null(await RemoteServices.CheckForUpdateAsync());

        // A plain http URL throws instead of giving null.
        service.Serve(("update.json", $$"""{"version": "9.0.0", "url": "http://camera-service.example/downloads/a.zip", "sha256": "{{hash}}"}"""));
        await Assert.ThrowsAsync<InvalidDataException>(() => RemoteServices.CheckForUpdateAsync());
    }

    [Fact]
    public async Task DownloadUpdateAsync_keeps_a_package_whose_hash_matches_and_deletes_one_that_does_not()
    {
        var content = Encoding.UTF8.GetBytes(new string('p', 200_000));
        service.Serve(("downloads/QVCam-2.0.zip", Encoding.UTF8.GetString(content)));
        var manifest = new UpdateManifest
        {
            Version = "2.0.0",
            Url = new Uri(ServiceFixture.BaseUri, "downloads/QVCam-2.0.zip").ToString(),
            Sha256 = Convert.ToHexString(SHA256.HashData(content)).ToLowerInvariant(),
        };
        long reported = 0;
        var path = await RemoteServices.DownloadUpdateAsync(manifest, new SyncProgress(bytes => reported = bytes));
        Assert.Equal(content, File.ReadAllBytes(path));
        // The last progress report equals the full length.
        Assert.Equal(content.Length, reported);
        File.Delete(path);

        // A wrong hash throws, and the count of matching temp files is unchanged, so the failed
        // package is not left behind.
        manifest.Sha256 = new string('0', 64);
        var before = Directory.GetFiles(Path.GetTempPath(), "QVCam-update-*.zip").Length;
        await Assert.ThrowsAsync<InvalidDataException>(() => RemoteServices.DownloadUpdateAsync(manifest, new SyncProgress(_ => { })));
        Assert.Equal(before, Directory.GetFiles(Path.GetTempPath(), "QVCam-update-*.zip").Length);
    }

    /// <summary>Reports on the calling thread, so the last report is seen when the call returns.</summary>
    private sealed class SyncProgress(Action<long> report) : IProgress<long>
    {
        public void Report(long value) => report(value);
    }
}
