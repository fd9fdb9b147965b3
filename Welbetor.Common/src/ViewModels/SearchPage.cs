/*
 * Holds one immutable paging entry for search results: a label, the offset and limit it requests,
 * and current and extended flags.
 */
namespace Welbetor.ViewModels
{
    public class SearchPage(string label, uint offset, uint limit, bool current, bool extended)
    {
        public string Label { get; } = label;
        public uint Offset { get; } = offset;
        public uint Limit { get; } = limit;
        public bool Current { get; } = current;
        public bool Extended { get; } = extended;
        public override string ToString() => "{{ search result page }}";
    }
}
