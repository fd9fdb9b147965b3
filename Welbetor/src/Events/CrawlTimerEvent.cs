/*
 * Declares the handler signature for crawl timer events: a sender plus CrawlTimerEventArgs.
 */
namespace Welbetor.Events;

public delegate void CrawlTimerUpdatedEventHandler(object sender, CrawlTimerEventArgs ev);
