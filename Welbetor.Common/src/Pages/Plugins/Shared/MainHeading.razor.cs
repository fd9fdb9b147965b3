/*
 * Renders a heading for one project with its icon, name and display URL. On initialization it
 * looks the project up by id and copies the three display strings into fields. BuildRenderTree
 * reads only those fields and renders nothing while the project is null, so an unknown id gives
 * empty output.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Welbetor.Models;

namespace Welbetor.Pages.Plugins.Shared;

public class MainHeading : ComponentBase
{
    private string projectIcon = string.Empty;
    private string projectName = string.Empty;
    private string projectUrl = string.Empty;
    private Project? project;

    [Parameter]
    public int ProjectId { get; set; }

    protected override async Task OnInitializedAsync()
    {
        // The cast is unchecked, so a negative ProjectId wraps: -1 becomes 4294967295.
        project = await new Projects().GetById((uint)ProjectId);

        if (project != null)
        {
            projectIcon = project.GetProjectIconDataURI();
            projectName = project.Name;
            projectUrl = project.GetDisplayUrl();
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (project != null)
        {
            // Sequence numbers are counted at run time. They stay stable across renders only
            // because this branch always emits the same elements in the same order.
            int seq = 0;

            builder.OpenElement(seq++, "div");
            builder.AddAttribute(seq++, "class", "heading");

            builder.OpenElement(seq++, "div");
            builder.AddAttribute(seq++, "class", "heading__icon");
            builder.OpenElement(seq++, "img");
            builder.AddAttribute(seq++, "src", projectIcon);
            builder.AddAttribute(seq++, "alt", projectName);
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(seq++, "\r\n        ");

            builder.OpenElement(seq++, "div");
            builder.AddAttribute(seq++, "class", "heading__title");
            builder.OpenElement(seq++, "h1");
            builder.OpenElement(seq++, "span");
            builder.AddContent(seq++, projectName);
            builder.CloseElement();
            builder.CloseElement();

            // The URL block below is opened before the title div closes, so it sits under the h1
            // inside heading__title.
            builder.AddMarkupContent(seq++, "\r\n            ");

            builder.OpenElement(seq++, "div");
            builder.OpenElement(seq++, "span");
            builder.AddContent(seq++, projectUrl);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }
    }
}
