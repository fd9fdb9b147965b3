/*
 * Holds a tabular plugin result: column headings, rows of string cells, a total, extra key-value
 * data, and heading sets that mark column kinds.
 */
using System;
using System.Collections.Generic;

namespace Welbetor.ViewModels.PluginViewModels;

public class PluginResult
{
    public uint Total { get; set; }
    public List<string> Headings { get; set; } = [];
    public List<List<string>> Rows { get; set; } = [];
    public Dictionary<string, string> Extra { get; set; } = [];
    /// <summary>
    /// These heading sets and the ranked map ignore letter case, so "id" matches "ID".
    /// </summary>
    public HashSet<string> NumericHeadings { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> BooleanHeadings { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> NullableStringHeadings { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string[]> RankedHeadings { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}
