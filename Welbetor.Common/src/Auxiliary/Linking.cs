using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Welbetor.Auxiliary;

// A project's link to its search and analytics services: testing a credential against a
// service, keeping it, forgetting it, and reporting what is linked.
public static class Linking
{
	// The one family each service belongs to.
	public static AuxiliaryFamily FamilyOf(AuxiliaryService service) =>
		service is AuxiliaryService.Gsc or AuxiliaryService.Bing
			? AuxiliaryFamily.Search
			: AuxiliaryFamily.Analytics;

	// The service a project's settings choose for each kind, null where none is chosen.
	public static AuxiliaryService? ServiceOf(SearchType service) => service switch
	{
		SearchType.Gsc => AuxiliaryService.Gsc,
		SearchType.Bing => AuxiliaryService.Bing,
		_ => null,
	};

	/// <summary>
	/// Analytics types other than these two choose no service.
	/// </summary>
	public static AuxiliaryService? ServiceOf(AnalyticsType service) => service switch
	{
		AnalyticsType.Ga => AuxiliaryService.Ga,
		AnalyticsType.Matomo => AuxiliaryService.Matomo,
		_ => null,
	};

	// The service a crawl's settings name for a family, if they name one at all.
	public static AuxiliaryService? ServiceOf(Welbetor.Utils.ProjectCrawlSettings crawlSettings, AuxiliaryFamily family) =>
		family == AuxiliaryFamily.Search
			? ServiceOf(crawlSettings.SearchType)
			: ServiceOf(crawlSettings.AnalyticsType);

	// Connect and reconnect: talk to the service for real with the credential as given, and
	// say what came back.
	public static Task<AuxiliaryCheck> Check(
		Welbetor.Models.Project project, AuxiliaryService service, string credential, string matomoUrl,
		string then, CancellationToken cancellationToken) => service switch
	{
		AuxiliaryService.Gsc or AuxiliaryService.Ga => CheckGoogle(project, FamilyOf(service), credential, then, cancellationToken),
		AuxiliaryService.Bing => CheckBing(project, credential, cancellationToken),
		_ => CheckMatomo(project, credential, matomoUrl, cancellationToken),
	};

	// Remember a credential for the service's family: a Google key through its service
	// account sign-in, the others trimmed and written through Auxiliary.Secrets.
	public static async Task<bool> Keep(
		Welbetor.Models.Project project, AuxiliaryService service, string credential, CancellationToken cancellationToken
	)
	{
		AuxiliaryFamily family = FamilyOf(service);

		// Bing and Matomo credentials are trimmed here as in Check, so what is stored matches what
		// was tested.
		return service switch
		{
			AuxiliaryService.Gsc or AuxiliaryService.Ga =>
				await AuthGoogle.For(project.Id, family).ConnectServiceAccount(credential, cancellationToken),
			AuxiliaryService.Bing =>
				Secrets.Set(project.Id, family, "bingApiKey", credential.Trim()),
			_ => Secrets.Set(project.Id, family, "matomoToken", credential.Trim()),
		};
	}

	// Disconnect: sign the Google account out and remove whatever is stored for the family.
	public static async Task Forget(Welbetor.Models.Project project, AuxiliaryFamily family)
	{
		// Both steps run whatever service the family uses, so a Bing or Matomo family is signed
		// out of Google too and a Google family loses any stored keys.
		await AuthGoogle.For(project.Id, family).SignOut();
		Secrets.Remove(project.Id, family);
	}

	// Whether a family is linked at all, and to which account of its kind, reported
	// straight off what is stored.
	public static (bool Held, string Account) Status(Welbetor.Models.Project project, AuxiliaryService? service)
	{
		// No chosen service means the family counts as not linked.
		if (service is not { } linked)
		{
			return (false, string.Empty);
		}

		AuxiliaryFamily family = FamilyOf(linked);
		AuthGoogle tokens = AuthGoogle.For(project.Id, family);

		bool google = linked is AuxiliaryService.Gsc or AuxiliaryService.Ga;
		// Google counts as held once signed in; the others once a non-empty key or token is stored
		// under the name Keep writes.
		bool held = linked switch
		{
			AuxiliaryService.Gsc or AuxiliaryService.Ga => tokens.IsSignedIn,
			AuxiliaryService.Bing => Secrets.Get(project.Id, family, "bingApiKey") != string.Empty,
			_ => Secrets.Get(project.Id, family, "matomoToken") != string.Empty,
		};

		// Only Google links carry an account name; Bing and Matomo keys report an empty one, so
		// StatusSaid shows "bing, linked" with no "as".
		return (held, held && google ? tokens.ServiceAccountEmail : string.Empty);
	}

