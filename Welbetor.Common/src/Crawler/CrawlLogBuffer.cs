namespace Welbetor.Crawler;

/// <summary>
/// A bounded, in-order circular-buffer collection that keeps a log's entries and records which
/// published lines still await their outcome for in-place updating.
/// <para>
/// Every entry is given a monotonically increasing sequence number when it is written.
/// The newest <see cref="capacity"/> entries are kept; each pending placeholder remembers
/// the sequence number it was written under, so a placeholder whose entry has since been evicted can never
/// be mistaken for - or rewritten onto - a newer entry in a reused slot.
/// </para>
/// </summary>
internal class CrawlLogBuffer(int capacity = CrawlLogBuffer.DefaultCapacity)
{
    /// <summary>
    /// Maximum number of entries retained
    /// </summary>
    private const int DefaultCapacity = 262_144;

    /// <summary>
    /// Initial number of reusable string slots
    /// </summary>
    private const int InitialLength = 1024;

    /// <summary>
    /// Starts with at most 1024 slots and grows by doubling up to capacity. For example, with a
    /// capacity of 3000 the slots go 1024, 2048, 3000.
    /// </summary>
    private string[] buffer = new string[Math.Min(capacity, InitialLength)];
    private readonly int capacity = capacity;
    private int head;
    private int count;

    /// <summary>
    /// The sequence number the next written entry will be given
    /// </summary>
    private long nextSequenceNumber;

    /// <summary>
    /// The sequence number of the oldest entry still held
    /// </summary>
    private long FirstSequenceNumber => nextSequenceNumber - count;

    private readonly object syncRoot = new();

    private readonly Dictionary<string, long> pendingPlaceholders = new();

    public int Count
    {
        get
        {
            lock (syncRoot)
            {
                return count;
            }
        }
    }

    public void Add(string item)
    {
        lock (syncRoot)
        {
            WriteToTail(item);
        }
    }

    public void AddRange(IEnumerable<string> items)
    {
        lock (syncRoot)
        {
            foreach (var item in items)
            {
                WriteToTail(item);
            }
        }
    }

    /// <summary>
    /// Append a message, or update the placeholder that already carries it
    /// <para>
    /// If <paramref name="message"/> matches a pending placeholder line,
    /// it updates that line in place rather than appending a new one.
    /// </para>
    /// </summary>
    public void AddOrUpdate(string message)
    {
        lock (syncRoot)
        {
            var updateMessage = ResourceUtils.ExtractCoreMessageSpan(message.AsSpan());

            if (pendingPlaceholders.Count > 0)
            {
                string? matchedPlaceholderKey = null;
                List<string>? staleKeys = null;

                foreach (var placeholderKey in pendingPlaceholders)
                {
                    // A placeholder whose entry has been evicted must never match a new entry
                    // written into the same reused slot
                    if (placeholderKey.Value < FirstSequenceNumber)
                    {
                        (staleKeys ??= []).Add(placeholderKey.Key);
                    }
                    else if (updateMessage.SequenceEqual(placeholderKey.Key.AsSpan()))
                    {
                        matchedPlaceholderKey = placeholderKey.Key;
                        break;
                    }
                }

                if (staleKeys is not null)
                {
                    foreach (var staleKey in staleKeys)
                    {
                        pendingPlaceholders.Remove(staleKey);
                    }
                }

                if (matchedPlaceholderKey is not null)
                {
                    var slot = pendingPlaceholders[matchedPlaceholderKey];
                    // The entry with sequence n always sits at n % capacity, because writes begin
                    // at slot 0 and move forward one slot each time, wrapping at capacity. Clear
                    // resets both head and sequence, so this still holds afterwards. The slot
                    // index is also below count, so it is inside the array even before it has
                    // fully grown.
                    var bufferIndex = (int)(slot % capacity);

                    buffer[bufferIndex] = message;
                    // The key is removed first and put back only if the new text is still a
                    // placeholder. A line that now carries its outcome is never matched again.
                    pendingPlaceholders.Remove(matchedPlaceholderKey);

                    // A line that still carries the placeholder still awaits its outcome
                    if (message.Contains("—.—s"))
                    {
                        pendingPlaceholders[matchedPlaceholderKey] = slot;
                    }

                    // An update never appends, so the count and sequence are unchanged.
                    return;
                }
            }

            var sequenceNumber = WriteToTail(message);

            // The key is the core message, not the full line. A later line with the same core
            // message and a timing updates this entry.
            if (message.Contains("—.—s"))
            {
                var key = updateMessage.ToString();
                // If the same core message is already pending, the key now points to this newer
                // entry, and the older line is never updated.
                pendingPlaceholders[key] = sequenceNumber;
            }
        }
    }

    public void Clear()
    {
        lock (syncRoot)
        {
            head = 0;
            count = 0;
            nextSequenceNumber = 0;
            pendingPlaceholders.Clear();
            // The slots are kept at their grown size. Only their contents are released.
            Array.Clear(buffer);
        }
    }

    public List<string> ToList()
    {
        lock (syncRoot)
        {
            var result = new List<string>(count);

            for (var offset = 0; offset < count; offset++)
            {
                result.Add(buffer[(head + offset) % capacity]);
            }

            return result;
        }
    }

    /// <summary>
    /// Take the entries from the position a client already has, plus the total held under the same
    /// lock - so a mid-run caller does not pay for copying the whole register
    /// - and the count is that of this snapshot, not of the buffer having grown since
    /// </summary>
    public (List<string> Entries, int Total) GetRange(int startIndex, int maxCount)
    {
        lock (syncRoot)
        {
            // A start at or beyond the held count returns nothing but still gives the total, so
            // the caller can tell it is up to date.
            if (startIndex < 0 || startIndex >= count || maxCount <= 0)
            {
                return (new List<string>(), count);
            }

            var take = Math.Min(maxCount, count - startIndex);
            var result = new List<string>(take);

            for (var offset = 0; offset < take; offset++)
            {
                result.Add(buffer[(head + startIndex + offset) % capacity]);
            }

            return (result, count);
        }
    }

    /// <summary>
    /// Append an entry, overwriting the oldest once full, and return the sequence number given to it.
    /// Must be called under <see cref="syncRoot"/>
    /// </summary>
    private long WriteToTail(string item)
    {
        int writeIndex;

        // When full, the oldest slot is overwritten and head moves forward, so the entry count
        // stays at capacity.
        if (count == capacity)
        {
            writeIndex = head;
            head = (head + 1) % capacity;
        }
        else
        {
            writeIndex = (head + count) % capacity;

            // Grow the slots as the log grows - a fixed allocation of the full capacity would be
            // paid up front by every log in the process, most of it empty for good
            if (writeIndex == buffer.Length)
            {
                Array.Resize(ref buffer, Math.Min(capacity, buffer.Length * 2));
            }

            count++;
        }

        buffer[writeIndex] = item;
        // Evicted and updated entries never give back their numbers, so a sequence number
        // identifies exactly one entry.
        return nextSequenceNumber++;
    }
}
