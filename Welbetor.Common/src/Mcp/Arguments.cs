using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;

namespace Welbetor.Mcp;

/// The arguments of a tool call, with the conversions every tool needs.
///
/// A tool receives JSON, and what it once calls an enum arrives as a string,
/// a number as text, and a model usually adds quotes of its own around what
/// it sends.
internal sealed class Arguments(IEnumerable<KeyValuePair<string, JsonElement>>? values)
{
    private static readonly char[] quoteChars = ['"', '\'', '`'];

    /// <summary>
    /// Argument names match regardless of case, since models vary the casing. A duplicate name
    /// differing only in case throws here.
    /// </summary>
    private readonly IReadOnlyDictionary<string, JsonElement> values = values == null
        ? new Dictionary<string, JsonElement>()
        : new Dictionary<string, JsonElement>(values, StringComparer.OrdinalIgnoreCase);

    /// The names the model passed.
    public IEnumerable<string> Names => values.Keys;

    /// Whether the name was passed a value, not just a null one.
    public bool Has(string name)
    {
        return values.TryGetValue(name, out JsonElement value)
            && value.ValueKind != JsonValueKind.Null
            && value.ValueKind != JsonValueKind.Undefined;
    }

    /// The text of the argument, with the quotes and spaces a model adds around
    /// what it sends removed. `null` when it wasn't passed a value. Keep the
    /// inside quotes of a search term with `GetText`, which this one clears.
    public string? GetString(string name)
    {
        // Quotes are trimmed before spaces, so a value such as " 'abc' " first needs the outer
        // spaces gone, which GetText already did. Inner spaces of something like "' x '" are
        // trimmed after.
        return GetText(name)?.Trim(quoteChars).Trim();
    }

    /// The text of the argument exactly as it was passed, or `null` when it
    /// wasn't passed a value.
    public string? GetText(string name)
    {
        if (!values.TryGetValue(name, out JsonElement value))
        {
            return null;
        }

        // Numbers keep their raw JSON text. Objects, arrays and null give null.
        string? text = value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Number => value.GetRawText(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => null
        };

        return text?.Trim();
    }

    /// The raw JSON of an argument that sends an object or a list straight,
    /// and so `null` when it is anything else.
    public string? GetObjectText(string name)
    {
        return values.TryGetValue(name, out JsonElement value)
            && (value.ValueKind == JsonValueKind.Object || value.ValueKind == JsonValueKind.Array)
            ? value.GetRawText()
            : null;
    }

    /// A whole number.
    public uint? GetUInt(string name)
    {
        string? text = GetString(name);
        // NumberStyles.None rejects signs, spaces, decimals and thousands separators. A value
        // above uint.MaxValue gives null, not an error.
        return uint.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out uint value)
            ? value
            : null;
    }

    /// A yes or no answer, as the model wrote it.
    public bool? GetBool(string name)
    {
        string? text = GetString(name);

        if (text == null)
        {
            return null;
        }

        // Anything other than 1, 0, true or false, such as "yes", gives null, so callers can fall
        // back to their default.
        if (text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (text == "0" || text.Equals("false", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return null;
    }

    /// A list, whether the model sent it as a JSON array or as a single value.
    /// `keepQuotes` keeps the inside quotes of a term a search is about to
    /// match word for word.
    public List<string> GetStringList(string name, bool keepQuotes = false)
    {
        List<string> items = [];

        if (!values.TryGetValue(name, out JsonElement value))
        {
            return items;
        }

        // A single non-array value is read as a one-item list. A string holding a comma-separated
        // list stays one item.
        IEnumerable<JsonElement> elements = value.ValueKind == JsonValueKind.Array
            ? value.EnumerateArray()
            : [value];

        foreach (JsonElement element in elements)
        {
            string? text = element.ValueKind switch
            {
                JsonValueKind.String => element.GetString(),
                JsonValueKind.Number => element.GetRawText(),
                _ => null
            };

            text = keepQuotes ? text?.Trim() : text?.Trim().Trim(quoteChars).Trim();

            // Empty items, and items that were nothing but quotes, are dropped.
            if (!string.IsNullOrEmpty(text))
            {
                items.Add(text);
            }
        }

        return items;
    }

    /// A list of numbers, whether it was sent as a JSON array or as text,
    /// skipping the entries that are not a number.
    public List<uint> GetUIntList(string name)
    {
        List<uint> items = [];

        foreach (string text in GetStringList(name))
        {
            if (uint.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out uint value))
            {
                items.Add(value);
            }
        }

        return items;
    }
}
