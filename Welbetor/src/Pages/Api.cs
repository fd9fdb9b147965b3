/*
 * Runs a Blazor page at /api that lets the user build GetProjects and GetResources requests
 * through two forms, sends them through ViewModels.Api, and shows the indented, colour-tagged JSON
 * reply next to a JavaScript snippet that would make the same call. BuildRenderTree lays out both
 * EditForms, whose bodies come from BuildProjectsForm and BuildResourcesForm. The input handlers
 * in those bodies write straight into the injected form models. A valid submit runs
 * GetProjectsApiResult or GetResourcesApiResult, which replace the shared jsonAsHtml and
 * resultsMessage fields that the next render reads. OnInitializedAsync fills the project lists,
 * picks a default project, then runs GetProjects once so the result pane starts filled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using Welbetor.Models;
using Welbetor.ViewModels;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Welbetor.Pages
{
    /// <summary>
    /// The trailing slash is part of the route template, so the page answers at /api/.
    /// </summary>
    [Route("/api/")]
    public class Api : ComponentBase
    {
        /// <summary>
        /// The page reads and writes these form models directly from its render code and event
        /// handlers; the selected ids, fields, query and options live on them, not on this
        /// component.
        /// </summary>
        [Inject] private ApiResourcesForm apiResourcesForm { get; set; } = null!;
        [Inject] private ApiProjectsForm apiProjectsForm { get; set; } = null!;
        [Inject] private NavigationManager navigationManager { get; set; } = null!;
        /// <summary>
        /// Nullable so the page still initializes when no layout cascades it; it is used only to
        /// set the layout's main CSS class.
        /// </summary>
        [CascadingParameter] private Shared.MainLayout? mainLayout { get; set; }

        private ViewModels.Options options = ViewModels.Options.Instance;

        /// <summary>
        /// Held as a MarkupString so the span tags produced by SyntaxHighlightJson render as HTML
        /// instead of visible text; each matched token is HTML-encoded before it is wrapped.
        /// </summary>
        private MarkupString jsonAsHtml = new MarkupString("");
        /// <summary>
        /// Shown as plain text in the aside; it keeps this placeholder until the first request
        /// finishes.
        /// </summary>
        private string resultsMessage = "awaiting request...";
        private List<Project> allProjects = new List<Project>();

        /// <summary>
        /// Sequence numbers here are fixed literals that the renderer uses to match elements
        /// between renders, so keep each number on its own call when editing.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "content__main");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "content__main__wrap");
            builder.AddMarkupContent(4, "<h1>Crawler Data API</h1>\r\n");
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "content__main__api");

            builder.AddMarkupContent(7, "<h2>GetProjects</h2>\r\n");
            builder.OpenElement(8, "p");
            builder.AddMarkupContent(9, "\r\nRetrieves a list of projects using the \r\n");
            builder.OpenElement(10, "a");
            builder.AddAttribute(11, "class", "ulink");
            // Default navigation is suppressed so the click goes only through the onclick handler,
            // which opens the plugin URL externally; href remains for display.
            builder.AddEventPreventDefaultAttribute(12, "onclick", true);
            builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () => await Utils.Openers.ExternalUrl(Utils.Settings.GithubPluginUrl)));
            builder.AddAttribute(14, "href", Utils.Settings.GithubPluginUrl);
            builder.AddContent(15, "Plugin API");
            builder.CloseElement();
            builder.AddMarkupContent(16, ".\r\n");
            // Static example call; the live version, built from the current form values, appears
            // in resultsMessage after each request.
            builder.AddMarkupContent(17, "<pre>const projects = await Plugin.postApiRequest(\"GetProjects\", {\r\n    fields: [<span>…</span>],\r\n    ids: [<span>…</span>],    \r\n});</pre>");
            builder.CloseElement();

            builder.OpenComponent<EditForm>(18);
            builder.AddComponentParameter(19, "class", "content__api__form");
            builder.AddComponentParameter(20, "Model", apiProjectsForm);
            // EditForm runs this only after validation of apiProjectsForm succeeds.
            builder.AddComponentParameter(21, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, GetProjectsApiResult));
            // The EditContext argument is ignored; the fragment is just the BuildProjectsForm
            // method group, rebuilt on every render of the form.
            builder.AddAttribute(22, "ChildContent", (RenderFragment<EditContext>)(context => BuildProjectsForm));
            builder.CloseComponent();

            builder.AddMarkupContent(23, "<h2>GetResources</h2>\r\n");
            builder.OpenElement(24, "p");
            builder.AddMarkupContent(25, "\r\nRetrieves a list of resources associated with a project using the \r\n");
            builder.OpenElement(26, "a");
            builder.AddAttribute(27, "class", "ulink");
            builder.AddEventPreventDefaultAttribute(28, "onclick", true);
            builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () => await Utils.Openers.ExternalUrl(Utils.Settings.GithubPluginUrl)));
            builder.AddAttribute(30, "href", Utils.Settings.GithubPluginUrl);
            builder.AddContent(31, "Plugin API");
            builder.CloseElement();
            builder.AddMarkupContent(32, ".\r\n");
            builder.AddMarkupContent(33, "<pre>const resources = await Plugin.postApiRequest(\"GetResources\", {\r\n    external: true, \r\n    fields: [<span>…</span>],\r\n    offset: 0,\r\n    query: \"query string\",\r\n    type: \"any\"\r\n});</pre>");
            builder.CloseElement();

            builder.OpenComponent<EditForm>(34);
            builder.AddComponentParameter(35, "class", "content__api__form");
            builder.AddComponentParameter(36, "Model", apiResourcesForm);
            builder.AddComponentParameter(37, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, GetResourcesApiResult));
            builder.AddAttribute(38, "ChildContent", (RenderFragment<EditContext>)(context => BuildResourcesForm));
            builder.CloseComponent();

            // Closes the api, wrap and main divs in reverse order of opening.
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(39, "\r\n");
            builder.AddMarkupContent(40, "<div class=\"content__handle\" id=\"handle\" aria-label=\"column resize handle\"><div class=\"content__handle__grip\"></div></div>\r\n");
            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", "content__aside");
            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "class", "content__aside__wrap");
            builder.OpenElement(45, "div");
            builder.AddAttribute(46, "class", "content__aside__json");
            builder.OpenElement(47, "div");
            builder.AddAttribute(48, "class", "content__aside__json__url");
            builder.OpenElement(49, "pre");
            // Added as content, so the JavaScript snippet is text-escaped rather than parsed as
            // markup.
            builder.AddContent(50, resultsMessage);
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(51, "div");
            builder.AddAttribute(52, "class", "content__aside__json__content");
            // The MarkupString is inserted as raw HTML.
            builder.AddContent(53, jsonAsHtml);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Builds two checkbox groups, one for projects and one for optional fields. Each box's
        /// checked state is recomputed from apiProjectsForm on every render, and its change handler
        /// adds or removes that entry, so the form model is the single source of selection state.
        /// </summary>
        private void BuildProjectsForm(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "content__api__form__input content__api__form__checkboxes");
            builder.AddMarkupContent(2, "<div><strong>Projects</strong>&nbsp;<em>(leave empty for all projects)</em></div>");
            // Sequence numbers repeat for each iteration, which is how the renderer expects loop
            // bodies to be numbered.
            foreach (var project in apiProjectsForm.GetProjectDefinitions())
            {
                builder.OpenElement(3, "div");
                builder.OpenElement(4, "span");
                builder.OpenElement(5, "label");
                builder.OpenElement(6, "span");
                builder.AddAttribute(7, "class", "field__clickable field__clickable__checkbox");
                builder.OpenElement(8, "input");
                // This id matches the label's for attribute further down, so clicking the project
                // URL text toggles the box.
                builder.AddAttribute(9, "id", $"cbProjects-{project.Id}");
                builder.AddAttribute(10, "name", "collection");
                builder.AddAttribute(11, "type", "checkbox");
                // Reflects whether the project id is already in Ids, so selections survive
                // re-renders.
                builder.AddAttribute(12, "checked", apiProjectsForm.Ids.Contains(project.Id));
                builder.AddAttribute(13, "value", project.Id);
                builder.AddAttribute(14, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs ev) =>
                {
                    // For a checkbox change event Blazor supplies the new checked state as a bool
                    // in Value.
                    if ((bool)ev.Value!)
                    {
                        apiProjectsForm.AddProject(project.Id);
                    }
                    else
                    {
                        apiProjectsForm.RemoveProject(project.Id);
                    }
                }));
                builder.CloseElement();
                builder.AddMarkupContent(15, "<span class=\"field__clickable__checkbox__tick\"></span>");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(16, "\r\n");
                builder.OpenElement(17, "span");
                builder.OpenElement(18, "label");
                builder.AddAttribute(19, "for", $"cbProjects-{project.Id}");
                builder.OpenElement(20, "span");
                builder.AddContent(21, project.Url);
                builder.AddContent(22, " ");
                builder.OpenElement(23, "em");
                builder.AddContent(24, "(id=");
                builder.AddContent(25, project.Id);
                builder.AddContent(26, ")");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "content__api__form__input content__api__form__checkboxes");
            builder.AddMarkupContent(29, "<div><strong>Optional Fields</strong></div>");
            // Same pattern as the project list, keyed by field name, with the field's description
            // shown in parentheses.
            foreach (var field in apiProjectsForm.GetFieldDefinitions())
            {
                builder.OpenElement(30, "div");
                builder.OpenElement(31, "span");
                builder.OpenElement(32, "label");
                builder.OpenElement(33, "span");
                builder.AddAttribute(34, "class", "field__clickable field__clickable__checkbox");
                builder.OpenElement(35, "input");
                builder.AddAttribute(36, "id", $"cbProjects-{field.Key}");
                builder.AddAttribute(37, "name", "collection");
                builder.AddAttribute(38, "type", "checkbox");
                // Checked when the field name is already in Fields.
                builder.AddAttribute(39, "checked", apiProjectsForm.Fields.Contains(field.Key));
                builder.AddAttribute(40, "value", field.Key);
                builder.AddAttribute(41, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs ev) =>
                {
                    if ((bool)ev.Value!)
                    {
                        apiProjectsForm.AddField(field.Key);
                    }
                    else
                    {
                        apiProjectsForm.RemoveField(field.Key);
                    }
                }));
                builder.CloseElement();
                builder.AddMarkupContent(42, "<span class=\"field__clickable__checkbox__tick\"></span>");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(43, "\r\n");
                builder.OpenElement(44, "span");
                builder.OpenElement(45, "label");
                builder.AddAttribute(46, "for", $"cbProjects-{field.Key}");
                builder.OpenElement(47, "span");
                builder.AddContent(48, field.Key);
                builder.AddContent(49, " ");
                builder.OpenElement(50, "em");
                builder.AddContent(51, "(");
                builder.AddContent(52, field.Value);
                builder.AddContent(53, ")");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            // Submitting this button triggers EditForm validation and then GetProjectsApiResult.
            builder.AddMarkupContent(54, "<div class=\"content__api__form__input\"><button class=\"content__api__form__buttons__button\" type=\"submit\">Filter Projects</button></div>");
        }

        /// <summary>
        /// Builds the GetResources form: a project dropdown, a query textarea, one radio per
        /// resource collection, an include-external checkbox and optional-field checkboxes, all
        /// bound to apiResourcesForm.
        /// </summary>
        private void BuildResourcesForm(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "content__api__form__checkboxes");
            builder.AddMarkupContent(2, "<div><strong>Search Query</strong></div>\r\n");
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "content__api__form__input");
            builder.OpenElement(5, "select");
            builder.AddAttribute(6, "name", "project");
            // Manual two-way binding: the value is formatted from Project, the binder parses the
            // changed string back to uint and assigns it, and SetUpdatesAttributeName marks value
            // as updated by the browser.
            builder.AddAttribute(7, "value", BindConverter.FormatValue(apiResourcesForm.Project));
            builder.AddAttribute(8, "onchange", EventCallback.Factory.CreateBinder<uint>(this, value => apiResourcesForm.Project = value, apiResourcesForm.Project));
            builder.SetUpdatesAttributeName("value");
            // Options come from apiProjectsForm's project list while the chosen id is stored on
            // apiResourcesForm.Project.
            foreach (var result in apiProjectsForm.GetProjectDefinitions())
            {
                builder.OpenElement(9, "option");
                builder.AddAttribute(10, "value", result.Id);
                builder.AddContent(11, result.Url);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "content__api__form__input");
            builder.OpenElement(14, "textarea");
            builder.AddAttribute(15, "name", "query");
            builder.AddAttribute(16, "placeholder", "search query...");
            builder.AddAttribute(17, "autocorrect", "off");
            builder.AddAttribute(18, "autocapitalize", "off");
            builder.AddAttribute(19, "spellcheck", "false");
            builder.AddAttribute(20, "value", BindConverter.FormatValue(apiResourcesForm.Query));
            // Same binding pattern for the query text; the change event fires when the textarea
            // loses focus, not on each keystroke.
            builder.AddAttribute(21, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => apiResourcesForm.Query = value, apiResourcesForm.Query));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "content__api__form__input");
            // One radio per collection; the value is the lower-cased enum name, and checked
            // compares against the current ResourceCollection.
            foreach (var collection in apiResourcesForm.GetResourceCollections())
            {
                builder.OpenElement(24, "label");
                builder.OpenElement(25, "span");
                builder.AddAttribute(26, "class", "field__clickable field__clickable__radio");
                builder.OpenElement(27, "input");
                builder.AddAttribute(28, "name", "collection");
                builder.AddAttribute(29, "type", "radio");
                builder.AddAttribute(30, "value", collection.ToString().ToLower());
                builder.AddAttribute(31, "checked", apiResourcesForm.ResourceCollection == collection);
                // Sets the collection directly and ignores the event value, since each radio's
                // closure already captures its own collection.
                builder.AddAttribute(32, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () =>
                {
                    apiResourcesForm.ResourceCollection = collection;
                    return Task.CompletedTask;
                }));
                builder.CloseElement();
                builder.AddMarkupContent(33, "<span class=\"field__clickable__radio__tick\"></span>");
                builder.CloseElement();
                builder.AddMarkupContent(34, "\r\n");
                builder.AddContent(35, collection.ToString());
                builder.AddMarkupContent(36, " &nbsp;\r\n");
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "content__api__form__input content__api__form__checkboxes");
            builder.OpenElement(39, "label");
            builder.OpenElement(40, "span");
            builder.AddAttribute(41, "class", "field__clickable field__clickable__checkbox");
            builder.OpenElement(42, "input");
            builder.AddAttribute(43, "type", "checkbox");
            builder.AddAttribute(44, "checked");
            builder.AddAttribute(45, "value", BindConverter.FormatValue(apiResourcesForm.IncludeExternal));
            // The binder converts the change event's value to bool and stores it in
            // IncludeExternal.
            builder.AddAttribute(46, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => apiResourcesForm.IncludeExternal = value, apiResourcesForm.IncludeExternal));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(47, "<span class=\"field__clickable__checkbox__tick\"></span>");
            builder.CloseElement();
            builder.AddContent(48, " Include External");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(49, "div");
            builder.AddAttribute(50, "class", "content__api__form__input content__api__form__checkboxes");
            builder.AddMarkupContent(51, "<div><strong>Optional Fields</strong></div>");
            // Field ids use the cbResources- prefix so they stay distinct from the project form's
            // cbProjects- ids on the same page.
            foreach (var field in apiResourcesForm.GetFieldDefinitions())
            {
                builder.OpenElement(52, "div");
                builder.OpenElement(53, "span");
                builder.OpenElement(54, "label");
                builder.OpenElement(55, "span");
                builder.AddAttribute(56, "class", "field__clickable field__clickable__checkbox");
                builder.OpenElement(57, "input");
                builder.AddAttribute(58, "id", $"cbResources-{field.Key}");
                builder.AddAttribute(59, "name", "collection");
                builder.AddAttribute(60, "type", "checkbox");
                builder.AddAttribute(61, "checked", apiResourcesForm.Fields.Contains(field.Key));
                builder.AddAttribute(62, "value", field.Key);
                builder.AddAttribute(63, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs ev) =>
                {
                    // Adds the field when the box becomes checked and removes it when unchecked.
                    if ((bool)ev.Value!)
                    {
                        apiResourcesForm.AddField(field.Key);
                    }
                    else
                    {
                        apiResourcesForm.RemoveField(field.Key);
                    }
                }));
                builder.CloseElement();
                builder.AddMarkupContent(64, "<span class=\"field__clickable__checkbox__tick\"></span>");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(65, "\r\n");
                builder.OpenElement(66, "span");
                builder.OpenElement(67, "label");
                builder.AddAttribute(68, "for", $"cbResources-{field.Key}");
                builder.OpenElement(69, "span");
                builder.AddContent(70, field.Key);
                builder.AddContent(71, " ");
                builder.OpenElement(72, "em");
                builder.AddContent(73, "(");
                builder.AddContent(74, field.Value);
                builder.AddContent(75, ")");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            // Submitting triggers validation and then GetResourcesApiResult.
            builder.AddMarkupContent(76, "<div class=\"content__api__form__button\"><button class=\"content__api__form__buttons__button\" type=\"submit\">Filter Resources</button></div>");
        }

        /// <summary>
        /// Order matters: the resources form loads its projects before SelectDefaultProject can
        /// choose one, and Task.Yield lets a first render with the forms happen before the
        /// GetProjects request runs. Blazor renders again once this method completes, showing the
        /// result.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            // Gives the layout the class "api" for page-specific styling.
            mainLayout?.SetMainClass(nameof(Api).ToLower());
            apiResourcesForm.UpdateProjects();
            apiResourcesForm.SelectDefaultProject();
            apiProjectsForm.UpdateProjects();
            await Task.Yield();
            await GetProjectsApiResult();
        }

        /// <summary>
        /// Clears the previous JSON, requests projects using copies of the current Ids and Fields,
        /// re-indents the reply and highlights it, then writes the equivalent JavaScript call into
        /// resultsMessage.
        /// </summary>
        private async Task GetProjectsApiResult()
        {
            var api = new ViewModels.Api();
            jsonAsHtml = new MarkupString("");
            var resultsMessageSuffix = $"GetProjects ids[{string.Join("|", apiProjectsForm.Ids)}] fields[{string.Join("|", apiProjectsForm.Fields)}]";
            // The API result is turned into a string and parsed back so it can be re-serialized
            // with indentation; a reply that is not valid JSON makes JToken.Parse throw.
            string json = JToken.Parse((await api.GetProjects(apiProjectsForm.Ids.ToList(), apiProjectsForm.Fields.ToList())).ToString()).ToString(Formatting.Indented);
            jsonAsHtml = new MarkupString(SyntaxHighlightJson(json));

            // Each field is quoted for the snippet, e.g. Fields {name, size} gives "name", "size",
            // while ids stay bare, e.g. 1, 3.
            string fields = string.Join(", ", apiProjectsForm.Fields.ToList().Select(x => $"\"{x}\"").ToList());
            string ids = string.Join(", ", apiProjectsForm.Ids.ToList());

            // Doubled braces are literal braces in the interpolated string, so the output has a
            // single { and }.
            var message = $"const projects = await Plugin.postApiRequest(\"GetProjects\", {{\r\n    fields: [{fields}],\r\n    ids: [{ids}],\r\n}});";
            resultsMessage = message;
        }

        /// <summary>
        /// Requests resources for the chosen project, query, collection and external flag. The
        /// empty string, true, the literals 0 and 100 and the Id-ascending sort are the same on
        /// every call. It then flattens content and headers, highlights the indented JSON and
        /// builds the JavaScript snippet.
        /// </summary>
        private async Task GetResourcesApiResult()
        {
            jsonAsHtml = new MarkupString("");
            var api = new ViewModels.Api();
            var resultsMessageSuffix = string.Empty;
            var resourcesResult = JToken.Parse((await api.GetResources(resultsMessageSuffix, apiResourcesForm.Project, apiResourcesForm.Query, apiResourcesForm.ResourceCollection.ToString().ToLower(), apiResourcesForm.IncludeExternal, true, apiResourcesForm.Fields, 0, 100, ResourceSortField.Id, ResourceSortDirection.Ascending)).ToString());
            // Expects the reply to hold a results array; each entry is changed in place before the
            // whole token is serialized.
            foreach (var result in resourcesResult["results"])
            {
                if (result["content"] != null)
                {
                    // Replaces the content token with its string form, so nested content shows as
                    // one JSON string value rather than an expanded tree; a value that is already
                    // a string stays the same text.
                    result["content"] = result["content"]!.ToString();
                }
                if (result["headers"] != null)
                {
                    // Same flattening for headers.
                    result["headers"] = result["headers"]!.ToString();
                }
            }
            string json = resourcesResult.ToString(Formatting.Indented);
            jsonAsHtml = new MarkupString(SyntaxHighlightJson(json));

            string fields = string.Join(", ", apiResourcesForm.Fields.ToList().Select(x => $"\"{x}\"").ToList());
            string external = apiResourcesForm.IncludeExternal ? "true" : "false";
            // Query and type are placed inside JavaScript template-literal backticks; the query
            // text is inserted as typed.
            var message = $"const resources = await Plugin.postApiRequest(\"GetResources\", {{\r\n    external: {external},\r\n    fields: [{fields}],\r\n    offset: 0,\r\n    query: `{apiResourcesForm.Query}`,\r\n    type: `{apiResourcesForm.ResourceCollection.ToString().ToLower()}`,\r\n}});";
            resultsMessage = message;
        }

        /// <summary>
        /// Wraps each JSON token in a span whose class marks it as key, string, boolean, null or
        /// number; text between matches, such as braces, commas and whitespace, passes through
        /// unchanged. Example: the line "id": 5, becomes a key span holding
        /// &amp;quot;id&amp;quot;:, a space, a number span holding 5, and the comma.
        /// </summary>
        public string SyntaxHighlightJson(string original)
        {
            // The pattern is written with ¤ standing for the double quote to avoid escaping inside
            // the verbatim string; the Replace swaps it back. Alternatives are: a quoted string
            // optionally followed by whitespace and a colon, the words true, false or null, or a
            // number with optional fraction and exponent.
            return Regex.Replace(original, @"(¤(\\u[a-zA-Z0-9]{4}|\\[^u]|[^\\¤])*¤(\s*:)?|\b(true|false|null)\b|-?\d+(?:\.\d*)?(?:[eE][+\-]?\d+)?)".Replace('¤', '"'), match => {
                // Anything not caught by the checks below is a numeric match.
                var cls = "number";
                // A match starting with a quote is a string; if the colon was captured too it is
                // an object key.
                if (Regex.IsMatch(match.Value, @"^¤".Replace('¤', '"'))) {
                    if (Regex.IsMatch(match.Value, ":$")) {
                        cls = "key";
                    } else {
                        cls = "string";
                    }
                } else if (Regex.IsMatch(match.Value, "true|false")) {
                    cls = "boolean";
                } else if (Regex.IsMatch(match.Value, "null")) {
                    cls = "null";
                }
                // The token is HTML-encoded before wrapping, so quotes and angle brackets inside
                // JSON values cannot close or add tags.
                return "<span class=\"" + cls + "\">" + HttpUtility.HtmlEncode(match.Value) + "</span>";
            });
        }
    }
}
