/*
 * Declares the handler signature for crawl update events: a sender plus CrawlUpdateEventArgs.
 */
namespace Welbetor.Events;

public delegate void CrawlUpdateUpdatedEventHandler(object sender, CrawlUpdateEventArgs eva);
