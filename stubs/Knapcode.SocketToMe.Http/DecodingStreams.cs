// A stand-in for the Knapcode.SocketToMe.Http package, which no registry here serves. It was written
// from its callers (Welbetor.Common/src/Crawler/Client.cs), not from the package's own source. This file
// holds the decoders DecompressingHandler reads a body through; none of it is public.

using System.IO.Compression;

namespace Knapcode.SocketToMe.Http;

/// <summary>
/// Opens the decoders for gzip, deflate and brotli over a response body.
/// </summary>
internal static class DecodingStreams
{
    public static bool IsKnown(string encoding)
    {
        return encoding.ToLowerInvariant() is "gzip" or "x-gzip" or "deflate" or "br" or "identity";
    }

    /// <summary>
    /// Wraps <paramref name="raw"/> in one decoder per encoding, the first in
    /// <paramref name="decodeOrder"/> innermost. Every name must pass <see cref="IsKnown"/>.
    /// </summary>
    public static Stream Open(Stream raw, IEnumerable<string> decodeOrder)
    {
        Stream stream = raw;
        foreach (string encoding in decodeOrder)
        {
            stream = encoding.ToLowerInvariant() switch
            {
                "gzip" or "x-gzip" => new GZipStream(stream, CompressionMode.Decompress),
                "deflate" => new DeflateEitherStream(stream),
                // BrotliStream reports bad data with InvalidOperationException; callers look for
                // InvalidDataException, as GZipStream and DeflateStream throw.
                "br" => new BrotliErrorStream(new BrotliStream(stream, CompressionMode.Decompress)),
                "identity" => stream,
                _ => throw new ArgumentException("Unknown content encoding: " + encoding, nameof(decodeOrder)),
            };
        }

        return stream;
    }

    /// <summary>
    /// A read-only, forward-only stream over another; the base for the wrappers below.
    /// </summary>
    private abstract class ReadOnlyStream : Stream
    {
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        public override int Read(byte[] buffer, int offset, int count)
        {
            ValidateBufferArguments(buffer, offset, count);
            return Read(buffer.AsSpan(offset, count));
        }

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            ValidateBufferArguments(buffer, offset, count);
            return ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
        }

        public abstract override int Read(Span<byte> buffer);
        public abstract override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// Turns BrotliStream's InvalidOperationException for bad data into InvalidDataException.
    /// </summary>
    private sealed class BrotliErrorStream(BrotliStream inner) : ReadOnlyStream
    {
        public override int Read(Span<byte> buffer)
        {
            try
            {
                return inner.Read(buffer);
            }
            catch (InvalidOperationException exception) when (exception is not ObjectDisposedException)
            {
                throw new InvalidDataException("The brotli-encoded body could not be decoded.", exception);
            }
        }

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            try
            {
                return await inner.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
            }
            catch (InvalidOperationException exception) when (exception is not ObjectDisposedException)
            {
                throw new InvalidDataException("The brotli-encoded body could not be decoded.", exception);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                inner.Dispose();
            }

            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// "deflate" should be a zlib stream (RFC 9110 8.4.1.2), but some servers send raw deflate data.
    /// The first two bytes decide: a valid zlib header means zlib, anything else raw deflate.
    /// </summary>
    private sealed class DeflateEitherStream(Stream source) : ReadOnlyStream
    {
        private Stream? decoder;

        public override int Read(Span<byte> buffer)
        {
            if (decoder == null)
            {
                byte[] head = new byte[2];
                int count = 0;
                int read;
                while (count < head.Length && (read = source.Read(head, count, head.Length - count)) > 0)
                {
                    count += read;
                }

                decoder = CreateDecoder(head, count);
            }

            return decoder.Read(buffer);
        }

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            if (decoder == null)
            {
                byte[] head = new byte[2];
                int count = 0;
                int read;
                while (count < head.Length
                    && (read = await source.ReadAsync(head.AsMemory(count), cancellationToken).ConfigureAwait(false)) > 0)
                {
                    count += read;
                }

                decoder = CreateDecoder(head, count);
            }

            return await decoder.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
        }

        private Stream CreateDecoder(byte[] head, int count)
        {
            Stream whole = new PrefixedStream(head.AsMemory(0, count), source);
            bool zlib = count == 2
                && (head[0] & 0x0F) == 8          // compression method 8, deflate
                && (head[0] >> 4) <= 7            // window of at most 32K
                && ((head[0] << 8) | head[1]) % 31 == 0;
            return zlib
                ? new ZLibStream(whole, CompressionMode.Decompress)
                : new DeflateStream(whole, CompressionMode.Decompress);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (decoder != null)
                {
                    decoder.Dispose();
                }
                else
                {
                    source.Dispose();
                }
            }

            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Gives back bytes already read from a stream ahead of the rest of it.
    /// </summary>
    private sealed class PrefixedStream(ReadOnlyMemory<byte> prefix, Stream source) : ReadOnlyStream
    {
        private ReadOnlyMemory<byte> pending = prefix;

        public override int Read(Span<byte> buffer)
        {
            if (!pending.IsEmpty)
            {
                int count = Math.Min(pending.Length, buffer.Length);
                pending.Span[..count].CopyTo(buffer);
                pending = pending[count..];
                return count;
            }

            return source.Read(buffer);
        }

        public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            if (!pending.IsEmpty)
            {
                return ValueTask.FromResult(Read(buffer.Span));
            }

            return source.ReadAsync(buffer, cancellationToken);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                source.Dispose();
            }

            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Reads a stream through, telling <paramref name="counted"/> how many bytes each read gave.
    /// </summary>
    public static Stream Counting(Stream source, Action<int> counted) => new CountingStream(source, counted);

    private sealed class CountingStream(Stream source, Action<int> counted) : ReadOnlyStream
    {
        public override int Read(Span<byte> buffer)
        {
            int read = source.Read(buffer);
            counted(read);
            return read;
        }

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            int read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
            counted(read);
            return read;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                source.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