	public static string StatusSaid(Welbetor.Models.Project project, AuxiliaryService? service)
	{
		(bool held, string account) = Status(project, service);

		// The lowercased enum name, so a Search Console link reads "gsc, linked as" followed by
		// the account.
		string name = service?.ToString().ToLowerInvariant() ?? string.Empty;

		// An unlinked family says nothing at all rather than "not linked".
		if (!held)
		{
			return string.Empty;
		}

		return account == string.Empty ? $"{name}, linked" : $"{name}, linked as {account}";
	}

	private static async Task<AuxiliaryCheck> CheckGoogle(
		Welbetor.Models.Project project, AuxiliaryFamily family, string key, string then, CancellationToken cancellationToken
	)
	{
		ServiceAccount account;
		string token;
		try
		{
			account = ServiceAccount.Parse(key);
		}
		catch (AuxiliaryException exception)
		{
			// A key that doesn't parse never reaches Google, so there is no account to report and
			// Account stays empty.
			return new AuxiliaryCheck(null, null, exception.Message, true);
		}

		try
		{
			token = await AuthGoogle.TestServiceAccount(key, family, cancellationToken);
		}
		catch (AuxiliaryException exception)
		{
			return new AuxiliaryCheck(null, null,
				account.ClientEmail + " failed to connect.\n" + GoogleRefusalSaid(exception), true);
		}

		string connected = account.ClientEmail + " connected successfully.";

			// Both clients share one Http that hands out the token just fetched.
			Http http = new(_ => Task.FromResult(token));
			SearchGsc searchConsole = new(http);
			AnalyticsGa analytics = new(http);

			List<AuxiliaryProperty> properties;
			try
			{
				// A Search key lists Search Console properties, an Analytics key lists Analytics
				// ones; the shared Http means neither fetches its own token.
				properties = family == AuxiliaryFamily.Search
					? await searchConsole.GetProperties(cancellationToken)
					: await analytics.GetProperties(cancellationToken);

				// A token that connects says nothing about whether the analytics data API
				// is switched on.
				if (family == AuxiliaryFamily.Analytics)
				{
					await analytics.CheckDataApi(cancellationToken);
				}
			}
			catch (AuxiliaryException exception)
			{
				// The key did connect, so the message keeps the "connected" line and the result
				// carries the account, yet IsError is set because nothing could be listed.
				return new AuxiliaryCheck(null, null,
					connected + "\n" + (GoogleApiOffSaid(exception) ?? $"Google couldn't list its properties ({exception.Message})."), true, account.ClientEmail);
			}

		// No shared properties is not an error: the key works and the "then" text tells the person
		// what to do next.
		if (properties.Count == 0)
		{
			string where = family == AuxiliaryFamily.Search
				? "No GSC properties are shared with the account yet. Add the service account email as a read-only user on your GSC property"
				: "No Google Analytics properties are shared with the account yet. Add the service account email as a read-only user in your analytics property";

			return new AuxiliaryCheck(properties, null, $"{connected}\n{where}, {then}.", false, account.ClientEmail);
		}

		System.Uri projectUri = project.GetFirstValidUri();
		AuxiliaryProperty? matched = null;
		// Stays true unless matching throws; false makes Available end the count with a bare full
		// stop instead of naming the host.
		bool matchKnown = true;
		try
		{
			matched = family == AuxiliaryFamily.Search
				? searchConsole.MatchProperty(projectUri, properties)
				: await analytics.MatchProperty(projectUri, properties, cancellationToken);
		}
		catch (AuxiliaryException)
		{
			// A match that can't be worked out is left unknown rather than reported as a
			// shortfall.
			matchKnown = false;
		}
		string said = connected + "\n" + Available(properties, matched, matchKnown, projectUri);

		return new AuxiliaryCheck(properties, matched, said, false, account.ClientEmail);
	}

	// Connect and reconnect: Bing lists the sites its key can see, which is how a
	// project is matched to one of them, and a key that lists is one that works.
	private static async Task<AuxiliaryCheck> CheckBing(
		Welbetor.Models.Project project, string key, CancellationToken cancellationToken
	)
	{
		// Checked and used trimmed, the same form Keep stores.
		key = key.Trim();
		if (key == string.Empty)
		{
			return new AuxiliaryCheck(null, null, "Enter a Bing Webmaster API key.", true);
		}
		if (!LooksLikeToken(key))
		{
			return new AuxiliaryCheck(null, null,
				"That isn't a Bing Webmaster API key, it is letters and digits only.", true);
		}

		// The client reads the trimmed key through the closure on every request.
		SearchBing bing = new(() => key);

		List<AuxiliaryProperty> properties;
		try
		{
			properties = await bing.GetProperties(cancellationToken);
		}
		catch (AuxiliaryException exception)
		{
			string failure = exception.Failure == AuxiliaryFailure.Unauthorized
				? "Bing did not accept the key."
				: $"Could not connect to Bing ({exception.Message}).";

			return new AuxiliaryCheck(null, null, failure, true);
		}

		System.Uri projectUri = project.GetFirstValidUri();
		AuxiliaryProperty? matched = bing.MatchProperty(projectUri, properties);
		string said = "Bing connected successfully.\n" + Available(properties, matched, true, projectUri);

		return new AuxiliaryCheck(properties, matched, said, false);
	}

