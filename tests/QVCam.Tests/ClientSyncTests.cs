/*
 * Checks the client's rules for a sync: each command's payload, the reply as a whole, and the
 * request it builds. Bad input raises InvalidDataException with a message, while a too-short poll
 * interval is corrected rather than refused.
 */
using System.Text.Json;
using Xunit;

namespace TelsaTix.Tests;

public class ClientSyncTests
{
    /// <summary>
    /// A Guid in N form is 32 hex digits, a well-formed id, so only the payload can make a row
    /// fail.
    /// </summary>
    private static SyncCommand Command(string name, string payload) => new()
    {
        Id = Guid.NewGuid().ToString("N"),
        Command = name,
        Payload = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(payload)!,
    };

    /// <summary>
    /// Each row breaks one rule of one command and names the expected message; for example zoom 2.5
    /// fails while 2.0, in the next test, passes.
    /// </summary>
    [Theory]
    [InlineData("show_notice", """{"body": "no title"}""", "远程通知标题缺失或超长")]
    [InlineData("force_update", """{"version": "v2"}""", "强制更新版本号无效")]
    [InlineData("set_media_source", """{"kind": "image"}""", "素材字段无效")]
    [InlineData("set_media_source", """{"asset": "../a.png", "kind": "image"}""", "素材文件名不安全")]
    [InlineData("set_media_source", """{"asset": "a.png", "kind": "audio"}""", "素材类型无效")]
    [InlineData("set_media_source", """{"asset": "a.png", "kind": "image", "sha256": "xyz"}""", "素材校验值无效")]
    [InlineData("set_display_options", """{"zoom": 2.5}""", "缩放超出范围")]
    [InlineData("set_display_options", """{"slide_seconds": 0}""", "轮播间隔超出范围")]
    [InlineData("watermark", """{"position": "center"}""", "水印位置无效")]
    [InlineData("watermark", """{"opacity": 5}""", "水印不透明度超出范围")]
    [InlineData("quit_app", """{"confirm": false}""", "退出指令缺少确认标志")]
    public void ValidateCommand_refuses_bad_payloads(string name, string payload, string error)
    {
        Assert.Equal(error, Assert.Throws<InvalidDataException>(
            () => ClientSync.ValidateCommand(Command(name, payload))).Message);
    }

    [Fact]
    public void ValidateCommand_accepts_the_payloads_the_window_handles()
    {
        // A 64-digit upper-case hash passes, so the hash check accepts either case.
        ClientSync.ValidateCommand(Command("set_media_source",
            $$"""{"asset": "intro_v2.mp4", "kind": "video", "sha256": "{{new string('A', 64)}}"}"""));
        // An empty asset passes even without a kind.
        ClientSync.ValidateCommand(Command("set_media_source", """{"asset": ""}"""));
        ClientSync.ValidateCommand(Command("set_display_options", """{"zoom": 2.0, "slide_seconds": 60}"""));
        // A missing version is not refused for force_update.
        ClientSync.ValidateCommand(Command("force_update", "{}"));
    }

    [Fact]
    public void Validate_resets_the_poll_interval_and_refuses_oversized_lists_and_bad_offers()
    {
        // 30 seconds is raised to 300 in place, not refused.
        var response = new SyncResponse { PollSeconds = 30 };
        ClientSync.Validate(response);
        Assert.Equal(300, response.PollSeconds);

        // 21 commands exceed the limit, whatever their names.
        response.Commands = Enumerable.Range(0, 21).Select(_ => Command("unknown", "{}")).ToList();
        Assert.Equal("远程指令数量超限", Assert.Throws<InvalidDataException>(() => ClientSync.Validate(response)).Message);

        var offer = new SyncResponse
        {
            Update = new SyncUpdate { Version = "0.9.0", Url = "https://camera-service.example/downloads/a.zip", Sha256 = new string('a', 64) },
        };
        Assert.Throws<InvalidDataException>(() => ClientSync.Validate(offer));
    }

    [Fact]
    public void BuildRequest_sends_telemetry_only_when_enabled_and_at_most_20_acks()
    {
        var acks = Enumerable.Range(0, 25).Select(i => new SyncAck(i.ToString(), "ok", new string('m', 400))).ToList();
        // A blank channel becomes stable, and with the sixth argument false no country_code is
        // sent; of 25 acks only 20 go out, each message cut from 400 to 300 characters.
        var quiet = ClientSync.BuildRequest("id", " ", "1.0", false, true, false, acks);
        Assert.Equal("stable", quiet["channel"]);
        Assert.False(quiet.ContainsKey("country_code"));
        var sent = JsonSerializer.SerializeToElement(quiet["acks"]);
        Assert.Equal(20, sent.GetArrayLength());
        Assert.Equal(300, sent[0].GetProperty("message").GetString()!.Length);
        // With the sixth argument true the request carries telemetry.
        Assert.True(ClientSync.BuildRequest("id", "beta", "1.0", false, true, true, []).ContainsKey("telemetry"));
    }
}
