/*
 * Wraps the JSON "meta" object, and a source-generated serializer context lets JsonSerializer read
 * this shape without reflection.
 */
namespace Welbetor.Models;

public class PluginDataValidation
{
    public PluginDataMeta meta { get; set; }
}

[System.Text.Json.Serialization.JsonSerializable(typeof(PluginDataValidation))]
public partial class PluginDataValidationContext : System.Text.Json.Serialization.JsonSerializerContext;
