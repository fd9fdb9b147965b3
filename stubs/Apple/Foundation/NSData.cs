// Stand-in for Apple's Foundation NSData: an immutable copy of a byte array.
namespace Foundation;

public class NSData : NSObject
{
    private readonly byte[] bytes;

    private NSData(byte[] bytes) => this.bytes = bytes;

    public static NSData FromArray(byte[] buffer) => new((byte[])buffer.Clone());

    public byte[] ToArray() => (byte[])bytes.Clone();
}
