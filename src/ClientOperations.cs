/*
 * Fetches the remote client configuration and rejects any copy that breaks the length, range,
 * link, time or country rules. It also offers helpers that decide whether an update link or a
 * promotion applies. FetchAsync resolves its path through ClientEndpoints, deserializes snake_case
 * JSON into OperationsResponse and runs Validate before returning, so callers get either a checked
 * response or an exception. InstallationId keeps one GUID per user profile on disk.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelsaTix;

internal static class ClientEndpoints
{
    private static readonly Uri ProductionBaseUri = new("https://camera-service.example/");
    public static Uri BaseUri => BaseUriValue;
    /// <summary>
    /// Static fields initialize in text order, so ProductionBaseUri must stay above this line or
    /// CreateBaseUri would read null.
    /// </summary>
    private static readonly Uri BaseUriValue = CreateBaseUri();
    /// <summary>
    /// The base ends in a slash, so a relative path such as api/client-config.php is appended to it
    /// rather than replacing its last segment.
    /// </summary>
    public static Uri Resolve(string relativePath) => new(BaseUriValue, relativePath);
    /// <summary>
    /// Every test must pass, so a link over http, on a non-default port, outside /downloads/ or
    /// carrying user info is refused. The path check is case-sensitive.
    /// </summary>
    public static bool IsTrustedUpdateUri(Uri uri) =>
        uri.Scheme == Uri.UriSchemeHttps && uri.IsDefaultPort &&
        uri.Host == "camera-service.example" && uri.AbsolutePath.StartsWith("/downloads/", StringComparison.Ordinal)
        && string.IsNullOrEmpty(uri.UserInfo);
    /// <summary>
    /// QVCAM_SERVICE_URL, an absolute URL ending in a slash, points the client at another service
    /// (such as the stand-in in stubs/); anything else falls back to the production URI.
    /// </summary>
    private static Uri CreateBaseUri()
    {
        var configured = Environment.GetEnvironmentVariable("QVCAM_SERVICE_URL");
        return configured is not null && configured.EndsWith('/') &&
            Uri.TryCreate(configured, UriKind.Absolute, out var uri) ? uri : ProductionBaseUri;
    }
}
internal sealed class Advertisement
{
    public bool Enabled { get; set; }
    public string CampaignId { get; set; } = "";
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    public string Link { get; set; } = "";
    public string StartsAt { get; set; } = "";
    public string EndsAt { get; set; } = "";
    public string Countries { get; set; } = "";
    public int CooldownHours { get; set; } = 24;
    public bool IsActive(DateTimeOffset now, string country)
    {
        if (!Enabled || string.IsNullOrWhiteSpace(CampaignId) ||
            string.IsNullOrWhiteSpace(Title))
            return false;
        // StartsAt is inclusive and EndsAt is exclusive. Both are parsed without TryParse, so they
        // rely on Validate having checked the format first.
        if (StartsAt.Length > 0 &&
            now < DateTimeOffset.Parse(StartsAt, System.Globalization.CultureInfo.InvariantCulture))
            return false;
        if (EndsAt.Length > 0 && now >=
            DateTimeOffset.Parse(EndsAt, System.Globalization.CultureInfo.InvariantCulture))
            return false;
        // An empty list means every country. Otherwise the exact code must appear, so "DE" matches
        // "US,DE" but not "us,de"; CountryCode is uppercased to fit this.
        return Countries.Length == 0 ||
               Countries.Split(',').Contains(country, StringComparer.Ordinal);
    }
}
internal sealed class UpdatePolicy
{
    public bool Enabled { get; set; } = true;
    public bool AutomaticChecks { get; set; } = true;
    public int IntervalHours { get; set; } = 24;
}
internal sealed class OperationsConfiguration
{
    public UpdatePolicy Updates { get; set; } = new();
    public Advertisement Banner { get; set; } = new();
    public Advertisement Popup { get; set; } = new();
}
internal sealed class OperationsResponse
{
    public int Revision { get; set; }
    public OperationsConfiguration Config { get; set; } = new();
}
internal static class ClientOperations
{
    /// <summary>
    /// Redirects are not followed, so a 3xx reply fails EnsureSuccessStatusCode. A body larger than
    /// 64 KiB makes the content read throw.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler
    {
        AllowAutoRedirect = false,
    })
    { Timeout = TimeSpan.FromSeconds(15), MaxResponseContentBufferSize = 65_536 };
    /// <summary>
    /// Maps names such as CooldownHours to cooldown_hours in both directions.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
        { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    private static string IdentityPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TelsaTix", "installation-id.txt");
    public static string InstallationId(string previousId)
    {
        if (File.Exists(IdentityPath))
        {
            string id = File.ReadAllText(IdentityPath).Trim();
            // A present but malformed file throws instead of being replaced, so the stored ID is
            // never silently changed.
            if (!Guid.TryParseExact(id, "N", out _))
                throw new InvalidDataException("安装 ID 文件格式错误");
            return id;
        }
        // previousId is kept only in the 32-hex-digit "N" form, and any other value gets a fresh
        // GUID that is then written to disk.
        if (!Guid.TryParseExact(previousId, "N", out _)) previousId = Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(Path.GetDirectoryName(IdentityPath)!);
        File.WriteAllText(IdentityPath, previousId);
        return previousId;
    }
    public static string CountryCode =>
        System.Globalization.RegionInfo.CurrentRegion.TwoLetterISORegionName
            .ToUpperInvariant();
    public static async Task<OperationsResponse> FetchAsync(
        CancellationToken token = default)
    {
        var response = await Http.GetAsync(
            ClientEndpoints.Resolve("api/client-config.php"), token);
        using (response)
        {
            response.EnsureSuccessStatusCode();
            var result = JsonSerializer.Deserialize<OperationsResponse>(
                await response.Content.ReadAsStringAsync(token), Json);
            // A body that is JSON null deserializes to null and is rejected here.
            if (result is null) throw new InvalidDataException("远程配置为空");
            Validate(result);
            return result;
        }
    }
    internal static void Validate(OperationsResponse result)
    {
        // Nulls are checked even though the properties have defaults, because an explicit JSON
        // null overwrites those defaults. IntervalHours must lie between 1 and 168.
        if (result.Revision < 0 || result.Config is null || result.Config.Updates is null ||
            result.Config.Updates.IntervalHours is < 1 or > 168)
            throw new InvalidDataException("更新策略无效");
        foreach (Advertisement? ad in new[] { result.Config.Banner, result.Config.Popup })
        {
            if (ad is null || ad.CampaignId is null || ad.Title is null || ad.Body is null ||
                ad.Link is null || ad.StartsAt is null || ad.EndsAt is null ||
                ad.Countries is null || ad.CampaignId.Length > 64 || ad.Title.Length > 240 ||
                ad.Body.Length > 6000 || ad.CooldownHours is < 1 or > 720 || ad.Link.Length > 2048)
                throw new InvalidDataException("广告配置无效");
            if (ad.Link.Length > 0 && !IsWebLink(ad.Link))
                throw new InvalidDataException("广告链接无效");
            // A time must have exactly this form, with seconds and a literal Z, and is read as
            // UTC. An empty string means no limit.
            foreach (string time in new[] { ad.StartsAt, ad.EndsAt })
                if (time.Length > 0 && !DateTimeOffset.TryParseExact(time,
                    "yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal, out _))
                    throw new InvalidDataException("广告时间无效");
            // Each comma-separated entry must be two letters from A to Z, so a trailing comma, a
            // space or lowercase text fails.
            if (ad.Countries.Length > 500 ||
                (ad.Countries.Length > 0 && ad.Countries.Split(',').Any(x => x.Length != 2 ||
                    x.Any(c => c is < 'A' or > 'Z')))) throw new InvalidDataException("广告地区无效");
        }
    }
    internal static bool IsWebLink(string link) =>
        Uri.TryCreate(link, UriKind.Absolute, out Uri? uri) &&
        uri.Scheme == Uri.UriSchemeHttps && uri.IsDefaultPort && uri.UserInfo.Length == 0;
}
