using Welbetor.Pages.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Welbetor.Models;
using Welbetor.Utils;
using Welbetor.ViewModels;
using System;
using System.Linq;
using System.Text.Json.Nodes;

namespace Welbetor.Pages
{
    [Route("/reports/{ProjectId:int}/{PluginSlug}/")]
    public class Report : ComponentBase
    {
        private string metaDisplayClass = "open";

        [Inject] private NavigationManager? navigationManager { get; set; }
        [Inject] private SearchForm? searchForm { get; set; }
        [Inject] private Search? searchView { get; set; }
        [Inject] private Crawl? crawlView { get; set; }

        [CascadingParameter] private MainLayout? mainLayout { get; set; }
        [Parameter]public int ProjectId { get; set; }
        [Parameter] public string? PluginSlug { get; set; }


        string iframeSrc = "";

        private const string AsideMarkup =
            "<div class=\"content__aside__wrap\"><div class=\"content__aside__reports\"><div><h2>Plugin Details</h2></div>\r\n" +
            "            <div class=\"content__aside__reports__details\"><span class=\"content__aside__reports__details__label\">Plugin:</span>\r\n" +
            "                <span class=\"content__aside__reports__details__value\"><span><span id=\"reportMetaTitle\"></span></span></span></div>\r\n" +
            "            <div class=\"content__aside__reports__details\"><span class=\"content__aside__reports__details__label\">Category:</span>\r\n" +
            "                <span class=\"content__aside__reports__details__value\"><span><span id=\"reportMetaCategory\"></span></span></span></div>\r\n" +
            "            <div class=\"content__aside__reports__details\"><span class=\"content__aside__reports__details__label\">Version:</span>\r\n" +
            "                <span class=\"content__aside__reports__details__value\"><span><span id=\"reportMetaVersion\"></span></span></span></div>\r\n" +
            "            <div class=\"content__aside__reports__details\"><span class=\"content__aside__reports__details__label\">Author:</span>\r\n" +
            "                <span class=\"content__aside__reports__details__value\"><span><span id=\"reportMetaAuthor\"></span></span></span></div>\r\n" +
            "            <div id=\"reportMetaDescription\" class=\"content__aside__reports__sum\"></div></div></div>";

        private const string HandleMarkup =
            "<div class=\"content__handle\" id=\"handle\" aria-label=\"column resize handle\"><div class=\"content__handle__grip\"></div></div>\r\n";

        private bool IsFrameSource(string url)
        {
            if (url.Length == 0 || url.Any(c => char.IsWhiteSpace(c) || char.IsControl(c)))
            {
                return false;
            }
            var colon = url.IndexOf(':');
            var end = url.IndexOfAny(new[] { '/', '?', '#' });
            if (colon < 0 || (end >= 0 && end < colon))
            {
                return true;
            }
            var scheme = url.Substring(0, colon);
            if (scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ||
                scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return Uri.TryCreate(navigationManager?.BaseUri, UriKind.Absolute, out var baseUri) &&
                   scheme.Equals(baseUri.Scheme, StringComparison.OrdinalIgnoreCase);
        }

        private void ToggleMetaDisplay()
        {
            metaDisplayClass = metaDisplayClass == "open" ? "closed" : "open";
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "content__main");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "content__main__wrap content__main__report");

            // visibility toggle for the details column
            builder.OpenElement(4, "button");
            builder.AddAttribute(5, "class", "vistoggle content__main__search__canned__buttons__button");
            builder.AddAttribute(6, "title", "Toggle details visibility");
            builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleMetaDisplay));
            builder.OpenElement(8, "span");
            builder.AddContent(9, metaDisplayClass == "open" ? "»" : "«");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(10, "\r\n        ");

            // plugin frame
            builder.OpenElement(11, "iframe");
            builder.AddAttribute(12, "class", "report");
            builder.AddAttribute(13, "id", "report");
            builder.AddAttribute(14, "allowfullscreen", "allowfullscreen");
            builder.AddAttribute(15, "frameborder", "0");
            builder.AddAttribute(16, "sandbox", "allow-same-origin allow-scripts allow-downloads allow-forms");
            builder.AddAttribute(17, "src", iframeSrc);
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(18, "\r\n");
            builder.AddMarkupContent(19, HandleMarkup);

            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "content__aside " + metaDisplayClass);
            builder.AddMarkupContent(22, AsideMarkup);
            builder.CloseElement();
        }

        protected override void OnParametersSet()
        {
            this.mainLayout?.SetMainClass("reports");
            var darkmode = Welbetor.ViewModels.Options.Instance.DarkMode ? "1" : "0";
            // We're going to attempt to decode the base64
            try
            {
                var raw = Convert.FromBase64String(PluginSlug);
                // Strict UTF-8: a plain slug that is also valid base64 decodes to bytes that are
                // seldom UTF-8, so it throws and lands in the catch below.
                var decode = new System.Text.UTF8Encoding(false, true).GetString(raw);
                if (IsFrameSource(decode))
                {
                    iframeSrc = string.Format("{0}?project={1}&mode={2}", decode, ProjectId, darkmode);
                }
                else
                {
                    iframeSrc = string.Format("/reports/{0}/?project={1}&mode={2}", PluginSlug, ProjectId, darkmode);
                }
            }
            catch
            {
                // No base64, lets treat it as strict
                iframeSrc = string.Format("/reports/{0}/?project={1}&mode={2}", PluginSlug, ProjectId, darkmode);
            }

            base.OnParametersSet();
        
        }

    }
}
