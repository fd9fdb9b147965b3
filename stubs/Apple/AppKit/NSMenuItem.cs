// Stand-in for Apple's AppKit NSMenuItem: a title, a key equivalent with its modifiers, and an
// action, either a handler or a selector. Hidden items still answer their key equivalent.
using Foundation;
using ObjCRuntime;

namespace AppKit;

public class NSMenuItem : NSObject
{
    private readonly string keyEquivalent = string.Empty;
    private readonly Selector? action;
    private readonly EventHandler? activated;

    public NSMenuItem()
    {
    }

    public NSMenuItem(string title)
    {
    }

    public NSMenuItem(string title, Selector selectorAction, string charCode)
    {
        action = selectorAction;
        keyEquivalent = charCode;
    }

    public NSMenuItem(string title, string charCode, EventHandler handler)
    {
        keyEquivalent = charCode;
        activated = handler;
    }

    /// <summary>A new separator each time, as AppKit gives.</summary>
    public static NSMenuItem SeparatorItem => new();

    public NSMenu? Submenu { get; set; }

    public NSEventModifierMask KeyEquivalentModifierMask { get; set; } = NSEventModifierMask.CommandKeyMask;

    public bool Hidden { get; set; }

    /// <summary>An upper-case letter needs Shift, a lower-case one must not have it; for other
    /// characters Shift is part of typing them and is not compared.</summary>
    internal bool Answers(char key, bool shift, NSEventModifierMask modifiers)
    {
        if (keyEquivalent.Length != 1 || modifiers != KeyEquivalentModifierMask)
        {
            return false;
        }

        char wanted = keyEquivalent[0];
        if (char.IsLetter(wanted))
        {
            return char.ToLowerInvariant(key) == char.ToLowerInvariant(wanted) && shift == char.IsUpper(wanted);
        }

        return key == wanted;
    }

    /// <summary>Runs the item's action; false when nothing here answers it.</summary>
    internal bool Perform(NSWindow window)
    {
        if (activated is not null)
        {
            activated(this, EventArgs.Empty);
            return true;
        }

        return action is not null && NSApplication.SharedApplication.SendAction(action, window);
    }
}

[Flags]
public enum NSEventModifierMask : ulong
{
    ControlKeyMask = 1 << 18,
    AlternateKeyMask = 1 << 19,
    CommandKeyMask = 1 << 20,
}
