namespace Welbetor.Utils;

/// <summary>
/// HTML as Markdown, through MarkdownConverter: far fewer words than the markup for the same text.
/// </summary>
public static class Markdown
{
    public static string FromHtml(string html)
    {
        return new MarkdownConverter().Convert(html ?? string.Empty);
    }

    /// <summary>
    /// Converts the documents side by side; the answers come back in the order the documents were
    /// given.
    /// </summary>
    public static async Task<List<string>> BatchHtml(List<string> htmls)
    {
        string[] markdowns = await Task.WhenAll(htmls.Select(html => Task.Run(() => FromHtml(html))));
        return [.. markdowns];
    }

    /// <summary>
    /// The Markdown of each page of the list, in its order; a resource that isn't a page has
    /// none, so it gets an empty string.
    /// </summary>
    public static async Task<string[]> DeriveMarkdown((bool isPage, string content)[] documents)
    {
        return await Task.WhenAll(documents.Select(document => document.isPage
            ? Task.Run(() => FromHtml(document.content))
            : Task.FromResult(string.Empty)));
    }
}
