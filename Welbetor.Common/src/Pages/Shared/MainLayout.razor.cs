using Welbetor.ViewModels;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;

namespace Welbetor.Pages.Shared;

/// <summary>
/// The layout every page renders in. It cascades itself to the page, so a page sets the main
/// element's class (SetMainClass) and reaches the shared overlay; the overlay shows and hides its
/// dialogs through classes on the wrap element (AddWrapClass, ClearWrapClass). The navigation is
/// the Menu view model's, updated on every navigation.
/// </summary>
public class MainLayout : LayoutComponentBase, IDisposable
{
    [Inject]
    private Menu menu { get; set; } = default!;

    [Inject]
    private NavigationManager navigationManager { get; set; } = default!;

    /// <summary>
    /// Set when the overlay renders, so pages can reach it from their first event on.
    /// </summary>
    public Overlay overlay { get; private set; } = default!;

    private readonly List<string> wrapClasses = [];
    private string mainClass = string.Empty;

    /// <summary>
    /// Adds a class to the wrap element; one already there is not added twice.
    /// </summary>
    public void AddWrapClass(string wrapClass)
    {
        if (!wrapClasses.Contains(wrapClass))
        {
            wrapClasses.Add(wrapClass);
        }
        StateHasChanged();
    }

    public void ClearWrapClass()
    {
        wrapClasses.Clear();
        StateHasChanged();
    }

    /// <summary>
    /// Replaces the main element's page class, e.g. "projects" or "report core".
    /// </summary>
    public void SetMainClass(string pageClass)
    {
        mainClass = pageClass;
        StateHasChanged();
    }

    protected override void OnInitialized()
    {
        menu.UpdateMenuItems(navigationManager);
        navigationManager.LocationChanged += OnLocationChanged;
    }

    private void OnLocationChanged(object? sender, LocationChangedEventArgs e)
    {
        menu.UpdateMenuItems(navigationManager);
        InvokeAsync(StateHasChanged);
    }

    public void Dispose()
    {
        navigationManager.LocationChanged -= OnLocationChanged;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<CascadingValue<MainLayout>>(0);
        builder.AddComponentParameter(1, nameof(CascadingValue<MainLayout>.Value), this);
        // The layout object stays the same; the pages re-render on their own.
        builder.AddComponentParameter(2, nameof(CascadingValue<MainLayout>.IsFixed), true);
        builder.AddComponentParameter(3, nameof(CascadingValue<MainLayout>.ChildContent), (RenderFragment)BuildWrap);
        builder.CloseComponent();
    }

    private void BuildWrap(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", string.Join(' ', ["wrap", .. wrapClasses]));

        builder.OpenElement(2, "nav");
        builder.AddAttribute(3, "class", "navigation");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "navigation__primary");
        foreach (var item in menu.PrimaryItems)
        {
            builder.OpenRegion(6);
            BuildMenuItem(builder, item);
            builder.CloseRegion();
        }
        builder.CloseElement();
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "navigation__secondary");
        foreach (var item in menu.SecondaryItems)
        {
            builder.OpenRegion(9);
            BuildMenuItem(builder, item);
            builder.CloseRegion();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(10, "main");
        builder.AddAttribute(11, "class", ("content " + mainClass).Trim());
        builder.OpenComponent<GlobalError>(12);
        builder.AddComponentParameter(13, nameof(GlobalError.ChildContent), Body);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenComponent<Overlay>(14);
        builder.AddComponentReferenceCapture(15, reference => overlay = (Overlay)reference);
        builder.CloseComponent();

        builder.CloseElement();
    }

    private void BuildMenuItem(RenderTreeBuilder builder, MenuItem item)
    {
        builder.OpenElement(0, "a");
        builder.AddAttribute(1, "class", item.ItemClasses);
        builder.AddAttribute(2, "title", item.Title);
        // A disabled item has no address to follow.
        builder.AddAttribute(3, "href", item.Enabled ? item.Url : null);
        // Going back drops the current page and the one before it, which the navigation then adds
        // again as the current page.
        if (item.NavigationType == MenuNavigationType.Back && item.Enabled)
        {
            builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, menu.TrimHistory));
        }
        builder.OpenElement(5, "span");
        builder.AddAttribute(6, "class", "navigation__option__icon icon");
        builder.AddAttribute(7, "aria-hidden", "true");
        builder.AddContent(8, item.Icon);
        builder.CloseElement();
        builder.OpenElement(9, "span");
        builder.AddAttribute(10, "class", "navigation__option__title");
        builder.AddContent(11, item.Title);
        builder.CloseElement();
        builder.CloseElement();
    }
}
