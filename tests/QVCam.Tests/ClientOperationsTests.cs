/*
 * Checks the client's validation of the operations config, the activity test for an advertisement,
 * and how a command payload is read from and written to JSON. Each rule case starts from a default
 * response, which must pass, breaks one field and compares the exception message.
 */
using System.Text.Json;
using Xunit;

namespace TelsaTix.Tests;

public class ClientOperationsTests
{
    private static string ValidationError(Action<OperationsResponse> change)
    {
        var response = new OperationsResponse();
        change(response);
        return Assert.Throws<InvalidDataException>(() => ClientOperations.Validate(response)).Message;
    }

    [Fact]
    public void Validate_refuses_each_broken_rule()
    {
        ClientOperations.Validate(new OperationsResponse());
        // Links are refused over plain http and with user info in an https link.
        Assert.Equal("广告链接无效", ValidationError(r => r.Config.Banner.Link = "http://camera-service.example/offer"));
        Assert.Equal("广告链接无效", ValidationError(r => r.Config.Popup.Link = "https://user@camera-service.example/"));
        // An interval of 169 hours fails, and a missing updates section fails with the same
        // message.
        Assert.Equal("更新策略无效", ValidationError(r => r.Config.Updates.IntervalHours = 169));
        Assert.Equal("更新策略无效", ValidationError(r => r.Config.Updates = null!));
        Assert.Equal("广告配置无效", ValidationError(r => r.Config.Popup.CooldownHours = 0));
        Assert.Equal("广告配置无效", ValidationError(r => r.Config.Banner.Title = null!));
        // A start time with a space instead of the ISO form used in the next test is refused.
        Assert.Equal("广告时间无效", ValidationError(r => r.Config.Banner.StartsAt = "2026-01-01 00:00:00"));
        // Country codes must be upper case, and the list may not end in an empty entry.
        Assert.Equal("广告地区无效", ValidationError(r => r.Config.Banner.Countries = "US,de"));
        Assert.Equal("广告地区无效", ValidationError(r => r.Config.Banner.Countries = "US,"));
    }

    [Fact]
    public void Advertisement_is_active_inside_its_window_and_countries()
    {
        var ad = new Advertisement
        {
            Enabled = true, CampaignId = "c", Title = "t", Countries = "US,DE",
            StartsAt = "2026-01-01T00:00:00Z", EndsAt = "2026-02-01T00:00:00Z",
        };
        var start = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
        Assert.True(ad.IsActive(start, "DE"));
        Assert.False(ad.IsActive(start.AddSeconds(-1), "DE"));
        // start.AddMonths(1) equals EndsAt and is inactive, so the window includes its start and
        // excludes its end.
        Assert.False(ad.IsActive(start.AddMonths(1), "DE"));
        Assert.False(ad.IsActive(start, "FR"));
        // Countries compare case-sensitively; an empty list matches any country, but Enabled false
        // still wins.
        Assert.False(ad.IsActive(start, "de"));
        ad.Countries = "";
        Assert.True(ad.IsActive(start, "FR"));
        ad.Enabled = false;
        Assert.False(ad.IsActive(start, "FR"));
    }

    [Fact]
    public void Command_payload_reads_an_object_or_an_empty_array_only()
    {
        var options = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
        // With the key repeated the later value wins; an empty array reads as an empty payload,
        // while any other array or a string throws.
        var command = JsonSerializer.Deserialize<SyncCommand>("""{"payload": {"a": 1, "a": 2}}""", options)!;
        Assert.Equal(2, command.Payload["a"].GetInt32());
        Assert.Empty(JsonSerializer.Deserialize<SyncCommand>("""{"payload": []}""", options)!.Payload);
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<SyncCommand>("""{"payload": [1]}""", options));
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<SyncCommand>("""{"payload": "x"}""", options));
        // Written back, the default empty payload comes out as an object, not an array.
        Assert.Equal("""{"payload":{}}""", JsonSerializer.Serialize(
            new { payload = new SyncCommand().Payload }, new JsonSerializerOptions { Converters = { new EmptyArrayAsDictionaryConverter() } }));
    }
}
