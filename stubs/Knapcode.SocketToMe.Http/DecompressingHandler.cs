// A stand-in for the Knapcode.SocketToMe.Http package, which no registry here serves. It was written
// from its callers (Welbetor.Common/src/Crawler/Client.cs), not from the package's own source, and holds
// only what they use: a parameterless constructor with InnerHandler set by an object initializer.

using System.Net;
using System.Net.Http.Headers;

namespace Knapcode.SocketToMe.Http;

/// <summary>
/// Decodes gzip, deflate and brotli response bodies named by Content-Encoding, and advertises the
/// three in Accept-Encoding when the request names none of its own.
/// </summary>
/// <remarks>
/// Encodings are undone from the last applied to the first. Decoding stops at the first encoding
/// this handler does not know; that one and any applied before it stay in Content-Encoding and the
/// body is left as they made it. A Content-Encoding made up only of unknown encodings leaves the
/// response untouched. A decoded response loses the encodings it was decoded from in
/// Content-Encoding, and its Content-Length, which gave the encoded size; the decoded size is set in
/// its place once the whole body has been read. Decoding happens while the body is read, so a
/// body that is not valid for its encoding throws <see cref="System.IO.InvalidDataException"/> from
/// that read (inside HttpClient.SendAsync when the client buffers the content, as it does by default).
/// Responses to HEAD, and 204 and 304 responses, have no body and are left untouched.
/// </remarks>
public class DecompressingHandler : DelegatingHandler
{
    // encodings advertised in Accept-Encoding, in the order written
    private static readonly string[] AdvertisedEncodings = ["gzip", "deflate", "br"];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        AdvertiseEncodings(request);
        HttpResponseMessage response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        DecodeContent(request, response);
        return response;
    }

    protected override HttpResponseMessage Send(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        AdvertiseEncodings(request);
        HttpResponseMessage response = base.Send(request, cancellationToken);
        DecodeContent(request, response);
        return response;
    }

    private static void AdvertiseEncodings(HttpRequestMessage request)
    {
        // A caller that sets its own Accept-Encoding, even "identity", keeps it as it is.
        if (request.Headers.NonValidated.Contains("Accept-Encoding"))
        {
            return;
        }

        foreach (string encoding in AdvertisedEncodings)
        {
            request.Headers.AcceptEncoding.Add(new StringWithQualityHeaderValue(encoding));
        }
    }

    private static void DecodeContent(HttpRequestMessage request, HttpResponseMessage response)
    {
        HttpContent? content = response.Content;
        if (content == null
            || request.Method == HttpMethod.Head
            || response.StatusCode == HttpStatusCode.NoContent
            || response.StatusCode == HttpStatusCode.NotModified)
        {
            return;
        }

        // "gzip, br" means gzip was applied first and br last, so br is undone first.
        List<string> applied = [.. content.Headers.ContentEncoding
            .Select(encoding => encoding.Trim())
            .Where(encoding => encoding.Length > 0)];
        if (applied.Count == 0)
        {
            return;
        }

        int firstDecoded = applied.Count;
        while (firstDecoded > 0 && DecodingStreams.IsKnown(applied[firstDecoded - 1]))
        {
            firstDecoded--;
        }

        if (firstDecoded == applied.Count)
        {
            // the last encoding applied is unknown, so nothing under it can be reached either
            return;
        }

        List<string> remaining = applied.GetRange(0, firstDecoded);
        List<string> decodeOrder = applied.GetRange(firstDecoded, applied.Count - firstDecoded);
        decodeOrder.Reverse();
        decodeOrder.RemoveAll(encoding => encoding.Equals("identity", StringComparison.OrdinalIgnoreCase));

        if (decodeOrder.Count == 0)
        {
            // only "identity" was named past the unknown ones: the body is as it was sent
            content.Headers.Remove("Content-Encoding");
            if (remaining.Count > 0)
            {
                content.Headers.TryAddWithoutValidation("Content-Encoding", remaining);
            }

            return;
        }

        response.Content = new DecompressedContent(content, decodeOrder, remaining, HeadLengthOf(response, content));
    }

    // the bytes of the status line and header lines as they came, ending with the blank line
    private static long HeadLengthOf(HttpResponseMessage response, HttpContent content)
    {
        long length = $"HTTP/{response.Version.Major}.{response.Version.Minor} {(int)response.StatusCode} {response.ReasonPhrase}\r\n\r\n".Length;
        foreach (KeyValuePair<string, HeaderStringValues> header in response.Headers.NonValidated.Concat(content.Headers.NonValidated))
        {
            foreach (string value in header.Value)
            {
                length += header.Key.Length + 2 + value.Length + 2;
            }
        }

        return length;
    }
}

