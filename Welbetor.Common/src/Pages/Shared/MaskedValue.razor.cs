using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Welbetor.Pages.Shared;

/// <summary>
/// A personal value shown with its middle hidden, so a screen or a screenshot does not give it
/// away: an email keeps the first letter of its name and its domain, "jules@example.com" reads
/// "j•••@example.com".
/// </summary>
public class MaskedValue : ComponentBase
{
    private const string Mask = "•••";

    public enum MaskKind
    {
        Email,
    }

    [Parameter]
    public string Value { get; set; } = string.Empty;

    [Parameter]
    public MaskKind Kind { get; set; } = MaskKind.Email;

    private string Masked
    {
        get
        {
            int at = Value.LastIndexOf('@');
            // Without a name before the @ there is nothing of it to show.
            return at <= 0
                ? Mask
                : Value[..1] + Mask + Value[at..];
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "masked");
        builder.AddContent(2, Masked);
        builder.CloseElement();
    }
}
