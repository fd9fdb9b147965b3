/*
 * Renders an export dialog where the user picks an output format and, for spreadsheet formats,
 * which fields to include, then generates and saves the file. On initialization it reads the
 * source's fields, restores a remembered format and field selection when a recall key finds a
 * stored session, otherwise falls back to default fields, and requests a first estimate. Field
 * toggles debounce estimate requests through a cancellable 400 ms delay, while format changes
 * estimate at once; a version counter drops results that finish after a newer request started.
 * Submitting stores the session, shows a throbber, generates content, passes it to a save dialogue
 * service, reports the outcome and asks the host to close.
 */
using System.Linq;
using Welbetor.Utils;
using Welbetor.ViewModels.PluginViewModels;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Welbetor.Pages.Shared;

/// <summary>
/// Built by hand in BuildRenderTree rather than from markup; most methods return early when Source
/// is null.
/// </summary>
public class ExportForm : ComponentBase
{	
	/// <summary>
	/// Without a source, initialization, estimates and submission all do nothing, and the field
	/// list stays empty.
	/// </summary>
	[Parameter]
	public IExportSource? Source { get; set; }

	[Parameter]
	public EventCallback OnRequestClose { get; set; }

	/// <summary>
	/// Receives true only when a save dialogue service was found and reported a save; it is not
	/// raised when generation returns null or throws.
	/// </summary>
	[Parameter]
	public EventCallback<bool> OnCompleted { get; set; }

	/// <summary>
	/// When set, keys the stored session that is read on initialization and written on each
	/// accepted submit; when null nothing is loaded or saved.
	/// </summary>
	[Parameter]
	public string? RecallKey { get; set; }

	// target holds a bare format string: "csv", "xlsx", "text", or "html".
	private string target = "csv";

	private bool IsSpreadsheetTarget =>
		target is "csv" or "xlsx";

	private List<ExportField> fields = new();
	/// <summary>
	/// Holds field keys; a fresh copy goes to the source on each estimate and generate call, so
	/// later toggles do not alter the set it received.
	/// </summary>
	private HashSet<string> selectedFields = new();
	private string toggleLabel = "clear all";
	/// <summary>
	/// Read at submit to choose the truncation message; it becomes null when the latest estimate
	/// failed.
	/// </summary>
	private ExportEstimate? lastEstimate;
	private bool isProcessing;
	private string progressMessage = "";
	private string estimatedSize = "";
	private string estimatedRows = "";

	/// <summary>
	/// Cancels the pending debounced estimate when a newer toggle arrives.
	/// </summary>
	private CancellationTokenSource? estimateCts;
	/// <summary>
	/// Raised by every UpdateEstimate; a call applies its result only if the counter still holds
	/// the value it took.
	/// </summary>
	private int estimateVersion;

	// WARC exports have no field picker, so they're always exportable.
	private bool CanExport =>
		!IsSpreadsheetTarget || selectedFields.Count > 0 || (Source?.SupportsWarc ?? false);

	/// <summary>
	/// Guards restored formats: WARC formats count only when the source supports them and unknown
	/// strings are rejected, so a stored "html" on a non-WARC source leaves the default "csv".
	/// </summary>
	private bool IsTargetValid(string candidate)
	{
		return candidate switch
		{
			"csv" or "xlsx" => true,
			"text" or "html" => Source?.SupportsWarc ?? false,
			_ => false
		};
	}

	/// <summary>
	/// Any unrecognized target maps to Csv.
	/// </summary>
	private ExportFileType CurrentFileType => target switch
	{
		"csv" => ExportFileType.Csv,
		"xlsx" => ExportFileType.Excel,
		"text" => ExportFileType.WarcText,
		"html" => ExportFileType.WarcHtml,
		_ => ExportFileType.Csv
	};

	private async Task RequestClose()
	{
		await OnRequestClose.InvokeAsync();
	}

	private ElementReference exportButton;

	private bool _shouldFocusExport = true;

	/// <summary>
	/// The flag, not firstRender, limits focusing to once; it is cleared before the await so a
	/// render during focusing does not focus again.
	/// </summary>
	protected override async Task OnAfterRenderAsync(bool firstRender)
	{
		if (!_shouldFocusExport) return;

		_shouldFocusExport = false;

		await exportButton.FocusAsync();
	}

