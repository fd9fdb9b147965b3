// Stand-in for Apple's ObjCRuntime Selector: the name of an action message. A menu item's selector
// is looked up by name when its key equivalent is pressed (see NSApplication.SendAction).
namespace ObjCRuntime;

public class Selector
{
    public Selector(string name) => Name = name;

    internal string Name { get; }
}
