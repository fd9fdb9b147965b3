/*
 * Routes a Blazor component at /reports/core/{ReportSlug}/ and exposes static JSInvokable methods
 * that the page's JavaScript calls by name. Each method builds its helpers (Resources, Export,
 * Api, ApiPluginSource) per call or fetches a service from ServiceHelper.Default, so the methods
 * share no instance state and need no call order. Sheet export turns the incoming JSON into an
 * ExportedReport, generates a file and passes it to a save dialogue. The resource, project and
 * plugin calls forward their arguments to Api and return its JsonObject to JavaScript.
 */
using Welbetor.Pages.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using Welbetor.Models;
using Welbetor.Utils;
using Welbetor.ViewModels;
using System;
using System.Threading.Tasks;
using System.Text.Json.Nodes;
using Newtonsoft.Json;
using System.Linq;

namespace Welbetor.Pages
{
    [Route("/reports/core/{ReportSlug}/")]
    [ReportApi.InteractiveServerRenderMode]
    public class ReportApi : ComponentBase
    {
        // JSInvokable so that js can trigger C#
        [JSInvokable]
        public static async Task OpenInBrowser(int resourceId)
        {

            // Throws when no service provider is set or no IOpenInBrowser is registered, before
            // any resource lookup happens.
            var iob = Welbetor.Utils.ServiceHelper.Default?.GetService<IOpenInBrowser>()
                                ?? throw new Exception("Browser opener, missing service");

            var resModel = new Resources();
            var resource = await resModel.GetById((uint)resourceId);
            // An unknown id opens nothing and completes without error.
            if (resource != null)
            {
                await iob.Open(resource.Url);
            }

        }

        [JSInvokable]
        public static async Task<JsonObject?> GetSheet(JsonObject data)
        {
            var save = Welbetor.Utils.ServiceHelper.Default?.GetService<IFileSaveDialogue>()
                                ?? throw new Exception("File save dialogue, missing service");

            // A null deserialization result becomes an exception, so GenerateFromJson never
            // receives null.
            var export = System.Text.Json.JsonSerializer.Deserialize<ExportedReport>(data) ?? throw new Exception("Unable to deserialize sheet data");

            var export_ = new Export();
            var file = export_.GenerateFromJson(export);

            var success = await save.Save(file);

            // Only the dialogue's result goes back to JavaScript, as {"success": value}.
            return new JsonObject()
            {
                {"success", success}
            };

        }

        [JSInvokable]
        public static async Task<JsonObject?> GetResources(uint projectId, string query, string type, bool external, uint offset, string[] fields)
        {
            var api = new Welbetor.ViewModels.Api();
            
            var results = await api.GetResources("", projectId, offset, query, fields.ToList(), type, external);
            return results;
        }

 
        [JSInvokable]
        public static async Task<JsonObject?> GetProjects(int[] ids, string[] fields)
        {
            var api = new Welbetor.ViewModels.Api();
            var debugMeta = string.Format("GetProjects {0} {1}", ids, fields);
            // The int ids from JavaScript are cast to uint one by one to match Api.GetProjects.
            var listofuints = ids.ToList().Select(i => (uint)i).ToList();
            var results = await api.GetProjects(listofuints, fields.ToList(), debugMeta);
            return results;
        }

        [JSInvokable]
        public static async Task<JsonObject?> GetPluginData(string iframeUrl)
        {
            var api = new Welbetor.ViewModels.Api();
            var plugin = new ApiPluginSource(iframeUrl);
            return await api.GetPluginData(plugin);
        }

        [JSInvokable]
        public static async Task<JsonObject?> SetPluginData(string iframeUrl, System.Text.Json.Nodes.JsonObject data)
        {
            var api = new Welbetor.ViewModels.Api();
            var plugin = new ApiPluginSource(iframeUrl);
            var datastr = System.Text.Json.JsonSerializer.Serialize(data);
            
            // The limit applies to the character count of the serialized string, so data longer
            // than 2097152 characters throws before anything is stored.
            if(datastr.Length > 2097152)
            {
                 throw new Exception("JSON too large to store. (maxchars 2097152)");
            }


            return await api.SetPluginData(plugin, datastr);

        }


        #region Razor stuff
        [CascadingParameter] private MainLayout? mainLayout { get; set; }
        #endregion
        [Parameter] public string? ReportSlug { get; set; }

        /// <summary>
        /// Applied to this class above, so the page renders in InteractiveServer mode.
        /// </summary>
        private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
        {
            public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
        }
    }
}
