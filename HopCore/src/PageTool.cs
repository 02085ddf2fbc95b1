/*
 * PageTool describes one tool whose arguments come from two space-separated key lists: Accepts
 * checks an incoming JSON object against those lists, and Schema wraps InputSchema into a name,
 * description and input schema. Both switch on the same key names to pick integer, boolean, an
 * array of ref/text objects, or string, so a new typed key has to go into both switches.
 */
using System.Text.Json.Nodes;

namespace Hop.Core;

/// <summary>
/// Extra spaces in Required or Optional are dropped on split; for example, Required "ref text" with
/// Optional "submit" allows ref, text and submit, and requires only the first two.
/// </summary>
public sealed record PageTool(string Name, string Description, string Required = "", string Optional = "")
{
    /// <summary>True when the arguments are an object holding the required
    /// fields — in full for the structured ones, and only from the known set.
    /// A stray key closes the tool as well as a missing one.</summary>
    public bool Accepts(JsonObject arguments) =>
        Required.Split(' ', StringSplitOptions.RemoveEmptyEntries).All(key => arguments[key] is not null) &&
        arguments.All(pair => Arguments.Contains(pair.Key) && pair.Key switch
        {
            "amount" or "timeout" or "page" or "wait_seconds"
                => pair.Value is JsonValue number && number.TryGetValue<int>(out _),
            "submit" or "include_text" or "clear" or "send_resume"
                => pair.Value?.GetValueKind() is System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False,
            "fields"
                => pair.Value is JsonArray fields && fields.Count is > 0 and <= 12 &&
                    fields.All(field => field is JsonObject { Count: 2 } item && IsString(item["ref"]) && IsString(item["text"])),
            _ => IsString(pair.Value),
        });

    /// <summary>
    /// A JSON null or an absent value yields no kind here, so it fails.
    /// </summary>
    private static bool IsString(JsonNode? value) => value?.GetValueKind() == System.Text.Json.JsonValueKind.String;

    /// <summary>
    /// Required keys come first, then optional ones, in the order written.
    /// </summary>
    public string[] Arguments => (Required + " " + Optional).Split(' ', StringSplitOptions.RemoveEmptyEntries);

    public object Schema() => new { name = Name, description = Description, inputSchema = InputSchema() };

    /// <summary>
    /// The @ prefix lets the C# keyword ref serve as a property name, so it serializes as "ref".
    /// </summary>
    public object InputSchema() => new
    {
        type = "object",
        properties = Arguments.ToDictionary(key => key, key => (object)(key switch
        {
            "amount" or "timeout" or "page" or "wait_seconds" => new { type = "integer" },
            "submit" or "include_text" or "clear" or "send_resume" => new { type = "boolean" },
            "fields" => new
            {
                type = "array",
                items = new { type = "object", properties = new { @ref = new { type = "string" }, text = new { type = "string" } }, required = new[] { "ref", "text" } },
            },
            _ => new { type = "string" },
        })),
        required = Required.Split(' ', StringSplitOptions.RemoveEmptyEntries),
        additionalProperties = false,
    };
}
