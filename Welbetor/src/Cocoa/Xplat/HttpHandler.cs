/*
 * Supplies the handler for HTTP clients, decompressing gzip and deflate responses automatically;
 * each call builds a new handler.
 */
using System.Net;
using System.Net.Http;
using Welbetor.Utils;

namespace Welbetor.Cocoa.Xplat
{
    public class HttpHandler : IHttpHandler
    {
        public HttpMessageHandler GetMessageHandler() => new HttpClientHandler
        {
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
        };
    }
}
