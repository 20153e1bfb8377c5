/*
 * Defines the messages of the sync exchange: commands with free-form payloads, announcements, an
 * optional update offer and acknowledgements. SyncResponse carries them together with an
 * OperationsConfiguration. The only custom logic is the payload converter, which accepts an empty
 * JSON array where an object is expected.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace TelsaTix;
internal sealed class SyncCommand
{
    public string Id { get; set; } = ""; public string Command { get; set; } = "";
    [JsonConverter(typeof(EmptyArrayAsDictionaryConverter))]
    public Dictionary<string, JsonElement> Payload { get; set; } = new();
    public string ExpiresAt { get; set; } = "";
}
internal sealed class EmptyArrayAsDictionaryConverter :
    JsonConverter<Dictionary<string, JsonElement>>
{
    public override Dictionary<string, JsonElement> Read(ref Utf8JsonReader reader,
        Type typeToConvert, JsonSerializerOptions options)
    {
        // Each value is cloned because the document is disposed when Read returns, which would
        // invalidate the original elements. A repeated key keeps its last value.
        using var doc = JsonDocument.ParseValue(ref reader);
        var root = doc.RootElement;
        if (root.ValueKind == JsonValueKind.Object)
        {
            var result = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
            foreach (var item in root.EnumerateObject()) result[item.Name] = item.Value.Clone();
            return result;
        }
        // Only `[]` is accepted as an empty payload, and a non-empty array or any scalar throws.
        if (root.ValueKind == JsonValueKind.Array && root.GetArrayLength() == 0)
            return new Dictionary<string, JsonElement>();
        throw new JsonException("指令 payload 必须是对象");
    }
    public override void Write(Utf8JsonWriter writer, Dictionary<string, JsonElement> value,
        JsonSerializerOptions options)
    {
        // Always writes an object, so a payload read from `[]` is written back as `{}`. Keys are
        // written unchanged, without the naming policy.
        writer.WriteStartObject();
        foreach (var item in value) { writer.WritePropertyName(item.Key); item.Value.WriteTo(writer); }
        writer.WriteEndObject();
    }
}
internal sealed class SyncAnnouncement
{
    public int Id { get; set; } public string Title { get; set; } = "";
    public string Body { get; set; } = ""; public string Level { get; set; } = "info";
    public string LinkTitle { get; set; } = ""; public string LinkUrl { get; set; } = "";
    public bool Dismissible { get; set; } = true;
}
internal sealed class SyncUpdate
{
    public bool Forced { get; set; } public string Version { get; set; } = "";
    public string Url { get; set; } = ""; public string Sha256 { get; set; } = "";
    public string Notes { get; set; } = "";
}
internal sealed class SyncResponse
{
    public int ConfigRevision { get; set; }
    /// <summary>
    /// Defaults apply only when a field is missing, and an explicit null still replaces Config or
    /// the lists.
    /// </summary>
    public int PollSeconds { get; set; } = 300;
    public OperationsConfiguration Config { get; set; } = new();
    public List<SyncCommand> Commands { get; set; } = new();
    public List<SyncAnnouncement> Announcements { get; set; } = new();
    public Dictionary<string, bool> FeatureFlags { get; set; } = new();
    public string Channel { get; set; } = "stable";
    /// <summary>
    /// Null when the response carries no update offer.
    /// </summary>
    public SyncUpdate? Update { get; set; }
}
internal sealed record SyncAck(string Id, string Status, string Message = "");
