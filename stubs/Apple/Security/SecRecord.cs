// Stand-in for Apple's Security SecRecord: a keychain item's attributes and value, used both as the
// item and as a query (an attribute left null matches any value).
using Foundation;

namespace Security;

public class SecRecord : IDisposable
{
    public SecRecord()
    {
    }

    public SecRecord(SecKind secKind) => Kind = secKind;

    internal SecKind? Kind { get; }

    public string? Service { get; set; }

    public string? Account { get; set; }

    public string? Label { get; set; }

    public NSData? ValueData { get; set; }

    public void Dispose()
    {
    }
}
