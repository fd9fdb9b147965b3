// Stand-in for Apple's AppKit NSMenu: a list of items, not drawn. The main menu is searched for key
// equivalents when a key is pressed in a window.
using Foundation;

namespace AppKit;

public class NSMenu : NSObject
{
    private readonly List<NSMenuItem> items = new();

    public NSMenu()
    {
    }

    public NSMenu(string title)
    {
    }

    public void AddItem(NSMenuItem newItem) => items.Add(newItem);

    /// <summary>The first item, in this menu or its submenus, that the key press answers.</summary>
    internal NSMenuItem? FindKeyEquivalent(char key, bool shift, NSEventModifierMask modifiers)
    {
        foreach (NSMenuItem item in items)
        {
            NSMenuItem? found = item.Submenu is not null
                ? item.Submenu.FindKeyEquivalent(key, shift, modifiers)
                : item.Answers(key, shift, modifiers) ? item : null;
            if (found is not null)
            {
                return found;
            }
        }

        return null;
    }
}