/// <summary>
/// The decoded body of a response: reads the original content through the decoders, and carries
/// the original content headers less the decoded encodings and the encoded Content-Length. It
/// counts the encoded bytes read, and keeps the length of the response head they came with.
/// </summary>
public sealed class DecompressedContent : HttpContent
{
    private readonly HttpContent encoded;
    private readonly IReadOnlyList<string> decodeOrder;
    private long encodedBodySize;

    internal DecompressedContent(HttpContent encoded, IReadOnlyList<string> decodeOrder, IEnumerable<string> remainingEncodings, long headLength)
    {
        this.encoded = encoded;
        this.decodeOrder = decodeOrder;
        HeadLength = headLength;

        foreach (KeyValuePair<string, HeaderStringValues> header in encoded.Headers.NonValidated)
        {
            if (header.Key.Equals("Content-Encoding", StringComparison.OrdinalIgnoreCase)
                || header.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            Headers.TryAddWithoutValidation(header.Key, header.Value);
        }

        if (remainingEncodings.Any())
        {
            Headers.TryAddWithoutValidation("Content-Encoding", remainingEncodings);
        }
    }

    /// <summary>
    /// Bytes of the body as sent, before decoding; complete once the body has been read.
    /// </summary>
    public long EncodedBodySize => Interlocked.Read(ref encodedBodySize);

    /// <summary>
    /// Bytes of the status line and headers the body came with.
    /// </summary>
    public long HeadLength { get; }

    protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
    {
        await SerializeToStreamAsync(stream, context, CancellationToken.None).ConfigureAwait(false);
    }

    protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken cancellationToken)
    {
        Stream decoded = await CreateContentReadStreamAsync(cancellationToken).ConfigureAwait(false);
        await using (decoded.ConfigureAwait(false))
        {
            long length = 0;
            byte[] buffer = new byte[81920];
            int read;
            while ((read = await decoded.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
            {
                await stream.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                length += read;
            }

            SetDecodedLength(length);
        }
    }

    protected override void SerializeToStream(Stream stream, TransportContext? context, CancellationToken cancellationToken)
    {
        using Stream decoded = CreateContentReadStream(cancellationToken);
        long length = 0;
        byte[] buffer = new byte[81920];
        int read;
        while ((read = decoded.Read(buffer, 0, buffer.Length)) > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            stream.Write(buffer, 0, read);
            length += read;
        }

        SetDecodedLength(length);
    }

    protected override async Task<Stream> CreateContentReadStreamAsync()
    {
        return await CreateContentReadStreamAsync(CancellationToken.None).ConfigureAwait(false);
    }

    protected override async Task<Stream> CreateContentReadStreamAsync(CancellationToken cancellationToken)
    {
        Stream raw = await encoded.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        return DecodingStreams.Open(DecodingStreams.Counting(raw, read => Interlocked.Add(ref encodedBodySize, read)), decodeOrder);
    }

    protected override Stream CreateContentReadStream(CancellationToken cancellationToken)
    {
        return DecodingStreams.Open(DecodingStreams.Counting(encoded.ReadAsStream(cancellationToken), read => Interlocked.Add(ref encodedBodySize, read)), decodeOrder);
    }

    // the decoded size is known only once the body has been read through
    protected override bool TryComputeLength(out long length)
    {
        length = 0;
        return false;
    }

    private void SetDecodedLength(long length)
    {
        // Set once the whole body went through, so Content-Length gives the decoded size.
        Headers.ContentLength = length;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            encoded.Dispose();
        }

        base.Dispose(disposing);
    }
}
