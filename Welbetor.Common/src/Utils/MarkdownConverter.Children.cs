namespace Welbetor.Utils;

public partial class MarkdownConverter
{
	// Renders each child in turn, telling it whether a list or table comes straight after it,
	// whitespace-only text and comments between them not counting.
	private static void ApplyChildren(HtmlAgilityPack.HtmlNode node, Scope scope, System.Text.StringBuilder output)
	{
		foreach (HtmlAgilityPack.HtmlNode child in node.ChildNodes)
		{
			Apply(child, scope, Following(child), output);
		}
	}

	private static byte Following(HtmlAgilityPack.HtmlNode node)
	{
		for (HtmlAgilityPack.HtmlNode? sibling = node.NextSibling; sibling != null; sibling = sibling.NextSibling)
		{
			if (sibling.NodeType == HtmlAgilityPack.HtmlNodeType.Comment
				|| (sibling.NodeType == HtmlAgilityPack.HtmlNodeType.Text && IsBlank(((HtmlAgilityPack.HtmlTextNode)sibling).Text)))
			{
				continue;
			}

			return sibling.NodeType != HtmlAgilityPack.HtmlNodeType.Element ? (byte)0 : sibling.Name switch
			{
				"ul" => UlAfter,
				"ol" => OlAfter,
				"table" => TableAfter,
				_ => (byte)0
			};
		}
		return 0;
	}
}
