/*
 * Cascades itself to its child content so descendants can pass exceptions to ProcessError, which,
 * when crash reporting is enabled in options, posts the innermost exception's message, stack trace
 * and top frame as one form field to a remote endpoint.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Welbetor.ViewModels;

namespace Welbetor.Pages.Shared;

public class GlobalError: ComponentBase
{
	[Inject]
	private ILogger<GlobalError> Logger { get; set; } = null!;

	[Parameter]
	public RenderFragment? ChildContent { get; set; }

	public async Task ProcessError(Exception ex)
	{
		// Nothing is collected or sent when crash reporting is disabled.
		if (ViewModels.Options.Instance.SendCrashData == false)
			return;

		// Unwraps to the innermost exception, whose message and trace are the ones reported.
		while (ex.InnerException is not null)
		{
			ex = ex.InnerException;
		}

		// Frame 0 is the top of the innermost trace, with file details when available.
		var trace = new System.Diagnostics.StackTrace(ex, true);
		var frame = trace.GetFrame(0);

		var exStackTrace = ex.StackTrace;
		var exMessage = ex.Message;

		exMessage += "\n";
		exMessage += exStackTrace;
		exMessage += "\n";
		exMessage += $"Frame: {frame}";
		exMessage += "\n\n";

		var client = new HttpClient();
		client.DefaultRequestHeaders.Add("User-Agent", Welbetor.Crawler.Client.UserAgent);

		var uri = new Uri(Welbetor.Utils.Settings.AtRemoteServices("https://crash-reports.example/api/error/"));

		var kvp = new Dictionary<string, string>
		{
			{"message", exMessage}
		};

		var content = new FormUrlEncodedContent(kvp);

		// This is a best-effort crash report; if the endpoint is unreachable we
		// must not let the send failure mask the original exception.
		try
		{
			await client.PostAsync(uri, content);
		}
		catch
		{
		}
	}

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		// Descendants receive this instance as a cascading value.
		builder.OpenComponent<CascadingValue<GlobalError>>(0);
		builder.AddAttribute(1, nameof(CascadingValue<GlobalError>.Value), this);
		builder.AddAttribute(2, nameof(CascadingValue<GlobalError>.ChildContent),
			(RenderFragment)(childBuilder => childBuilder.AddContent(3, ChildContent)));
		builder.CloseComponent();
	}
}
