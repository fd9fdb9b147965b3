using Microsoft.Data.Sqlite;
using System.Text;
using System.Text.Json;


namespace Welbetor.Models;


/// <summary>
/// An installed add-on row; display text is derived from the JSON metadata stored in Data.
/// </summary>
public class Plugin : BaseModel
{
	const int maxCharSynopsis = 120;
	const int maxCharTitle = 32;

	private string data = string.Empty;

	public Plugin(SqliteDataReader reader)
	{
        Id = (uint)reader.GetInt32(0);
		Created = BaseModel.Iso8601ToDateTime(reader.GetString(1));
        Modified = BaseModel.Iso8601ToDateTime(reader.GetString(2));
        Src = reader.GetString(3);
		// The stored integer is cast without range checks, so unknown numbers become undefined
		// PluginType values.
		Type = (PluginType)reader.GetInt32(4);
        Data = reader.GetString(5);
	}

    public uint Id { get; set; }
	public DateTimeOffset Created { get; set; }
	public DateTimeOffset Modified { get; set; }
	public string Src { get; set; }
	public PluginType Type { get; set; }
	public string Data
	{
		get => data;
		set
		{
			data = value;
			memoMetaValid = false;      // memoized value of Meta is now invalidated, forcing reparse when attempting to read
			memoMeta = null;
		}
	}

	private PluginDataMeta? memoMeta;
	private bool memoMetaValid;
	/// <summary>
	/// Parsed lazily and cached; a parse failure is cached as null until Data is set again.
	/// </summary>
	private PluginDataMeta? Meta
	{
		get 
		{
			if (memoMetaValid)
			{
				return memoMeta;
			}

			PluginDataMeta? value = null;

			if (data != string.Empty)
			{
				try
				{
                    // A missing meta object also yields null here.
                    value = JsonSerializer.Deserialize(data, PluginDataValidationContext.Default.PluginDataValidation)?.meta;				
				}
				catch (System.Text.Json.JsonException) { } // ignore
				catch (NullReferenceException) { } // ignore
			}
			
			memoMeta = value;
			memoMetaValid = true;
			return value;
		}
	}

	//
	// Utility methods for this type of model

	public static string SqlTableCreateCommand()
	{
        return $@"CREATE TABLE IF NOT EXISTS Plugins
            (
                Id INTEGER Primary Key Autoincrement NOT NULL,
                {nameof(Created)} VARCHAR(32) NOT NULL,
                {nameof(Modified)} VARCHAR(32) NOT NULL,
                {nameof(Src)} VARCHAR(2048) NOT NULL UNIQUE,
                {nameof(Type)} INTEGER NOT NULL,
                {nameof(Data)} TEXT NOT NULL
            );";
    }

	public static List<string> SqlIndexCreateCommands() 
	{ 
		// default - no index
		return new List<string>();
	}

	public static string SqlOrderedColumns()
	{
        return $"{nameof(Created)}, {nameof(Modified)}, {nameof(Src)}, {nameof(Type)}, {nameof(Data)}";
    }

    //
    // Custom overrides or additions

    public override string ToString()
    {
        return $"{{ Plugin {Src} }}";
    }

	/// <summary>
	/// Update the supplied field with the supplied value. Only Data should be considered writable.
	/// 
    /// It is expected that the supplied fieldName be attached to a field that is safe to convert from 
    /// a generic object to a string!
    /// 
	/// Pattern provided in case Plugin object has other fields in the future!
	/// </summary>
	/// <param name="fieldName">Field name to update</param>
	/// <param name="fieldValue">Field value to overwrite with</param>
	public async Task UpdateField(string fieldName, object fieldValue)
	{
        // Any field other than Data is silently ignored, with no write to the database.
        if (fieldName != nameof(Data)) return;

		// Stored as an ISO 8601 round-trip string to match the VARCHAR Created and Modified
		// columns.
		var now = DateTime.UtcNow;

        var updateCommandText = $"UPDATE Plugins SET {fieldName} = @{nameof(fieldValue)}, {nameof(Modified)} = @now WHERE {nameof(Id)} = @id";

        // Use pooled commands for better performance
        using var connection = await Database.Instance.GetPooledConnection();
        using var updateCommand = Database.Instance.GetPooledCommand(connection, updateCommandText);
        
        // Note: supplied paramater field name must be prefixed with "@"
        updateCommand.Parameters.AddWithValue($"@{nameof(fieldValue)}", fieldValue);
        updateCommand.Parameters.AddWithValue("@id", Id);
        updateCommand.Parameters.AddWithValue($"@{nameof(now)}", now.ToString("o"));

        await updateCommand.ExecuteNonQueryAsync();

		// Update self with the new value
		Data = (string)fieldValue;
		Modified = now;
	}

	/// <summary>
	/// Base64 of the UTF-8 Src, e.g. "ab" becomes "YWI="; the output may contain '+', '/' and '='.
	/// </summary>
	public string GetSlug()
	{
        var trimmedSrc = Src;
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(trimmedSrc));
	}

    public string GetSynopsis()
    {
        var value = Meta?.synopsis ?? string.Empty;
        return (string.IsNullOrWhiteSpace(value))
            ? "(no synopsis)"
            : TrimWithEllipsis(value, maxCharSynopsis);
    }

    /// <summary>
    /// Text over max is cut at the last space before index max - 2, or hard-cut at max - 2, then
    /// gets "…".
    /// </summary>
    private string TrimWithEllipsis(string text, int max)
    {
        // Null text is treated as too long, so this branch returns null via the null-conditional.
        if (!(text?.Length <= max))
        {
            // With max 32 and no usable space, 30 characters are kept plus the ellipsis.
            return text?.Substring(0, (text.LastIndexOf(' ', max - 2) > 0)  ? text.LastIndexOf(' ', max - 2) : max - 2).Trim() + "…";
        }
        else
        {
            return text;
        }
    }

    public string GetTitle()
    {
        var title = Meta?.title;
        // Whitespace-only titles are kept, unlike the synopsis check, which also rejects
        // whitespace.
        title = (string.IsNullOrEmpty(title)) ? "Untitled Plugin" : title;
        return TrimWithEllipsis(title, maxCharTitle);
    }

    public string GetSrc()
    {
        return Src;
    }

    public string GetCategoryButtonText()
    {   
        // Matching is exact and case-sensitive; anything else, including missing metadata, gets
        // the placeholder.
        return (Meta?.category ?? string.Empty) switch
        {
            "Utility"       => "UTIL",
            "Visualization" => "VIZ",
            "SEO"           => "SEO",
            _ => "▣▣▣"
        };
    }
}
