namespace Welbetor.ViewModels
{
    /// <summary>
    /// Immutable description of one pager link; every value is fixed at construction, so changing a
    /// page's state means building a new instance rather than mutating this one.
    /// </summary>
    public class SearchPage
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SearchPage"/> class.
        /// </summary>
        /// <param name="offset">The page offset.</param>
        /// <param name="current">A value indicating whether the page is the current page.</param>
        /// <param name="extended">A value indicating whether the page is an extended paging for a wider paging control range.</param>
        public SearchPage(string label, uint offset, uint limit, bool current, bool extended)
        {
            // Label is stored as given with no null or empty check, so the caller decides the
            // display text.
            Label = label;
            // Offset and limit are unsigned, so a negative position cannot be represented.
            Offset = offset;
            Limit = limit;
            Current = current;
            Extended = extended;
        }

        /// <summary>
        /// Gets page label.
        /// </summary>
        public string Label { get; }

        /// <summary>
        /// Gets the page offset.
        /// </summary>
        public uint Offset { get; }

        /// <summary>
        /// Gets the page offset limit.
        /// </summary>
        public uint Limit { get; }

        /// <summary>
        /// Gets a value indicating whether the page is the current page.
        /// </summary>
        public bool Current { get; }

        /// <summary>
        /// Gets a value indicating whether the page is an extended paging for a wider paging control range.
        /// </summary>
        public bool Extended { get; }

        /// <inheritdoc/>
        public override string ToString() => $"{{ search result page }}";
    }
}
