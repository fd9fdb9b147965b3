/*
 * Converts HTML into Markdown text by walking an HtmlAgilityPack node tree and appending to a
 * single StringBuilder. Convert(string) parses the input, and Convert(document) walks the tree
 * from the document node with Scope.Top. It then collapses runs of blank lines, and lines holding
 * only a dash, into one blank line and trims the result. Apply chooses a helper by node type and
 * element name, and many helpers call ApplyChildren for their content. A copied Scope value
 * carries list depth and table, cell and structural context down the walk, and the helpers use it
 * to decide which newlines to write. Text is written either with its whitespace collapsed or raw
 * with only its line breaks translated.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace Welbetor.Utils;

public partial class MarkdownConverter
{
	/// <summary>
	/// Every break the converter appends uses the platform newline, while ResultCleaner matches on
	/// "\n" and its replacement writes "\n".
	/// </summary>
	private static readonly string NewLine = Environment.NewLine;
	private static readonly string BlankLine = NewLine + NewLine;
	/// <summary>
	/// List indent is four spaces per item depth, capped here: depth 2 gives 8 spaces, and depth 10
	/// or deeper gives 40.
	/// </summary>
	private const int MaxIndent = 40;
	/// <summary>
	/// Bit flags tested in Apply's following argument; they can be combined, so 5 means UlAfter and
	/// TableAfter together.
	/// </summary>
	private const byte UlAfter = 1;
	private const byte OlAfter = 2;
	private const byte TableAfter = 4;

	/// <summary>
	/// Only these four characters count as whitespace for blank checks and collapsing, so a
	/// non-breaking space counts as visible text.
	/// </summary>
	private static readonly SearchValues<char> XmlWhitespace = SearchValues.Create(" \t\r\n");
	private static readonly SearchValues<char> LineBreakChars = SearchValues.Create("\r\n");
	/// <summary>
	/// Indexed by heading level minus one, so h3 maps to "###".
	/// </summary>
	private static readonly string[] HeadingPrefixes = { "#", "##", "###", "####", "#####", "######" };

	/// <summary>
	/// Matches one or more consecutive blank lines or dash-only lines; "a\n\n\n\nb" is one match
	/// and becomes "a\n\nb".
	/// </summary>
	[GeneratedRegex(@"(?:\n\s*-\s*\n|\n\s*\n)+")]
	private static partial Regex ResultCleaner();

	/// <summary>
	/// Needs "&lt;" directly followed by ASCII letters, so "&lt;p&gt;" matches but "a &lt; b" does
	/// not.
	/// </summary>
	[GeneratedRegex(@"<[a-zA-Z]+[^>]*>")]
	private static partial Regex HtmlDetector();

	public string Convert(string html)
	{
		if (string.IsNullOrWhiteSpace(html) || !HtmlDetector().IsMatch(html))
		{
			// Skip the HTML parse for content that is not HTML at all.
			return string.Empty;
		}

		HtmlAgilityPack.HtmlDocument document = new HtmlAgilityPack.HtmlDocument();
		document.LoadHtml(html);
		return Convert(document);
	}

	/// <summary>
	/// The whole document is rendered first; the cleanup pass then removes the surplus blank lines
	/// that the block helpers add freely.
	/// </summary>
	public string Convert(HtmlAgilityPack.HtmlDocument document)
	{
		StringBuilder output = new StringBuilder();
		ApplyChildren(document.DocumentNode, Scope.Top, output);
		return ResultCleaner().Replace(output.ToString(), "\n\n").Trim();
	}

	/// <summary>
	/// Text nodes are appended with their whitespace collapsed, elements are dispatched by name,
	/// and any other node type, such as a comment, writes nothing.
	/// </summary>
	private static void Apply(HtmlAgilityPack.HtmlNode node, Scope scope, byte following, StringBuilder output)
	{
		if (node.NodeType == HtmlAgilityPack.HtmlNodeType.Text)
		{
			AppendNormalized(((HtmlAgilityPack.HtmlTextNode)node).Text, output);

			// A blank line follows the text when an ordered-list or table flag is set, or when the
			// unordered-list flag is set outside any list item; inside an item with UlAfter alone,
			// no blank line is added.
			if ((scope.ListItems == 0 && (following & UlAfter) != 0) || (following & (OlAfter | TableAfter)) != 0)
			{
				output.Append(BlankLine);
			}
			return;
		}

		if (node.NodeType != HtmlAgilityPack.HtmlNodeType.Element)
		{
			return;
		}

		switch (node.Name)
		{
			// Markup that produces no output.
			case "script" or "select" or "object" or "applet" or "canvas" or "source" or "dialog" or "style"
				 or "title" or "video" or "input" or "embed" or "param" or "audio" or "track" or "svg" or "wbr"
				 or "bdi" or "bdo" or "img" or "head" or "meta" or "link" or "base" or "ruby" or "menu"
				 or "slot" or "textarea" or "noscript" or "template" or "menuitem" or "rt" or "rp" or "details"
				 or "summary":
				break;

			case "h1" or "h2" or "h3" or "h4" or "h5" or "h6":
				// Subtracting '1' from the digit maps "h1".."h6" to indexes 0..5.
				Heading(node, output, HeadingPrefixes[node.Name[1] - '1']);
				break;

			case "strong" or "b":
				Wrapped(node, scope, output, "**");
				break;

			case "em" or "i":
				Wrapped(node, scope, output, "*");
				break;

			case "strike" or "del" or "s":
				Wrapped(node, scope, output, "~~");
				break;

			case "ul" or "ol":
				List(node, scope, output);
				break;

			case "li":
				// An li reached here is drawn as unordered with number 0, so ListItem works out
				// for itself whether the item is blank.
				ListItem(node, scope, output, "ul", 0);
				break;

			case "p" when ParentIs(node, "li"):
				// Inside an item "<li>text <p>text</p></li>", the paragraph is the item.
				ApplyChildren(node, scope, output);
				break;

			case "p":
				Block(node, scope, output);
				break;

			case "div":
				Div(node, scope, output);
				break;

			case "span":
				// A span is flattened through AppendText, so any bold, link or code markup inside
				// it is written as plain text.
				if (!IsBlank(node))
				{
					SpaceBefore(node, output);
					AppendText(node, output);
					SpaceAfter(node, output);
				}
				break;

			case "a":
				// A missing href reads as empty, which does not start with '#', so it goes to
				// Link; Link then writes only the surrounding spaces.
				if (Attribute(node, "href").StartsWith('#'))
				{
					// Page-internal anchor, rendered as text.
					SpaceBefore(node, output);
					AppendText(node, output);
					SpaceAfter(node, output);
				}
				else
				{
					Link(node, scope, output);
				}
				break;

			case "pre":
				Pre(node, output);
				break;

			case "code":
				SpaceBefore(node, output);
				// Under a pre, only the neighbouring spaces are written here, because Pre writes
				// the code content itself.
				if (!ParentIs(node, "pre"))
				{
					output.Append('`');
					AppendRaw(node, output);
					output.Append('`');
				}
				SpaceAfter(node, output);
				break;

			case "table":
				Table(node, scope, output);
				break;

			case "tbody":
				ApplyChildren(node, scope, output);
				break;

			case "tr":
				Row(node, scope, output);
				break;

			case "th" or "td":
				Cell(node, scope, output);
				break;

			case "blockquote":
				output.Append(BlankLine);
				// The quote is flattened onto one "> " line, so several paragraphs inside it end
				// up on a single quoted line.
				if (!IsBlank(node))
				{
					output.Append("> ");
					AppendText(node, output);
					output.Append(NewLine);
				}
				output.Append(BlankLine);
				break;

			case "hr":
				output.Append(BlankLine).Append("---").Append(BlankLine);
				break;

			case "br":
				// Two trailing spaces before the newline form a Markdown hard line break.
				output.Append("  ").Append(NewLine);
				break;

			case "dl":
				output.Append(NewLine);
				ApplyChildren(node, scope, output);
				output.Append(NewLine);
				break;

			case "dt":
				// Inside an li, td, th or dd, the bold term stays inline; elsewhere it sits on its
				// own line.
				if (!scope.InStructural)
				{
					output.Append(NewLine);
				}
				output.Append("**");
				ApplyChildren(node, scope, output);
				output.Append("**");
				if (!scope.InStructural)
				{
					output.Append(NewLine);
				}
				break;

			case "dd":
				// In a structural context the result is "term: description" on one line; otherwise
				// the description is indented four spaces.
				if (scope.InStructural)
				{
					output.Append(": ");
					ApplyChildren(node, scope, output);
				}
				else
				{
					output.Append("    ");
					ApplyChildren(node, scope, output);
					output.Append(NewLine);
				}
				break;

			default:
				// An unhandled element such as body or section is treated as a block outside
				// lists, and inside a list item only when a list flag is set.
				bool isBlock = scope.ListItems == 0 || (following & (UlAfter | OlAfter)) != 0;
				if (isBlock)
				{
					output.Append(BlankLine);
				}
				ApplyChildren(node, scope, output);
				if (isBlock)
				{
					output.Append(NewLine);
				}
				break;
		}
	}

	private static void Heading(HtmlAgilityPack.HtmlNode node, StringBuilder output, string prefix)
	{
		// A heading without visible text is dropped, and its content is flattened, so inline
		// markup inside a heading is lost.
		if (!IsBlank(node))
		{
			output.Append(BlankLine).Append(prefix).Append(' ');
			AppendText(node, output);
			output.Append(BlankLine);
		}
	}

	private static void Wrapped(HtmlAgilityPack.HtmlNode node, Scope scope, StringBuilder output, string marker)
	{
		// Blank content is skipped so that "<b> </b>" does not leave an empty "****".
		if (IsBlank(node))
		{
			return;
		}

		SpaceBefore(node, output);
		output.Append(marker);
		ApplyChildren(node, scope, output);
		output.Append(marker);
		SpaceAfter(node, output);
	}

	private static void Block(HtmlAgilityPack.HtmlNode node, Scope scope, StringBuilder output)
	{
		// Inside list items, cells and dd, paragraphs get no blank lines, so they do not break the
		// item or table row.
		if (!scope.InStructural)
		{
			output.Append(BlankLine);
		}
		ApplyChildren(node, scope, output);
		if (!scope.InStructural)
		{
			output.Append(BlankLine);
		}
	}

	private static void Div(HtmlAgilityPack.HtmlNode node, Scope scope, StringBuilder output)
	{
		// A div directly under span, li or td adds no breaks. A div under any other non-div
		// parent, outside a cell, gets a leading newline only if it has text. A div nested in a
		// div, or in a cell under some other parent, is followed by a blank line unless it is
		// inside a table.
		string? parent = ParentName(node);
		if (parent == "span" || parent == "li" || parent == "td")
		{
			ApplyChildren(node, scope, output);
		}
		else if (parent != "div" && !scope.InCell)
		{
			if (!IsBlank(node))
			{
				output.Append(NewLine);
				ApplyChildren(node, scope, output);
			}
		}
		else
		{
			ApplyChildren(node, scope, output);
			if (!scope.InTable)
			{
				output.Append(BlankLine);
			}
		}
	}

	private static void List(HtmlAgilityPack.HtmlNode node, Scope scope, StringBuilder output)
	{
		// A nested list that follows an li sibling inside an item continues without an extra
		// newline; in every other case it starts on a new line.
		if (scope.ListItems == 0 || !HasPrecedingSibling(node, "li"))
		{
			output.Append(NewLine);
		}
		if (IsBlank(node))
		{
			return;
		}

		string listType = node.Name;
		// Inside returns the scope unchanged for ul and ol; ListItems grows only when an li passes
		// through Scope.Inside.
		Scope inside = scope.Inside(node);
		int number = 0;
		foreach (HtmlAgilityPack.HtmlNode item in node.ChildNodes)
		{
			if (item.NodeType != HtmlAgilityPack.HtmlNodeType.Element || item.Name != "li")
			{
				continue;
			}

			// Blank items do not use up a number: for items "A", empty, "B", the numbers are 1,
			// none, 2.
			bool blank = IsBlank(item);
			if (!blank)
			{
				number++;
			}
			ListItem(item, inside, output, listType, blank ? -1 : number);
		}
	}

	// A negative number marks a blank item, which gets a marker only when it holds a link;
	// in an ordered list it then takes the number of the nearest non-blank ancestor item.
	private static void ListItem(HtmlAgilityPack.HtmlNode node, Scope scope, StringBuilder output, string listType, int number)
	{
		// The indent is written even when no marker follows, so unmarked blank items still keep
		// their depth.
		output.Append(' ', Math.Min(scope.ListItems * 4, MaxIndent));

		// A number of 0 comes from Apply's bare li case, so blankness is checked here.
		bool blank = number < 0 || (number == 0 && IsBlank(node));
		// A blank item without a link gets no marker, but its children and the closing newline are
		// still written.
		if (!blank || HasDescendant(node, "a"))
		{
			if (listType == "ul")
			{
				output.Append("* ");
			}
			else if (listType == "ol")
			{
				if (blank)
				{
					AppendAncestorItemNumber(node, output);
				}
				else
				{
					output.Append(number);
				}
				output.Append(". ");
			}
		}

		ApplyChildren(node, scope, output);
		output.Append(NewLine);
	}

	/// <summary>
	/// Walks up to the nearest non-blank li ancestor and writes its position among non-blank li
	/// siblings: a third li with one blank li before it gives 2. If no such ancestor exists,
	/// nothing is written before ". ".
	/// </summary>
	private static void AppendAncestorItemNumber(HtmlAgilityPack.HtmlNode node, StringBuilder output)
	{
		for (HtmlAgilityPack.HtmlNode? ancestor = node.ParentNode; ancestor != null; ancestor = ancestor.ParentNode)
		{
			if (ancestor.NodeType != HtmlAgilityPack.HtmlNodeType.Element || ancestor.Name != "li" || IsBlank(ancestor))
			{
				continue;
			}

			int number = 1;
			for (HtmlAgilityPack.HtmlNode? sibling = ancestor.PreviousSibling; sibling != null; sibling = sibling.PreviousSibling)
			{
				if (sibling.NodeType == HtmlAgilityPack.HtmlNodeType.Element && sibling.Name == "li" && !IsBlank(sibling))
				{
					number++;
				}
			}
			output.Append(number);
			return;
		}
	}

	private static void Link(HtmlAgilityPack.HtmlNode node, Scope scope, StringBuilder output)
	{
		// The link text is flattened. If either the text or the href is blank, only the
		// neighbouring spaces are written and the text is dropped.
		SpaceBefore(node, output);

		string target = Attribute(node, "href");
		if (!IsBlank(node) && !IsBlank(target))
		{
			output.Append('[');
			AppendText(node, output);
			output.Append("](");
			// Whitespace inside the href is collapsed to single spaces, so "a  b" becomes "a b".
			AppendNormalized(target, output);
			output.Append(')');

			// A link wrapping a block element is followed by a blank line.
			if (!scope.InStructural && HasChild(node, "div", "p", "h1", "h2", "h3", "h4", "h5", "h6", "blockquote", "pre"))
			{
				output.Append(BlankLine);
			}
		}

		SpaceAfter(node, output);
	}

	private static void Pre(HtmlAgilityPack.HtmlNode node, StringBuilder output)
	{
		output.Append(BlankLine).Append("```");

		// The content comes from the first code child, while the language comes from the first
		// code child that has a class attribute.
		HtmlAgilityPack.HtmlNode? code = null;
		string? language = null;
		foreach (HtmlAgilityPack.HtmlNode child in node.ChildNodes)
		{
			if (child.NodeType != HtmlAgilityPack.HtmlNodeType.Element || child.Name != "code")
			{
				continue;
			}
			code ??= child;
			if (language == null)
			{
				var classAttribute = child.Attributes["class"];
				if (classAttribute != null)
				{
					// A class attribute with no value becomes empty, which ends the search and
					// gives a fence without a language.
					language = classAttribute.Value ?? string.Empty;
				}
			}
		}

		if (language != null)
		{
			// Prism classes name the language as well: "language-js", "language-py show-lines", "lang-json".
			AppendTranslated(CodeLanguage(language), output);
		}

		output.Append(NewLine);
		// A pre without a code child writes its own text raw.
		AppendRaw(code ?? node, output);
		output.Append(NewLine).Append("```").Append(BlankLine);
	}

	private static ReadOnlySpan<char> CodeLanguage(string className)
	{
		if (className.StartsWith("language-", StringComparison.Ordinal))
		{
			return className.AsSpan("language-".Length);
		}
		if (className.StartsWith("lang-", StringComparison.Ordinal))
		{
			return className.AsSpan("lang-".Length);
		}

		foreach (string prefix in new[] { "language-", "lang-" })
		{
			// For a class such as "hljs language-js extra", the prefix is found at its position
			// and the name ends at the next space, giving "js".
			int index = className.IndexOf(prefix, StringComparison.Ordinal);
			if (index < 0)
			{
				continue;
			}
			ReadOnlySpan<char> rest = className.AsSpan(index + prefix.Length);
			int space = rest.IndexOf(' ');
			return space < 0 ? rest : rest[..space];
		}
		// Without either prefix an empty span is returned, so the fence has no language.
		return default;
	}

	private static void Table(HtmlAgilityPack.HtmlNode node, Scope scope, StringBuilder output)
	{
		output.Append(BlankLine);
		if (!IsBlank(node))
		{
			List<HtmlAgilityPack.HtmlNode> rows = new List<HtmlAgilityPack.HtmlNode>();
			// Rows are gathered from every descendant tr in document order, which includes rows
			// under thead, tbody, tfoot and nested tables.
			CollectDescendants(node, "tr", rows);

			Scope inside = scope.Inside(node);
			HtmlAgilityPack.HtmlNode? first = rows.Count > 0 ? rows[0] : null;
			// The column count is taken from the first row's th and td cells only.
			if (first != null && HasChild(first, "th"))
			{
				Row(first, RowScope(first, node, inside), output);
				Separator(first, output, "---|");
				for (int index = 1; index < rows.Count; index++)
				{
					Row(rows[index], RowScope(rows[index], node, inside), output);
				}
			}
			else
			{
				// Without th cells a header row of empty cells is written, so the first data row
				// is not read as the header.
				Separator(first, output, "   |");
				Separator(first, output, "---|");
				foreach (HtmlAgilityPack.HtmlNode row in rows)
				{
					Row(row, RowScope(row, node, inside), output);
				}
			}
		}
		output.Append(BlankLine);
	}

	// The elements between the table and the row add to the row's scope.
	private static Scope RowScope(HtmlAgilityPack.HtmlNode row, HtmlAgilityPack.HtmlNode table, Scope insideTable)
	{
		// A row in a table nested inside an outer td picks up InCell from that td on its way up to
		// the table.
		Scope scope = insideTable;
		for (HtmlAgilityPack.HtmlNode? node = row.ParentNode; node != null && node != table; node = node.ParentNode)
		{
			scope = scope.Inside(node);
		}
		return scope;
	}

	private static void Separator(HtmlAgilityPack.HtmlNode? row, StringBuilder output, string cell)
	{
		// With no rows, the result is just "|" on its own line.
		output.Append('|');
		// The table may have no rows.
		if (row != null)
		{
			foreach (HtmlAgilityPack.HtmlNode node in row.ChildNodes)
			{
				if (node.NodeType == HtmlAgilityPack.HtmlNodeType.Element && (node.Name == "th" || node.Name == "td"))
				{
					output.Append(cell);
				}
			}
		}
		output.Append(NewLine);
	}

	private static void Row(HtmlAgilityPack.HtmlNode node, Scope scope, StringBuilder output)
	{
		output.Append('|');
		// Inside returns the scope unchanged for tr, so the cells get the row's scope; children
		// other than th and td are skipped.
		Scope inside = scope.Inside(node);
		foreach (HtmlAgilityPack.HtmlNode child in node.ChildNodes)
		{
			if (child.NodeType == HtmlAgilityPack.HtmlNodeType.Element && (child.Name == "th" || child.Name == "td"))
			{
				Cell(child, inside, output);
			}
		}
		output.Append(NewLine);
	}

	private static void Cell(HtmlAgilityPack.HtmlNode node, Scope scope, StringBuilder output)
	{
		output.Append(' ');
		// A blank cell still writes "  |", so the row keeps the same number of columns.
		if (IsBlank(node))
		{
			output.Append(' ');
		}
		else
		{
			ApplyChildren(node, scope, output);
		}
		output.Append(" |");
	}

	// Script and style contents count as text only within head, script or style.
	private static bool ShowsScripting(HtmlAgilityPack.HtmlNode node)
	{
		// Script and style contents count only when the node itself is head, script or style.
		return node.Name == "head" || node.Name == "script" || node.Name == "style";
	}

	private static bool IsBlank(HtmlAgilityPack.HtmlNode node)
	{
		// Comments do not count, and script and style count only through ShowsScripting.
		return !HasVisibleText(node, ShowsScripting(node));
	}

	private static bool IsBlank(string value)
	{
		// An empty string finds no non-whitespace character and so counts as blank.
		return value.AsSpan().IndexOfAnyExcept(XmlWhitespace) < 0;
	}

	private static bool HasVisibleText(HtmlAgilityPack.HtmlNode node, bool showScripting)
	{
		// Searches depth-first and stops at the first text with a non-whitespace character.
		foreach (HtmlAgilityPack.HtmlNode child in node.ChildNodes)
		{
			switch (child.NodeType)
			{
				case HtmlAgilityPack.HtmlNodeType.Text:
					if (((HtmlAgilityPack.HtmlTextNode)child).Text.AsSpan().IndexOfAnyExcept(XmlWhitespace) >= 0)
					{
						return true;
					}
					continue;
				case HtmlAgilityPack.HtmlNodeType.Element:
					if (!showScripting && child.Name is "script" or "style")
					{
						continue;
					}
					if (HasVisibleText(child, showScripting))
					{
						return true;
					}
					continue;
			}
		}
		return false;
	}

	// Text with whitespace collapsed, newlines read as plain spaces.
	private static void AppendText(HtmlAgilityPack.HtmlNode node, StringBuilder output)
	{
		// Start is the output length at the call, so no space is written before the first word.
		// The pending flag carries across child nodes, so children "a " and "b" become "a b", and
		// trailing whitespace is dropped.
		bool pending = false;
		int start = output.Length;
		AppendNormalizedTree(node, ShowsScripting(node), output, start, ref pending);
	}

	private static void AppendNormalizedTree(HtmlAgilityPack.HtmlNode node, bool showScripting, StringBuilder output, int start, ref bool pendingSpace)
	{
		foreach (HtmlAgilityPack.HtmlNode child in node.ChildNodes)
		{
			switch (child.NodeType)
			{
				case HtmlAgilityPack.HtmlNodeType.Text:
					AppendNormalizedRun(((HtmlAgilityPack.HtmlTextNode)child).Text, output, start, ref pendingSpace);
					continue;
				case HtmlAgilityPack.HtmlNodeType.Element:
					if (!showScripting && child.Name is "script" or "style")
					{
						continue;
					}
					AppendNormalizedTree(child, showScripting, output, start, ref pendingSpace);
					continue;
			}
		}
	}

	private static void AppendNormalized(string value, StringBuilder output)
	{
		bool pending = false;
		// Each call starts fresh, so a text node's leading whitespace is never written.
		AppendNormalizedRun(value, output, output.Length, ref pending);
	}

	private static void AppendNormalizedRun(string value, StringBuilder output, int start, ref bool pendingSpace)
	{
		// Tracing "  a\n b " into an empty output: the leading spaces set pending, "a" is written
		// without a space because nothing follows start yet, the break sets pending, and " b" is
		// written. The trailing space leaves pending true and gives "a b".
		ReadOnlySpan<char> run = value.AsSpan();
		while (!run.IsEmpty)
		{
			int end = run.IndexOfAny(XmlWhitespace);
			if (end != 0)
			{
				ReadOnlySpan<char> word = end < 0 ? run : run[..end];
				if (pendingSpace && output.Length > start)
				{
					output.Append(' ');
				}
				output.Append(word);
				pendingSpace = false;
				if (end < 0)
				{
					return;
				}
				run = run[end..];
			}

			int next = run.IndexOfAnyExcept(XmlWhitespace);
			pendingSpace = true;
			if (next < 0)
			{
				return;
			}
			run = run[next..];
		}
	}

	// Element text as written, with its line breaks translated to the output's newline.
	private static void AppendRaw(HtmlAgilityPack.HtmlNode node, StringBuilder output)
	{
		// Whitespace is kept as written, so code indentation survives.
		AppendRawTree(node, ShowsScripting(node), output);
	}

	private static void AppendRawTree(HtmlAgilityPack.HtmlNode node, bool showScripting, StringBuilder output)
	{
		foreach (HtmlAgilityPack.HtmlNode child in node.ChildNodes)
		{
			switch (child.NodeType)
			{
				case HtmlAgilityPack.HtmlNodeType.Text:
					AppendTranslated(((HtmlAgilityPack.HtmlTextNode)child).Text.AsSpan(), output);
					continue;
				case HtmlAgilityPack.HtmlNodeType.Element:
					if (!showScripting && child.Name is "script" or "style")
					{
						continue;
					}
					AppendRawTree(child, showScripting, output);
					continue;
			}
		}
	}

	private static void AppendTranslated(ReadOnlySpan<char> text, StringBuilder output)
	{
		while (!text.IsEmpty)
		{
			int end = text.IndexOfAny(LineBreakChars);
			if (end < 0)
			{
				output.Append(text);
				return;
			}
			output.Append(text[..end]).Append(NewLine);
			// "\r\n", a lone "\r" and a lone "\n" each become one newline: "a\r\nb\rc" gives three
			// lines.
			int skip = text[end] == '\r' && end + 1 < text.Length && text[end + 1] == '\n' ? 2 : 1;
			text = text[(end + skip)..];
		}
	}

	internal static string NormalizeSpace(string value)
	{
		// Starting at 0 drops leading and trailing whitespace: "  x   y " gives "x y".
		StringBuilder output = new StringBuilder(value.Length);
		bool pending = false;
		AppendNormalizedRun(value, output, 0, ref pending);
		return output.ToString();
	}

	// A space in the neighbouring text is kept next to inline markup.
	private static void SpaceBefore(HtmlAgilityPack.HtmlNode node, StringBuilder output)
	{
		// Skips element siblings back to the nearest text node. Only a literal space counts, not a
		// tab or newline, and if there is no text sibling nothing is written.
		for (HtmlAgilityPack.HtmlNode? sibling = node.PreviousSibling; sibling != null; sibling = sibling.PreviousSibling)
		{
			if (sibling.NodeType == HtmlAgilityPack.HtmlNodeType.Text)
			{
				if (((HtmlAgilityPack.HtmlTextNode)sibling).Text.EndsWith(' '))
				{
					output.Append(' ');
				}
				return;
			}
		}
	}

	private static void SpaceAfter(HtmlAgilityPack.HtmlNode node, StringBuilder output)
	{
		for (HtmlAgilityPack.HtmlNode? sibling = node.NextSibling; sibling != null; sibling = sibling.NextSibling)
		{
			if (sibling.NodeType == HtmlAgilityPack.HtmlNodeType.Text)
			{
				if (((HtmlAgilityPack.HtmlTextNode)sibling).Text.StartsWith(' '))
				{
					output.Append(' ');
				}
				return;
			}
		}
	}

	private static string Attribute(HtmlAgilityPack.HtmlNode node, string name)
	{
		// A missing attribute or a null value gives an empty string.
		return node.Attributes[name]?.Value ?? string.Empty;
	}

	private static string? ParentName(HtmlAgilityPack.HtmlNode node)
	{
		HtmlAgilityPack.HtmlNode? parent = node.ParentNode;
		// Null when there is no parent or the parent is not an element, such as the document node.
		return parent == null || parent.NodeType != HtmlAgilityPack.HtmlNodeType.Element ? null : parent.Name;
	}

	private static bool ParentIs(HtmlAgilityPack.HtmlNode node, string name)
	{
		return ParentName(node) == name;
	}

	private static bool HasPrecedingSibling(HtmlAgilityPack.HtmlNode node, string name)
	{
		for (HtmlAgilityPack.HtmlNode? sibling = node.PreviousSibling; sibling != null; sibling = sibling.PreviousSibling)
		{
			if (sibling.NodeType == HtmlAgilityPack.HtmlNodeType.Element && sibling.Name == name)
			{
				return true;
			}
		}
		return false;
	}

	private static bool HasChild(HtmlAgilityPack.HtmlNode node, params ReadOnlySpan<string> names)
	{
		// Checks direct children only, unlike HasDescendant.
		foreach (HtmlAgilityPack.HtmlNode child in node.ChildNodes)
		{
			if (child.NodeType == HtmlAgilityPack.HtmlNodeType.Element && names.Contains(child.Name))
			{
				return true;
			}
		}
		return false;
	}

	private static bool HasDescendant(HtmlAgilityPack.HtmlNode node, string name)
	{
		foreach (HtmlAgilityPack.HtmlNode child in node.ChildNodes)
		{
			if (child.NodeType == HtmlAgilityPack.HtmlNodeType.Element && (child.Name == name || HasDescendant(child, name)))
			{
				return true;
			}
		}
		return false;
	}

	private static void CollectDescendants(HtmlAgilityPack.HtmlNode node, string name, List<HtmlAgilityPack.HtmlNode> found)
	{
		// Descent continues below each match, so a tr in a nested table is also collected, after
		// its enclosing row.
		foreach (HtmlAgilityPack.HtmlNode child in node.ChildNodes)
		{
			if (child.NodeType == HtmlAgilityPack.HtmlNodeType.Element)
			{
				if (child.Name == name)
				{
					found.Add(child);
				}
				CollectDescendants(child, name, found);
			}
		}
	}

	// The structural context of the markup currently being rendered.
	private readonly record struct Scope(int ListItems, bool InStructural, bool InTable, bool InCell)
	{
		/// <summary>
		/// ListItems only ever rises and InStructural is only ever set to true, so both hold for
		/// every descendant; being a record struct, with creates a copy and leaves the caller's
		/// scope unchanged.
		/// </summary>
		public Scope Inside(HtmlAgilityPack.HtmlNode element)
		{
			switch (element.Name)
			{
				case "li":
					return this with { ListItems = ListItems + 1, InStructural = true };
				case "td":
					return this with { InStructural = true, InCell = true };
				case "th" or "dd":
					return this with { InStructural = true };
				case "table":
					return this with { InTable = true };
				default:
					return this;
			}
		}

		/// <summary>
		/// The root context: no list depth and no structural, table or cell context.
		/// </summary>
		public static readonly Scope Top = new Scope(0, false, false, false);
	}
}
