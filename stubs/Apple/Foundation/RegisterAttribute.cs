// Stand-in for Apple's Foundation RegisterAttribute: names the Objective-C class of a managed class.
// Kept as metadata only.
namespace Foundation;

[AttributeUsage(AttributeTargets.Class)]
public sealed class RegisterAttribute : Attribute
{
    public RegisterAttribute(string name) => Name = name;

    public string Name { get; }
}
