using Welbetor.Models;

namespace Welbetor.Auxiliary;

public abstract class Search
{
	public abstract SearchType Service { get; }
	public abstract string Label { get; }
	public abstract bool Available { get; }
	/// <summary>
	/// Follows from the limit alone, so a service turns inspection off by reporting 0.
	/// </summary>
	public bool CanInspect => InspectDailyLimit > 0;

	/// <summary>inspects per day, per property - 0 when there is no inspection at all (gsc without its auxiliary connection, bing).</summary>
	public abstract int InspectDailyLimit { get; }

	/// <summary>gets ready to ask - connecting the service's auxiliary account on the way, where it needs one. a no-op for the api keys.</summary>
	public virtual System.Threading.Tasks.Task Authorize (System.Threading.CancellationToken cancellationToken) => System.Threading.Tasks.Task.CompletedTask;

	/// <summary>
	/// The account's properties, before one is picked by MatchProperty.
	/// </summary>
	public abstract System.Threading.Tasks.Task<List<AuxiliaryProperty>> GetProperties (System.Threading.CancellationToken cancellationToken);

	/// <summary>the pages shown for a date range - empty where that report is unavailable.</summary>
	/// <returns>one <see cref="ResourceAuxiliarySearch"/> per url, with no parent. the caller links and writes them.</returns>
	public abstract System.Threading.Tasks.Task<List<ResourceAuxiliarySearch>> GetPages (string property, DateOnly start, DateOnly end, System.Threading.CancellationToken cancellationToken);
	/// <summary>
	/// Throws for a service whose InspectDailyLimit is 0, so check CanInspect first.
	/// </summary>
	public abstract System.Threading.Tasks.Task<ResourceAuxiliarySearch> Inspect (string property, Uri url, System.Threading.CancellationToken cancellationToken);

	/// <summary>which of the account's properties covers the project.</summary>
	public abstract AuxiliaryProperty MatchProperty (Uri projectUri, List<AuxiliaryProperty> properties);

	/// <summary>
	/// Any other search type gives null, so callers must handle a project with no search service.
	/// </summary>
	public static Search Create (Project project) => project.SettingsObject.SearchType switch
	{
		SearchType.Gsc => new SearchGsc(project),
		SearchType.Bing => new SearchBing(project),
		_ => null,
	};
}
