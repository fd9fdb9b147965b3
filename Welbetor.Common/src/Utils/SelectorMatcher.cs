namespace Welbetor.Utils;

/// <summary>
/// Parses and runs the selectors (XPath, CSS or regular expression) that scrapes, searches and
/// crawl rules take, and vets the regular expressions a user gives.
/// </summary>
public static partial class SelectorMatcher
{
    /// <summary>
    /// True when the pattern repeats a group that itself holds a repeat, such as (a+)+, (\w*)*
    /// or (x+){2,}: the shape whose backtracking grows exponentially on a near match.
    /// </summary>
    public static bool HasCatastrophicBacktracking(string pattern)
    {
        // One entry per open group: whether a quantifier was seen inside it.
        Stack<bool> groups = new();
        bool lastClosedGroupRepeats = false;
        for (int i = 0; i < pattern.Length; i++)
        {
            char c = pattern[i];
            bool closedGroup = false;
            switch (c)
            {
                case '\\':
                    i++;
                    break;
                case '[':
                    // A character class is one atom: skip to its unescaped end.
                    for (i++; i < pattern.Length && pattern[i] != ']'; i++)
                    {
                        if (pattern[i] == '\\') i++;
                    }
                    break;
                case '(':
                    groups.Push(false);
                    break;
                case ')':
                    if (groups.Count > 0)
                    {
                        lastClosedGroupRepeats = groups.Pop();
                        // A repeat inside an inner group also repeats inside the outer one.
                        if (lastClosedGroupRepeats && groups.Count > 0)
                        {
                            groups.Push(groups.Pop() | true);
                        }
                        closedGroup = true;
                    }
                    break;
                case '*':
                case '+':
                case '{':
                    if (IsQuantifier(pattern, i))
                    {
                        if (i > 0 && pattern[i - 1] == ')' && lastClosedGroupRepeats)
                        {
                            return true;
                        }
                        if (groups.Count > 0)
                        {
                            groups.Pop();
                            groups.Push(true);
                        }
                    }
                    break;
            }

            if (!closedGroup && c != '*' && c != '+' && c != '{' && c != '?')
            {
                lastClosedGroupRepeats = false;
            }
        }

        return false;
    }

    // '{' counts as a quantifier only in the {n}, {n,} and {n,m} forms, and then only when it lets
    // the atom repeat more than once.
    private static bool IsQuantifier(string pattern, int index)
    {
        if (pattern[index] != '{')
        {
            return true;
        }

        int close = pattern.IndexOf('}', index);
        if (close < 0)
        {
            return false;
        }

        string[] bounds = pattern[(index + 1)..close].Split(',');
        if (bounds.Length > 2 || !int.TryParse(bounds[0], out int low))
        {
            return false;
        }

        return bounds.Length == 2 ? bounds[1].Length == 0 || (int.TryParse(bounds[1], out int high) && high > 1) : low > 1;
    }
}
