/*
 * Relays search results through one shared SearchResults instance: Update hands the given
 * arguments, which hold a view-model results object, to the handlers subscribed to Updated. With
 * no subscribers the call does nothing.
 */
namespace Welbetor.Events;
using System;
using Welbetor.ViewModels;

public delegate void SearchResultsUpdatedEventHandler(object sender, SearchResultsEventArgs eva);

/// <summary>
/// Shares its name with Welbetor.ViewModels.SearchResults, so the payload type is always written
/// fully qualified.
/// </summary>
public class SearchResults
{
    private static readonly SearchResults SingletonInstance = new();

    public static SearchResults Instance => SingletonInstance;

    public void Update(SearchResultsEventArgs eva)
    {
        OnUpdated(eva);
    }

    public event SearchResultsUpdatedEventHandler Updated;

    protected virtual void OnUpdated(SearchResultsEventArgs eva)
    {
        Updated?.Invoke(this, eva);
    }
}

public class SearchResultsEventArgs : EventArgs
{
    public SearchResultsEventArgs(Welbetor.ViewModels.SearchResults result)
    {
        Result = result;
    }
    public Welbetor.ViewModels.SearchResults Result { get; set; }

    /// <summary>
    /// Shows only the type name, so the result's contents never appear in the text.
    /// </summary>
    public override string ToString()
    {
        return $"{{ {nameof(SearchResultsEventArgs)} }}";
    }
}