	// Connecting Matomo needs the instance's address as well as a token, and the address
	// is checked before any request is made.
	private static async Task<AuxiliaryCheck> CheckMatomo(
		Welbetor.Models.Project project, string token, string matomoUrl, CancellationToken cancellationToken
	)
	{
		// The address is checked before the token, so a missing address is reported even when the
		// token is also blank.
		string? base_ = AnalyticsMatomo.NormalizeInstanceUrl(matomoUrl ?? string.Empty);
		if (base_ == null)
		{
			return new AuxiliaryCheck(null, null, "Enter your Matomo address, https only.", true);
		}

		token = token.Trim();
		if (token == string.Empty)
		{
			return new AuxiliaryCheck(null, null, "Enter a Matomo auth token.", true);
		}
		if (!LooksLikeToken(token))
		{
			return new AuxiliaryCheck(null, null,
				"That isn't a Matomo auth token, it is letters and digits only.", true);
		}

		AnalyticsMatomo matomo = new(base_, () => token);

		System.Uri projectUri = project.GetFirstValidUri();

		List<AuxiliaryProperty> properties;
		AuxiliaryProperty? matched;
		try
		{
			properties = await matomo.GetProperties(cancellationToken);
			// Matching sits inside the same try as listing, so a Matomo match that throws fails
			// the whole connect, unlike Google, where the match is only left unknown.
			matched = await matomo.MatchProperty(projectUri, properties, cancellationToken);
		}
		catch (AuxiliaryException exception)
		{
			string failure = exception.Failure == AuxiliaryFailure.Unauthorized
				? "Matomo did not accept the token."
				: $"Could not connect to Matomo ({exception.Message}).";

			return new AuxiliaryCheck(null, null, failure, true);
		}

		string said = "Matomo connected successfully.\n" + Available(properties, matched, true, projectUri);

		return new AuxiliaryCheck(properties, matched, said, false);
	}

	// The digits and letters these tokens are made of, for telling one from a name pasted
	// along with it and from one cut short.
	public static bool LooksLikeToken(string credential) =>
		credential.Length is >= 16 and <= 64 && credential.All(char.IsAsciiLetterOrDigit);

	// What a connect said about what it saw, in the same words for all the services: how
	// many properties the account can see, and whether one of them is this project's.
	private static string Available(List<AuxiliaryProperty> properties, AuxiliaryProperty? matched, bool matchKnown, System.Uri projectUri)
	{
		if (properties.Count == 0)
		{
			return "No properties available.";
		}

		// With 3 properties and one matched, this reads as the spelled count, then "properties
		// available, one matching" and the project host; with 1 property it says "matching" rather
		// than "one matching".
		string found = $"{Welbetor.Utils.Ui.SpelledCount(properties.Count, true)} {(properties.Count == 1 ? "property" : "properties")} available";
		string whether = !matchKnown
			? "."
			: matched == null ? $", none matching {projectUri.Host}."
			: properties.Count == 1 ? $", matching {projectUri.Host}." : $", one matching {projectUri.Host}.";

		return found + whether;
	}

	// What to say when Google refuses a key for a reason the message itself names, since
	// a refusal phrased as what it means is one the person can act on.
	public static string GoogleRefusalSaid(AuxiliaryException ex)
	{
		string said = ex.Message;

		// The named refusals are tested before the Unavailable failure, so a message that names
		// its cause is said that way whatever its failure kind.
		if (said.Contains("Invalid JWT Signature", StringComparison.OrdinalIgnoreCase))
		{
			return "Google doesn't recognize this key, it may be deleted or disabled. Create a new key for the account.";
		}
		if (said.Contains("account not found", StringComparison.OrdinalIgnoreCase))
		{
			return "Google can't find the account, it may be deleted or disabled in Google Cloud.";
		}
		if (AuthGoogle.IsClockRefusal(said))
		{
			return "This computer's clock is off, Google won't take the key until it's set right.";
		}
		if (ex.Failure == AuxiliaryFailure.Unavailable)
		{
			return "Google couldn't be reached, check the internet connection and try again.";
		}

		// Anything unrecognized is passed on in Google's own words.
		return said;
	}

	// What to say when Google refused for want of an API that is merely switched off in
	// its console, since that has nothing to do with the key.
	public static string? GoogleApiOffSaid(AuxiliaryException ex) => AuxiliaryApiOff.Find(ex.Message)?.Said;

}
