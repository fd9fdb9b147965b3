namespace Welbetor.Events;

/// <summary>
/// Handles changes to options.
/// </summary>
/// <param name="sender">Sender.</param>
/// <param name="eva">Argument.</param>
public delegate void OptionUpdatedEventHandler(object sender, OptionEventArgs eva);

/// <summary>
/// Handles updating of a result in search results.
/// </summary>
/// <param name="sender">Sender.</param>
/// <param name="eva">Argument.</param>
public delegate void SearchResultsUpdatedEventHandler(object sender, SearchResultsEventArgs eva);

/// <summary>
/// Handles updating of a result in crawl update.
/// </summary>
/// <param name="sender">Sender.</param>
/// <param name="eva">Argument.</param>
public delegate void CrawlUpdateUpdatedEventHandler(object sender, CrawlUpdateEventArgs eva);

/// <summary>
/// Handles updating of a result in crawl log.
/// </summary>
/// <param name="sender">Sender.</param>
/// <param name="eva">Argument.</param>
public delegate void CrawlLogUpdatedEventHandler(object sender, CrawlLogEventArgs eva);

/// <summary>
/// Handles updating of a result in devtools log.
/// </summary>
/// <param name="sender">Sender.</param>
/// <param name="eva">Argument.</param>
public delegate void DevtoolsUpdatedEventHandler(object sender, DevtoolsEventArgs eva);

/// <summary>
/// Handles updating of a result in network list.
/// </summary>
/// <param name="sender">Sender.</param>
/// <param name="eva">Argument.</param>
public delegate void NetworkStatusUpdatedEventHandler(object sender, NetworkStatusEventArgs eva);

/// <summary>
/// Handles updating of a result in debug log.
/// </summary>
/// <param name="sender">Sender.</param>
/// <param name="ev">Argument.</param>
public delegate void DebugLogUpdatedEventHandler(object sender, DebugLogEventArgs ev);

/// <summary>
/// Handles updating of counts in the processing overlay.
/// </summary>
/// <param name="sender">Sender.</param>
/// <param name="ev">Argument.</param>
public delegate void ProcessingOverlayEventHandler(object sender, ProcessingOverlayEventArgs ev);

/// <summary>
/// Handles updating of a result in crawl timer.
/// </summary>
/// <param name="sender">Sender.</param>
/// <param name="ev">Argument.</param>
public delegate void CrawlTimerUpdatedEventHandler(object sender, CrawlTimerEventArgs ev);
