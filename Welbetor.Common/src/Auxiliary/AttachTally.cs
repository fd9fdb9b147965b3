namespace Welbetor.Auxiliary;

/// <summary>what attaching search data to a crawl came to - matched rows, and the orphan reasons kept to a count and one example each.</summary>
public class AttachTally (int reported)
{
	public int Reported { get; } = reported;

	/// <summary>rows that found their crawled page, and marked it.</summary>
	public int Matched { get; set; }

	public int Orphans { get; set; }
	public int Outside { get; set; }
	public string OutsideExample { get; set; }

	/// <summary>called for each row, by what it resolved to. search rows bucket only this, so <see cref="Outside"/> is all 0 for them.</summary>
	public void Count (uint? resource)
	{
		if (resource is not null) Matched++;
		else Orphans++;
	}

	/// <summary>the line written to the load logs.</summary>
	public string Logged (int days)
	{
		// Orphans are rows whose url resolved to no crawled page; reported is the row count the
		// service sent.
		var message = $"{Matched:N0} crawled urls with data, {Orphans:N0} orphans, {days} days, {Reported:N0} reported";
		// Only rows that land outside the project get this part, so search loads never show it.
		if (Outside > 0) message += $", {Outside:N0} outside the project ({OutsideExample})";
		return message;
	}
}
