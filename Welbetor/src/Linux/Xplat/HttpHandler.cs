/*
 * Supplies an HTTP message handler that transparently decompresses gzip and deflate responses.
 */
using System.Net;
using Welbetor.Utils;

namespace Welbetor.Linux.Xplat;

public class HttpHandler : IHttpHandler
{
    public HttpMessageHandler GetMessageHandler() => new HttpClientHandler
    {
        AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
    };
}
