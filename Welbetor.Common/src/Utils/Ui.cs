/*
 * Holds shared CSS class names and small display helpers. Status codes map to those class names,
 * with the robots flag taking precedence over the status, SpelledCount writes 0 to 99 as English
 * words, and ServiceGlyph wraps a character in an aria-hidden span returned as Blazor markup.
 */
using Microsoft.AspNetCore.Components;

namespace Welbetor.Utils;

public class Ui
{
    public const string NoRobotsCssClass = "norobots";
    public const string ErrorCssClass = "error";
    public const string WarnCssClass = "warn";
    public const string RedirectFailureCssClass = "redirectfail";
    public const string OkCssClass = "ok";
    public const string DisabledCssClass = "disabled";

    public static string SpelledCount(int count, bool leading = false)
    {
        // Outside 0 to 99 there are no words, so the number is formatted with grouping in the
        // current culture, e.g. 1234 → "1,234" in English cultures.
        if (count < 0 || count > 99)
        {
            return count.ToString("N0");
        }
        string ten = CountTens[count / 10];
        // Below 20 the word comes straight from CountOnes; otherwise it is tens plus hyphenated
        // ones, e.g. 42 → "forty-two" and 70 → "seventy".
        string s = count < 20
            ? CountOnes[count]
            : (count % 10 == 0 ? ten : ten + "-" + CountOnes[count % 10]);
        if (!leading)
        {
            return s;
        }
        return char.ToUpperInvariant(s[0]) + s[1..];
    }

    public static string GetStatusColor(int status)
    {
        // A status of 0 or below falls through to the error class, as does anything 500 and up.
        if (status > 0 && status < 300)
        {
            return OkCssClass;
        }
        if (status >= 300 && status < 400)
        {
            return RedirectFailureCssClass;
        }
        if (status >= 400 && status < 500)
        {
            return WarnCssClass;
        }
        return ErrorCssClass;
    }

    public static MarkupString ServiceGlyph(char glyph)
    {
        return (MarkupString)$"<span class=\"auxiliary__glyph\" aria-hidden=\"true\">{glyph}</span>";
    }

    public static string GetStatusCssClass(int status, bool robots)
    {
        return robots ? NoRobotsCssClass : GetStatusColor(status);
    }

    private static readonly string[] CountOnes =
    {
        "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine",
        "ten", "eleven", "twelve", "thirteen", "fourteen", "fifteen", "sixteen", "seventeen", "eighteen", "nineteen",
    };
    private static readonly string[] CountTens =
    {
        "", "", "twenty", "thirty", "forty", "fifty", "sixty", "seventy", "eighty", "ninety",
    };
}
