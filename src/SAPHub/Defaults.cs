/*
 * Shared System.Text.Json options: web defaults, nulls omitted when writing, and enums as
 * camelCase strings that also accept integers.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SAPHub;

public static class Defaults
{
    public static readonly JsonSerializerOptions JsonSerializerOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, true) }
    };
}
