/*
 * Names the kinds of subresource a page can reference; Script is 0, so it is the default.
 */
namespace Welbetor.ViewModels.PluginViewModels;

internal enum SubresourceKind
{
    Script,
    Stylesheet,
    Image,
    Frame,
    Media,
    Embed,
}
