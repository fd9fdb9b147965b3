/*
 * Wraps a Playwright browser context together with the browser and user agent it was made for, and
 * records each http or https origin the context requests so the origins can later be collected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using Microsoft.Playwright;

namespace Welbetor.Cocoa.Xplat
{
    [SupportedOSPlatform("macos13.0")]
    internal sealed class RenderContext
    {
        private readonly HashSet<string> origins = new();
        private readonly object originsLock = new();

        /// <summary>
        /// Starts at 1 for the render that created the context; RentAsync raises it on each reuse.
        /// </summary>
        public int Renders { get; set; } = 1;

        public RenderContext(IBrowserContext context, IBrowser browser, string userAgent)
        {
            Context = context;
            Browser = browser;
            UserAgent = userAgent;

            context.Request += (_, request) =>
            {
                if (Uri.TryCreate(request.Url, UriKind.Absolute, out var uri)
                    && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                {
                    // The lock is needed because Request events can arrive while TakeOrigins is
                    // copying and clearing the set.
                    lock (originsLock)
                    {
                        // Keeps only the scheme, host and any explicit port, dropping path and
                        // query, so many requests to one site give one entry.
                        origins.Add(uri.GetLeftPart(UriPartial.Authority));
                    }
                }
            };
        }

        public IBrowserContext Context { get; }

        public IBrowser Browser { get; }

        public string UserAgent { get; }

        /// <summary>
        /// Hands out the origins seen since the last call and empties the set in the same lock, so
        /// no origin is lost between copy and clear.
        /// </summary>
        public List<string> TakeOrigins()
        {
            lock (originsLock)
            {
                var result = origins.ToList();
                origins.Clear();
                return result;
            }
        }
    }
}
