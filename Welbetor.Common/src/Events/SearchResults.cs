/*
 * One shared Instance relays a view-model search result: Update hands the caller's args straight
 * to every Updated handler.
 */
using System;
using Welbetor.ViewModels;

namespace Welbetor.Events;

public class SearchResults
{
    public event SearchResultsUpdatedEventHandler? Updated;

    private static readonly SearchResults SingletonInstance = new();
    public static SearchResults Instance => SingletonInstance;

    public void Update(SearchResultsEventArgs eva)
    {
        OnUpdated(eva);
    }

    protected virtual void OnUpdated(SearchResultsEventArgs eva) => Updated?.Invoke(this, eva);
}

public class SearchResultsEventArgs(Welbetor.ViewModels.SearchResults result) : System.EventArgs
{
    public Welbetor.ViewModels.SearchResults Result { get; set; } = result;

    public override string ToString()
    {
        // A plain literal, so the doubled braces print as written and the text is the same for
        // every result.
        return "{{ SearchResultsEventArgs }}";
    }
}
