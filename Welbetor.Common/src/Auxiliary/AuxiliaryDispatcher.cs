using System.ComponentModel.DataAnnotations;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Welbetor.Auxiliary;

// A failure talking to a Google service, with the reason kept so the card can say what to do about it.
public class AuxiliaryException : Exception
{
	/// <summary>
	/// Failure carries the kind of fault separately from the message, so callers decide what to do
	/// without parsing text.
	/// </summary>
	public AuxiliaryException(AuxiliaryFailure failure, string message)
		: base(message)
	{
		Failure = failure;
	}

	public AuxiliaryException(AuxiliaryFailure failure, string message, Exception innerException)
		: base(message, innerException) => Failure = failure;

	public AuxiliaryFailure Failure { get; }

	/// <summary>
	/// Set through init only, and false unless the thrower sets it.
	/// </summary>
	public bool Daily { get; init; }
}

// A Google API switched off on the project, the one fault that "enable the service, it takes a few
// minutes" is the whole of the answer to.
public sealed partial record AuxiliaryApiOff(string Api, string EnableUrl)
{
	public string Said => $"Enable the {Api} in Google Cloud, then try again in a few minutes.\n{EnableUrl}";

	// "<api> has not been used in project <id> before or it is disabled. Enable it by visiting <url> then
	// retry." is the wording of the service itself, read off the message.
	public static AuxiliaryApiOff? Find(string message)
	{
		// Anchored at the start of the message, so a message with any prefix before the API name
		// doesn't match.
		System.Text.RegularExpressions.Match match = ApiOffPattern().Match(message);
		// The URL group stops at the first whitespace, so the sentence's trailing "then retry." is
		// left out, while a period right after the link stays in the URL.
		return match.Success ? new AuxiliaryApiOff(match.Groups["api"].Value, match.Groups["url"].Value) : null;
	}

	[System.Text.RegularExpressions.GeneratedRegex(@"^(?<api>.+?) has not been used in project \S+ before or it is disabled\. Enable it by visiting (?<url>https://\S+)", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
	private static partial System.Text.RegularExpressions.Regex ApiOffPattern();
}