	protected override async Task OnInitializedAsync()
	{
		if (Source is null) return;

		this.fields = Source.GetFields().ToList();

		var session = RecallKey is null ? null : await ExportSessions.Load(RecallKey);
		if (session is not null)
		{
			// Keeps only remembered keys the source still offers, e.g. remembered {A, B, Z} with
			// fields A, B, C restores {A, B}.
			var recallable = fields.Select(f => f.Key).ToHashSet();
			selectedFields = session.Fields.Where(recallable.Contains).ToHashSet();
			// Restore the remembered format too — but only if this source still
			// supports it, so a stale choice can't strand the dialog.
			if (IsTargetValid(session.Target))
				this.target = session.Target;
		}
		else
		{
			selectedFields = fields.Where(f => f.DefaultSelected).Select(f => f.Key).ToHashSet();
		}

		// Ensures a WARC target never stands for a source without WARC support.
		if (!Source.SupportsWarc && !IsSpreadsheetTarget)
		{
			this.target = "csv";
		}

		UpdateToggleLabel();
		// The first estimate runs at once rather than through the debounce.
		await UpdateEstimate();
	}

	private async Task ToggleField(string key, bool selected)
	{
		if (selected)
			selectedFields.Add(key);
		else
			selectedFields.Remove(key);

		UpdateToggleLabel();
		await ScheduleEstimateUpdate();
	}

	/// <summary>
	/// Selects all while any field is unchecked and clears only when every field is checked,
	/// matching the label UpdateToggleLabel shows.
	/// </summary>
	private async Task ToggleAllFields()
	{
		var anyUnselected = fields.Any(f => !selectedFields.Contains(f.Key));

		if (anyUnselected)
		{
			foreach (var field in fields)
				selectedFields.Add(field.Key);
		}
		else
		{
			selectedFields.Clear();
		}

		UpdateToggleLabel();
		await ScheduleEstimateUpdate();
	}

	private void UpdateToggleLabel()
	{
		// With no fields, All is true, so the label reads "clear all".
		var allSelected = fields.All(f => selectedFields.Contains(f.Key));
		toggleLabel = allSelected ? "clear all" : "select all";
	}

	private async Task OnTargetChanged()
	{
		await UpdateEstimate();
	}

	/// <summary>
	/// Each call cancels the previous delay, so rapid toggles collapse into one estimate 400 ms
	/// after the last; a cancelled delay throws TaskCanceledException, which is swallowed.
	/// </summary>
	private async Task ScheduleEstimateUpdate()
	{
		estimateCts?.Cancel();
		estimateCts = new CancellationTokenSource();
		var token = estimateCts.Token;

		try
		{
			await Task.Delay(400, token);
			if (!token.IsCancellationRequested)
				await UpdateEstimate();
		}
		catch (TaskCanceledException) { }
	}

	private async Task UpdateEstimate()
	{
		if (Source is null) return;

		var version = ++estimateVersion;
		estimatedSize = "estimating…";
		estimatedRows = "estimating…";
		// Renders the placeholders before the await so they show while the source works.
		StateHasChanged();

		var formattedEstimatedSize = ""; 
		var formattedEstimatedRows = "";

		ExportEstimate? estimate = null;
		try
		{
			// Any failure here leaves both strings empty and the estimate null.
			estimate = await Source.GetEstimate(CurrentFileType, selectedFields.ToHashSet());
			formattedEstimatedSize = GetFormattedEstimatedSize(estimate);
			formattedEstimatedRows = GetFormattedEstimatedRows(estimate);
		}
		catch { /* leave the estimate empty on failure */ }

		// A newer estimate was requested while this one was in flight; drop the stale result.
		if (version != estimateVersion) return;

		// Only the newest request reaches this point, so an older, slower reply cannot overwrite a
		// newer result.
		this.lastEstimate = estimate;
		this.estimatedSize = formattedEstimatedSize;
		this.estimatedRows = formattedEstimatedRows;

		StateHasChanged();
	}

	/// <summary>
	/// A null byte count yields an empty string rather than a size.
	/// </summary>
	private static string GetFormattedEstimatedSize(ExportEstimate estimate) =>
		estimate.EstimatedBytes is { } bytes ? "est. " + ExporterPlugin.HumanizeBytes(bytes) : string.Empty;

	/// <summary>
	/// Empty unless the estimate is capped.
	/// </summary>
	private static string GetFormattedLimit(ExportEstimate estimate) =>
		estimate.Capped ? $"limited to {estimate.RowLimit:N0}" : string.Empty;

