/*
 * Bundles one page of search results with its paging entries and totals, numbers the items, and
 * builds the range and count labels.
 */
namespace Welbetor.ViewModels
{
    public class SearchResults
    {
        public SearchResults(List<SearchResult> items, List<SearchPage> pages, uint count, uint limit, uint offset)
        {
            Count = count;
            Limit = limit;
            Offset = offset;
            Pages = pages;
            Items = items;
            // Set number
            uint i = 1;
            // Numbers run across the whole result set: offset 20 gives 21, 22, and so on.
            foreach (var item in Items)
                item.Number = Offset + i++;
        }
        public List<SearchResult> Items { get; }
        public List<SearchPage> Pages { get; }
        public uint Count { get; }
        public uint Limit { get; }
        public uint Offset { get; }
        /// <summary>
        /// Offset 20, limit 10, count 25 gives "21 - 25", and the count label adds " of 25"; zero
        /// gives "No results." and nothing.
        /// </summary>
        public string GetContextLabelPaging() => Count switch
        {
            0 => "No results.",
            _ => $"{Offset + 1:n0} - {Math.Min(Offset + Limit, Count):n0}"
        };
        public string GetContextLabelCount() => Count switch
        {
            0 => string.Empty,
            _ => $" of {Count:n0}"
        };
        public override string ToString() => "{{ search results }}";
    }
}
