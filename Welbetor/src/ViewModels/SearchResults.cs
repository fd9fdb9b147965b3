/*
 * Bundles one page of search results with its page links, total, limit and offset, and numbers the
 * rows: with offset 20 the items are numbered 21, 22 and onward. GetContextLabelPaging and
 * GetContextLabelCount build the range and total labels, giving "21 - 25" and " of 25" for 25
 * matches at limit 10. When the count is 0 they give "No results." and an empty string, and
 * numbers use the current culture's group separators.
 */
using System.Collections.Generic;

namespace Welbetor.ViewModels
{
    public class SearchResults
    {
        public SearchResults(List<SearchResult> items, List<SearchPage> pages, uint count, uint limit, uint offset)
        {
            this.Count = count;
            this.Limit = limit;
            this.Offset = offset;
            this.Pages = pages;
            this.Items = items;

            uint counter = 1;
            foreach (var item in this.Items)
                item.Number = this.Offset + (counter++);
        }

        // Getters

        public List<SearchResult> Items { get; }
        public List<SearchPage> Pages { get; }
        public uint Count { get; }
        public uint Limit { get; }
        public uint Offset { get; }

        // Display

        public string GetContextLabelPaging()
        {
            if (Count == 0) 
                return "No results.";

            return string.Format("{0} - {1}",
                string.Format("{0:n0}", Offset + 1),
                string.Format("{0:n0}", System.Math.Min(Offset + Limit, Count))
                );
        }

        public string GetContextLabelCount()
        {
            if (Count == 0) 
                return string.Empty;

            return string.Format(" of {0}", string.Format("{0:n0}", Count));
        }

        public override string ToString() => $"{{ search results }}";
    }
}