	/// <summary>
	/// Pluralizes on exactly one with culture group separators, e.g. 1 gives "1 row" and 1234 gives
	/// "1,234 rows" under an English culture.
	/// </summary>
	private static string GetFormattedEstimatedRows(ExportEstimate estimate) =>
		$"{estimate.TotalRows:N0} row{(estimate.TotalRows == 1 ? "" : "s")}";

	private async Task HandleSubmit()
	{
		// The isProcessing check blocks a second submit while an export runs.
		if (Source is null || isProcessing || !CanExport) return;

		// The session is stored before generating, so the choice is remembered even if the export
		// then fails.
		if (RecallKey is not null)
			await ExportSessions.Save(RecallKey, new ExportSession
			{
				Target = target,
				Fields = selectedFields.ToList()
			});

		// Drop to the throbber and let the frame paint before starting the
		// export, so the progress change renders first.
		isProcessing = true;
		progressMessage = lastEstimate?.Capped is true
			? $"Truncating to {lastEstimate.RowLimit:N0} rows…"
			: "Exporting…";
		StateHasChanged();
		await PluginBase.WaitForUiPaint();

		try
		{
			var content = await Source.Generate(CurrentFileType, selectedFields.ToHashSet());
			// Returning here still runs the finally block, but skips OnCompleted and the close
			// request.
			if (content is null) return;

			progressMessage = "Saving…";
			StateHasChanged();

			var saved = false;
			// With no registered service, saved stays false and OnCompleted is still raised with
			// it.
			var fileSaveDialogue = ServiceHelper.Default?.GetService<IFileSaveDialogue>();
			if (fileSaveDialogue is not null)
				saved = await fileSaveDialogue.Save(content);

			await OnCompleted.InvokeAsync(saved);
		}
		finally
		{
			isProcessing = false;
			StateHasChanged();
		}

		// Reached only after generation returns content; an exception propagates past it.
		await OnRequestClose.InvokeAsync();
	}

