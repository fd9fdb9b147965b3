/*
 * Scraper query and capture kinds, matching SelectorType and SelectorCaptureType member for
 * member.
 */
namespace Welbetor.ViewModels.PluginViewModels;

public enum ScraperQueryType
{
    Regex,
    Xpath,
    Css
}

public enum ScraperCaptureType
{
    Text,
    Html
}
