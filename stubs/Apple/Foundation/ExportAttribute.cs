// Stand-in for Apple's Foundation ExportAttribute: names the Objective-C selector of a method. Kept
// as metadata only; the stand-ins call the methods directly.
namespace Foundation;

[AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Constructor)]
public sealed class ExportAttribute : Attribute
{
    public ExportAttribute(string selector) => Selector = selector;

    public string Selector { get; }
}