	/// <summary>
	/// Sequence numbers are fixed per source position, including inside the loop, which the
	/// render-tree diff relies on to match elements between renders.
	/// </summary>
	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenElement(0, "form");
		builder.AddAttribute(1, "class", "export__form");
		builder.AddAttribute(2, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, HandleSubmit));
		// Stops the browser's own form submission so HandleSubmit handles it without navigation.
		builder.AddEventPreventDefaultAttribute(3, "onsubmit", true);

		// Format picker
		builder.OpenElement(4, "label");
		builder.AddAttribute(5, "class", "export__form__field");
		builder.AddMarkupContent(6, "<p>Export Target</p>\n");
		builder.OpenElement(7, "select");
		builder.AddAttribute(8, "name", "format");
		builder.AddAttribute(9, "value", BindConverter.FormatValue(target));
		// The binder assigns the chosen option to target and then estimates immediately.
		builder.AddAttribute(10, "onchange", EventCallback.Factory.CreateBinder(this, async value =>
		{
			target = value!;
			await OnTargetChanged();
		}, target));
		// Tells the renderer that this onchange handler updates the select's value attribute.
		builder.SetUpdatesAttributeName("value");

		builder.OpenElement(11, "optgroup");
		builder.AddAttribute(12, "label", "Spreadsheet");
		builder.OpenElement(13, "option");
		builder.AddAttribute(14, "value", "csv");
		builder.AddContent(15, "CSV (spreadsheet)");
		builder.CloseElement();
		builder.AddMarkupContent(16, "\n");
		builder.OpenElement(17, "option");
		builder.AddAttribute(18, "value", "xlsx");
		builder.AddContent(19, "Excel (spreadsheet)");
		builder.CloseElement();
		builder.CloseElement();

		// WARC options appear only for sources that support WARC.
		if (Source?.SupportsWarc ?? false)
		{
			builder.OpenElement(20, "optgroup");
			builder.AddAttribute(21, "label", "AI/LLM WARC");
			builder.OpenElement(22, "option");
			builder.AddAttribute(23, "value", "text");
			builder.AddContent(24, "Text (LLM content analysis)");
			builder.CloseElement();
			builder.AddMarkupContent(25, "\n");
			builder.OpenElement(26, "option");
			builder.AddAttribute(27, "value", "html");
			builder.AddContent(28, "HTML (LLM technical analysis)");
			builder.CloseElement();
			builder.CloseElement();
		}

		builder.CloseElement(); // select
		builder.CloseElement(); // label

		// Field picker, spreadsheets only
		if (IsSpreadsheetTarget)
		{
			builder.OpenElement(29, "div");
			builder.AddAttribute(30, "class", "export__form__fields");
			builder.OpenElement(31, "p");
			builder.AddMarkupContent(32, "Fields &nbsp;\n");
			builder.OpenElement(33, "small");
			builder.OpenElement(34, "a");
			builder.AddAttribute(35, "class", "ulink");
			builder.AddAttribute(36, "href", "#");
			builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleAllFields));
			builder.AddEventPreventDefaultAttribute(38, "onclick", true);
			builder.AddContent(39, toggleLabel);
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();
			builder.AddMarkupContent(40, "\n");

			builder.OpenElement(41, "div");
			// More than 12 fields adds the dense grid modifier.
			builder.AddAttribute(42, "class", "export__form__fields__grid " + (fields.Count > 12 ? "export__form__fields__grid--dense" : ""));
			foreach (var f in fields)
			{
				builder.OpenElement(43, "label");
				builder.AddAttribute(44, "class", "export__form__fields__field");

				builder.OpenElement(45, "span");
				builder.AddAttribute(46, "class", "checkbox");
				builder.OpenElement(47, "input");
				builder.AddAttribute(48, "type", "checkbox");
				builder.AddAttribute(49, "checked", selectedFields.Contains(f.Key));
				// Each handler captures its own field, so a change toggles the key of the checkbox
				// clicked.
				builder.AddAttribute(50, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
					async e => await ToggleField(f.Key, (bool)e.Value!)));
				builder.CloseElement();
				builder.AddMarkupContent(51, "\n<span class=\"checkbox__tick\"></span>");
				builder.CloseElement();
				builder.AddMarkupContent(52, "\n");

				builder.OpenElement(53, "span");
				builder.AddAttribute(54, "class", "export__form__fields__field__name");
				builder.AddContent(55, f.Key);
				builder.CloseElement();

				if (!string.IsNullOrEmpty(f.Synopsis))
				{
					builder.OpenElement(56, "span");
					builder.AddAttribute(57, "class", "export__form__fields__field__synopsis");
					builder.AddContent(58, f.Synopsis);
					builder.CloseElement();
				}

				builder.CloseElement();
			}
			builder.CloseElement();
			builder.CloseElement();
		}

		// Estimate and buttons
		builder.OpenElement(59, "div");
		builder.AddAttribute(60, "class", "export__form__actions");
		if (isProcessing)
		{
			builder.OpenElement(61, "span");
			builder.AddAttribute(62, "class", "throbber");
			builder.AddAttribute(63, "aria-label", progressMessage);
			builder.CloseElement();
		}
		else
		{
			builder.OpenElement(64, "span");
			builder.AddAttribute(65, "class", "export__form__actions__estimate");
			builder.AddMarkupContent(66, "<span class=\"icon\">m</span>");
			builder.OpenElement(67, "span");
			builder.AddContent(68, estimatedRows);
			builder.CloseElement();
			builder.AddMarkupContent(69, "\n");
			builder.AddMarkupContent(70, "<span class=\"icon\">-</span>");
			builder.OpenElement(71, "span");
			builder.AddContent(72, estimatedSize);
			builder.CloseElement();
			builder.CloseElement();
		}

		builder.OpenElement(73, "div");
		builder.AddAttribute(74, "class", "export__form__actions__buttons");
		builder.OpenElement(75, "button");
		builder.AddAttribute(76, "type", "button");
		builder.AddAttribute(77, "class", "overlay__modal__dialog__buttons__button");
		builder.AddAttribute(78, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RequestClose));
		builder.AddContent(79, "Nevermind");
		builder.CloseElement();
		builder.AddMarkupContent(80, "\n");
		builder.OpenElement(81, "button");
		builder.AddAttribute(82, "type", "submit");
		builder.AddAttribute(83, "class", "show overlay__modal__dialog__buttons__button overlay__modal__dialog__buttons__button__confirm");
		// Disabled while exporting or when CanExport is false.
		builder.AddAttribute(84, "disabled", isProcessing || !CanExport);
		// Captured for the one-time focus in OnAfterRenderAsync.
		builder.AddElementReferenceCapture(85, value => exportButton = value);
		builder.AddContent(86, "Export");
		builder.CloseElement();
		builder.CloseElement();

		builder.CloseElement(); // actions
		builder.CloseElement(); // form
	}
}
