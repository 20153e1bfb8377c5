/*
 * Builds a JSON check-in request from the device state, posts it to the sync endpoint, and parses
 * and checks the reply before returning it to the caller. SyncAsync is the entry point.
 * BuildRequest shapes the body, adding locale and OS details only when telemetry is on, and the
 * shared HttpClient sends it. Validate then walks the config, poll interval, commands,
 * announcements and update offer. Command payloads are read through small typed helpers that
 * return null when a key is absent or has the wrong JSON kind, so optional fields pass and only
 * values that are present but out of range throw. A failed check here throws InvalidDataException,
 * which rejects the whole response.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace TelsaTix;

internal static class ClientSync
{
    /// <summary>
    /// One client is shared by all calls. It does not follow redirects, and each request is capped
    /// at 20 seconds and a 256 KB buffered body.
    /// </summary>
    private static readonly HttpClient Http;
    /// <summary>
    /// The snake_case policy maps JSON keys such as config_revision onto the response's property
    /// names during deserialization. The request is a dictionary with snake_case keys already and
    /// is serialized without these options.
    /// </summary>
    private static readonly JsonSerializerOptions Json;
    /// <summary>
    /// Ordinal, case-sensitive set of command names. Validate checks payloads only for names in
    /// this set and skips any others without throwing.
    /// </summary>
    public static readonly HashSet<string> SupportedCommands;

    static ClientSync()
    {
        var handler = new HttpClientHandler { AllowAutoRedirect = false };
        Http = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(20),
            MaxResponseContentBufferSize = 256 * 1024,
        };
        Json = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
        SupportedCommands = new HashSet<string>(StringComparer.Ordinal)
        {
            "refresh_config", "check_update", "force_update", "stop_output", "start_output",
            "show_notice", "clear_annotations", "set_media_source", "set_display_options", "watermark",
            "open_settings", "export_diagnostics", "reload_assets", "restart_app", "quit_app"
        };
    }

    private static Uri SyncUrl => ClientEndpoints.Resolve("api/client-sync");

    /// <summary>
    /// Returns the response only after Validate accepts it. The token cancels both the POST and the
    /// body read.
    /// </summary>
    public static async Task<SyncResponse> SyncAsync(
        string installId, string channel, string version, bool outputRunning, bool driverInstalled,
        bool telemetryEnabled, IReadOnlyList<SyncAck> acks,
        CancellationToken token)
    {
        var request = BuildRequest(installId, channel, version, outputRunning, driverInstalled, telemetryEnabled, acks);
        using var content = new StringContent(JsonSerializer.Serialize(request), Encoding.UTF8, "application/json");
        using var response = await Http.PostAsync(SyncUrl, content, token);
        // The 403 check runs before EnsureSuccessStatusCode, so a disabled device surfaces as
        // DeviceBlockedException rather than the generic HttpRequestException thrown for other
        // failure statuses.
        if (response.StatusCode == HttpStatusCode.Forbidden)
            throw new DeviceBlockedException("管理员已停用该设备");
        response.EnsureSuccessStatusCode();
        // A body of literal JSON null deserializes to null and is turned into
        // InvalidDataException.
        var result = JsonSerializer.Deserialize<SyncResponse>(
            await response.Content.ReadAsStringAsync(token), Json)
            ?? throw new InvalidDataException("同步响应为空");
        Validate(result);
        return result;
    }

    internal static Dictionary<string, object?> BuildRequest(
        string installId, string channel, string version, bool outputRunning, bool driverInstalled,
        bool telemetryEnabled, IReadOnlyList<SyncAck>? acks)
    {
        // A blank or whitespace channel is sent as "stable". With telemetry off and no acks, the
        // body holds only these six fields.
        var request = new Dictionary<string, object?>
        {
            ["install_id"] = installId, ["app_version"] = version ?? RemoteServices.CurrentVersion().ToString(),
            ["channel"] = string.IsNullOrWhiteSpace(channel) ? "stable" : channel,
            ["telemetry_enabled"] = telemetryEnabled, ["output_running"] = outputRunning,
            ["driver_installed"] = driverInstalled,
        };
        // Country, locale and OS details are added only when telemetry is enabled.
        if (telemetryEnabled)
        {
            request["country_code"] = ClientOperations.CountryCode;
            request["locale"] = System.Globalization.CultureInfo.CurrentCulture.Name;
            request["telemetry"] = new { os_name = Environment.OSVersion.Platform.ToString(), os_version = Environment.OSVersion.Version.ToString() };
        }
        // Only the first 20 acks are sent, each message cut to 300 characters. A null or empty
        // list leaves out the acks key entirely.
        if (acks is { Count: > 0 })
            request["acks"] = acks.Take(20).Select(a => new { id = a.Id, status = a.Status, message = Truncate(a.Message, 300) }).ToArray();
        return request;
    }

    /// <summary>
    /// Mutates the result: an out-of-range poll interval is replaced rather than rejected.
    /// </summary>
    internal static void Validate(SyncResponse result)
    {
        ClientOperations.Validate(new OperationsResponse { Revision = result.ConfigRevision, Config = result.Config });
        // A value of 30 or 7200 becomes 300, while 60 and 3600 themselves are kept.
        if (result.PollSeconds is < 60 or > 3600) result.PollSeconds = 300;
        // List sizes are checked before any per-item check, so an oversized list fails without its
        // items being inspected.
        if (result.Commands.Count > 20) throw new InvalidDataException("远程指令数量超限");
        if (result.Announcements.Count > 10) throw new InvalidDataException("公告数量超限");
        foreach (var command in result.Commands)
        {
            // Every command ID, including those of unsupported commands that are then skipped,
            // must be 32 hex digits without hyphens ("N" format).
            if (!Guid.TryParseExact(command.Id, "N", out _)) throw new InvalidDataException("远程指令 ID 无效");
            if (!SupportedCommands.Contains(command.Command)) continue;
            ValidateCommand(command);
        }
        foreach (var announcement in result.Announcements)
        {
            if (announcement.Title.Length > 200 || announcement.Body.Length > 8000)
                throw new InvalidDataException("公告内容超限");
            // An empty link is allowed; a non-empty one must pass IsWebLink.
            if (announcement.LinkUrl.Length > 0 && !ClientOperations.IsWebLink(announcement.LinkUrl))
                throw new InvalidDataException("公告链接无效");
            if (announcement.LinkTitle.Length > 200)
                throw new InvalidDataException("公告链接文字超限");
        }
        // The update offer is copied into an UpdateManifest, with null notes turned into an empty
        // string. It is rejected when ValidateManifestForInstall returns null against the running
        // version.
        if (result.Update is not null &&
            RemoteServices.ValidateManifestForInstall(new UpdateManifest
            {
                Version = result.Update.Version,
                Url = result.Update.Url,
                Sha256 = result.Update.Sha256,
                Notes = result.Update.Notes ?? "",
            }, RemoteServices.CurrentVersion()) is null)
            throw new InvalidDataException("更新清单无效或版本不高于当前版本");
    }

    /// <summary>
    /// Each case checks only its own payload keys. Supported commands without a case here pass with
    /// no payload checks.
    /// </summary>
    internal static void ValidateCommand(SyncCommand command)
    {
        switch (command.Command)
        {
            case "show_notice":
                // A missing or non-string title becomes empty and fails the length check, so a
                // notice always needs a title of 1 to 120 characters.
                var title = OptionalString(command, "title", 120) ?? "";
                if (title.Length == 0 || title.Length > 120)
                    throw new InvalidDataException("远程通知标题缺失或超长");
                if ((OptionalString(command, "body", 2000) ?? "").Length > 2000)
                    throw new InvalidDataException("远程通知正文超限");
                break;
            case "force_update":
                var version = OptionalString(command, "version", 20);
                // A missing or empty version passes. Otherwise it must parse: "2.1.0" passes and
                // "v2" fails.
                if (!string.IsNullOrEmpty(version) && !Version.TryParse(version, out _))
                    throw new InvalidDataException("强制更新版本号无效");
                break;
            case "set_media_source":
                // The asset key must be present as a string. An empty string still passes and
                // skips the kind and hash checks below.
                var asset = OptionalString(command, "asset", 240);
                if (asset is null) throw new InvalidDataException("素材字段无效");
                if (asset.Length > 0 && !SafeFileName(asset)) throw new InvalidDataException("素材文件名不安全");
                var kind = OptionalString(command, "kind", 8);
                if (asset.Length > 0 && kind is not ("image" or "video"))
                    throw new InvalidDataException("素材类型无效");
                var sha = OptionalString(command, "sha256", 64);
                // The hash must be exactly 64 hex characters, in either case.
                if (asset.Length > 0 && (sha is not { Length: 64 } || !sha.All(Uri.IsHexDigit)))
                    throw new InvalidDataException("素材校验值无效");
                break;
            case "set_display_options":
                // An absent or non-numeric value yields null, which matches neither bound, so the
                // check is skipped. The bounds 0.5 and 2.0 themselves are accepted.
                if (OptionalDouble(command, "zoom") is < 0.5 or > 2.0) throw new InvalidDataException("缩放超出范围");
                if (OptionalDouble(command, "slide_seconds") is < 1 or > 60)
                    throw new InvalidDataException("轮播间隔超出范围");
                break;
            case "watermark":
                if ((OptionalString(command, "text", 120) ?? "").Length > 120)
                    throw new InvalidDataException("水印文字超限");
                var position = OptionalString(command, "position", 20);
                // A missing position passes; a present one must be one of the four corner names,
                // compared case-sensitively.
                if (position is not null and not ("bottom-right" or "bottom-left" or "top-right" or "top-left"))
                    throw new InvalidDataException("水印位置无效");
                if (OptionalDouble(command, "opacity") is < 10 or > 100)
                    throw new InvalidDataException("水印不透明度超出范围");
                if (OptionalDouble(command, "size") is < 8 or > 96)
                    throw new InvalidDataException("水印字号超出范围");
                break;
            case "quit_app":
                var confirm = OptionalBool(command, "confirm");
                if (confirm == false) throw new InvalidDataException("退出指令缺少确认标志");
                break;
        }
    }

    /// <summary>
    /// Accepts only ASCII letters, digits, hyphen, dot and underscore, up to 240 characters, with
    /// no leading dot and no "..". For example, "intro_v2.mp4" passes, while "../a.png" and
    /// ".hidden" fail.
    /// </summary>
    private static bool SafeFileName(string name)
    {
        return name.Length is > 0 and <= 240 &&
            name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 &&
            !name.Contains("..", StringComparison.Ordinal) && !name.StartsWith('.') &&
            name.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_');
    }
    private static string? OptionalString(SyncCommand command, string key, int max)
    {
        // Returns null both when the key is missing and when it holds a non-string value such as a
        // number, so callers cannot tell these cases apart.
        if (!command.Payload.TryGetValue(key, out var value) || value.ValueKind != JsonValueKind.String) return null;
        return value.GetString();
    }
    private static bool? OptionalBool(SyncCommand command, string key) =>
        command.Payload.TryGetValue(key, out var value) && value.ValueKind is JsonValueKind.True or JsonValueKind.False ? value.GetBoolean() : null;
    private static double? OptionalDouble(SyncCommand command, string key) =>
        command.Payload.TryGetValue(key, out var value) && value.ValueKind == JsonValueKind.Number ? value.GetDouble() : null;
    /// <summary>
    /// Cuts by UTF-16 code units.
    /// </summary>
    private static string Truncate(string value, int max) =>
        value.Length > max ? value[..max] : value;
}

/// <summary>
/// Thrown only for a 403 from the sync endpoint.
/// </summary>
internal sealed class DeviceBlockedException(string message) : Exception(message);
