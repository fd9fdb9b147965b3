/*
 * Declares the handler signature for crawl log events: a sender plus CrawlLogEventArgs.
 */
namespace Welbetor.Events;

public delegate void CrawlLogUpdatedEventHandler(object sender, CrawlLogEventArgs eva);
