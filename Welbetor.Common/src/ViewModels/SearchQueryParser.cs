/*
 * Turns a user-written search query into a flat list of SearchQueryPartial filters. Parse builds a
 * small syntax tree by recursive descent over a Parlot Scanner: OR binds loosest, then explicit or
 * implicit AND, then NOT, then parentheses, field expressions and bare values. Flatten then walks
 * that tree left to right and emits partials. Each partial carries the SearchBoolean that joins it
 * to the previous one, and group counters mark parenthesised runs. Field names are resolved
 * through static sets into a field, type, operator and normalized value, and any failure collapses
 * the whole result into one Unparseable partial.
 */
using System.Globalization;
using Parlot;
using Parlot.Fluent;
using Parsers = Parlot.Fluent.Parsers;
using StringBuilder = System.Text.StringBuilder;
using Regex = System.Text.RegularExpressions.Regex;
using RegexOptions = System.Text.RegularExpressions.RegexOptions;

namespace Welbetor.ViewModels;

public partial class SearchQueryParser
{
    //string parsing base
    static readonly Parser<TextSpan> quotedStringParser = Parsers.Terms.String(StringLiteralQuotes.Double);
	/// <summary>
	/// Matches a run of at least one letter, digit or one of _ - . / + *. Colons, quotes,
	/// parentheses and whitespace are not in the set, so a term stops before them. That is how
	/// "size:&gt;10" splits into the name "size" and the rest.
	/// </summary>
	static readonly Parser<TextSpan> termParser = Parsers.Terms.Pattern(c => (char.IsLetterOrDigit(c) || c == '_' || c == '-' || c == '.' || c == '/' || c == '+' || c == '*'), 1);

    // Valid field set
    static readonly HashSet<string> validFields = new([.. new List<string>
    {
        "headers", "title", "name", "url", "href", "qhref", "content", "norobots",
        "status", "size", "time", "to", "from", "assets", "links", "redirect",
        "type", "id"
    }, .. Auxiliary.Fields.QueryKeys], StringComparer.OrdinalIgnoreCase);

    // Fields that accept URL-like values containing ':' (e.g. url:https://example.org).
    static readonly HashSet<string> urlLikeFields = new(StringComparer.OrdinalIgnoreCase)
    {
        "url", "href", "from", "to"
    };

    // Fields addressable by numeric comparator operators (>, <, >=, <=, !=, <>).
    static readonly HashSet<string> comparatorFields = new([.. new List<string>
    {
        "status", "size", "time", "id"
    }, .. Auxiliary.Fields.ComparatorKeys], StringComparer.OrdinalIgnoreCase);

    // Comparator operators recognized after a field name, ordered longest-first.
    static readonly string[] comparatorOps = [">=", "<=", "!=", "<>", ">", "<", "="];

    /// <summary>
    /// Detects the MatchNothing sentinel. Blank input yields an empty list instead, so callers can
    /// tell a failed parse from no query at all.
    /// </summary>
    public static bool IsUnreadable(List<SearchQueryPartial> partials)
    => partials.Any(partial => partial.Field == SearchField.Unparseable);

    /// <summary>
    /// Used by ProcessSearchValue to collapse runs of two or more stars, so "a**b" becomes "a*b".
    /// </summary>
    static readonly Regex multiStarRegex = new(@"[\*]{2,}", RegexOptions.Compiled);
    /// <summary>
    /// Used by PeekKeywordOrFieldPrefix to end a URL phrase before a boolean keyword.
    /// </summary>
    static readonly string[] keywordTokens = ["AND", "OR", "NOT"];
    /// <summary>
    /// Squashes whitespace runs to one space in ProcessExplodedValue, both before and after the
    /// spacing steps.
    /// </summary>
    static readonly Regex whitespaceCollapseRegex = new(@"\s+", RegexOptions.Compiled);

    #region Parsing
    /// <summary>
    /// unknownFields, when given, collects the lowercased names of field prefixes that are not in
    /// validFields. reading, when given, receives the consumed and leftover text plus any signed
    /// terms.
    /// </summary>
    public List<SearchQueryPartial> Parse(string queryString, List<string> unknownFields = null, Reading reading = null)
    {
        // Blank input returns an empty list, not the Unparseable sentinel.
        if (string.IsNullOrWhiteSpace(queryString))
            return [];

        try
        {
            // QueryParseContext carries the Reading, so NoteSignedTerm can reach it through the
            // plain ParseContext parameter.
            var context = new QueryParseContext(new Scanner(queryString), reading);
            // Parsing may stop before the end of the text, and leftover text is not an error. For
            // "title:a )" the node is title:a, and the ")" stays unconsumed.
            SearchNode node = ParseOrExpression(context);

            if (reading != null)
            {
                // Whitespace is skipped first, so the split point lands at the next unread token.
                context.Scanner.SkipWhiteSpaceOrNewLine();
                int readEnd = context.Scanner.Cursor.Offset;
                reading.Read = queryString[..readEnd].Trim();
                reading.Unread = queryString[readEnd..].Trim();
            }

            // Null comes back when not even one primary parses, e.g. the query "OR" or a lone
            // trailing "NOT". The whole query then admits nothing.
            if (node == null)
                return MatchNothing();

            // Ids are handed out in emission order starting at 0, shared across all partials of
            // this parse.
            int nextId = 0;
            List<SearchQueryPartial> result = [];
            // The first partial gets SearchBoolean.None because nothing precedes it.
            Flatten(node, result, SearchBoolean.None, ref nextId, unknownFields);

            return result.Count > 0 ? result : MatchNothing();
        }
        catch
        {
            // Every exception lands here, including UnreadableQueryException from field
            // resolution, so one bad field makes the entire query unparseable.
            return MatchNothing();
        }
    }

	/// <summary>
	/// Fail-safe result: a query that admits nothing. When parsing fails
	/// (or nothing parses), the filter is replaced by the Unparseable
	/// sentinel (id 0).
	/// </summary>
	/// <returns>Exactly one Unparseable filter.</returns>
	static List<SearchQueryPartial> MatchNothing()
		=> [new(0, SearchField.Unparseable, SearchFieldType.Numeric, SearchOperator.Equals, SearchBoolean.None, "0")];

	#endregion
	#region Expression parser

	// OrExpression := AndExpression ('OR' AndExpression)*
	static SearchNode ParseOrExpression(ParseContext ctx)
    {
        // Builds a left-leaning tree: "a OR b OR c" becomes ((a OR b) OR c).
        var left = ParseAndExpression(ctx);
        if (left == null)
            return null;

        while (TryKeyword(ctx, "OR"))
        {
            var right = ParseAndExpression(ctx);
            // For a trailing "a OR" the keyword has been consumed but there is no right side, so
            // only the left tree is kept.
            if (right == null)
                break;
            left = new BinaryOpNode(left, "OR", right);
        }

        return left;
    }

    // AndExpression := NotExpression ('AND'? NotExpression)*
    // Implicit adjacency implies AND (Google-like).
    static SearchNode ParseAndExpression(ParseContext ctx)
    {
        // Either an explicit AND or a following expression joins the next NOT-expression with AND,
        // left-associatively.
        var left = ParseNotExpression(ctx);
        if (left == null)
            return null;

        while (true)
        {
            if (TryKeyword(ctx, "AND"))
            {
                var right = ParseNotExpression(ctx);
                // For a trailing "AND" with nothing after it, the keyword stays consumed and the
                // chain ends.
                if (right == null)
                    break;
                left = new BinaryOpNode(left, "AND", right);
                continue;
            }

            // The implicit-AND path runs only when CanStartExpression sees something other than
            // end, ')' or a standalone OR. Bare words never reach here as separate operands,
            // because TryParseValue already joined them into one phrase.
            if (!CanStartExpression(ctx))
                break;

            // ParseNotExpression may skip whitespace or read a keyword before failing. Restoring
            // the position keeps that text available to the caller and to Reading.
            var savedPosition = ctx.Scanner.Cursor.Position;
            var right2 = ParseNotExpression(ctx);
            if (right2 == null)
            {
                ctx.Scanner.Cursor.ResetPosition(ref savedPosition);
                break;
            }
            left = new BinaryOpNode(left, "AND", right2);
        }

        return left;
    }

    // NotExpression := UnaryNot ('NOT' NotExpression)?
    // This allows:
    //   headers:a NOT name:b         -> headers:a NOT name:b
    static SearchNode ParseNotExpression(ParseContext ctx)
    {
        // The right side recurses, so "a NOT b NOT c" groups as a NOT (b NOT c). Flatten later
        // emits the right side as an AND-NOT.
        var left = ParseUnary(ctx);
        if (left == null)
            return null;

        if (TryKeyword(ctx, "NOT"))
        {
            var right = ParseNotExpression(ctx);
            // If nothing follows the NOT, the keyword stays consumed and only the left operand is
            // returned.
            if (right != null)
                return new BinaryOpNode(left, "NOT", right);
        }

        return left;
    }

    // UnaryNot := 'NOT'? Primary
    static SearchNode ParseUnary(ParseContext ctx)
    {
        // A prefix NOT binds to one primary only, so "NOT title:a title:b" parses as (NOT title:a)
        // AND title:b.
        if (TryKeyword(ctx, "NOT"))
        {
            var operand = ParsePrimary(ctx);
            // A NOT followed by nothing yields null. At the top level that makes Parse return
            // MatchNothing.
            if (operand == null)
                return null;

            return new UnaryNotNode(operand);
        }

        return ParsePrimary(ctx);
    }

    // Primary := '(' OrExpression ')' | FieldExpression | Value
    static SearchNode ParsePrimary(ParseContext ctx)
    {
        // Returns null at the end of input, which ends every enclosing loop.
        ctx.Scanner.SkipWhiteSpaceOrNewLine();
        if (ctx.Scanner.Cursor.Eof)
            return null;

        if (ctx.Scanner.ReadChar('('))
        {
            var inner = ParseOrExpression(ctx);
            ctx.Scanner.SkipWhiteSpaceOrNewLine();
            // The result of ReadChar is not checked, so "(title:a" still parses as if closed.
            ctx.Scanner.ReadChar(')');
            // Only binary contents are wrapped. "(a)" is just a, so no group markers are produced
            // for a single operand.
            return inner is BinaryOpNode ? new GroupNode(inner) : inner;
        }

        // url:, href:, from:, to: take an explicit URL phrase which may contain
        // ':' and '/' characters. A generic parser would split such a value
        // into a field node plus trailing text, so these fields get a dedicated
        // path that reads the whole phrase as the value.
        var urlField = TryParseUrlField(ctx);
        // URL fields are tried first. The generic field path would stop a value at ':' and split
        // it.
        if (urlField != null)
            return urlField;

        // Next comes a field such as name:value, then a bare value as the last resort.
        var field = TryParseFieldExpression(ctx);
        if (field != null)
            return field;

        return TryParseValue(ctx, isBare: true);
    }

    // Records terms prefixed with '+' or '-' on the reading, when one is attached.
    static void NoteSignedTerm(ParseContext ctx, string term)
    {
        // Records "+foo" or "-bar", but not a lone "-" or "+-x", because the second character must
        // be a letter or digit. Nothing is recorded unless the context carries a Reading.
        if (term.Length > 1
            && (term[0] is '+' or '-')
            && char.IsLetterOrDigit(term[1])
            && ctx is QueryParseContext { Reading: { } reading })
        {
            reading.SignedTerms.Add(term);
        }
    }

    /// <summary>
    /// The keyword must end at the end of input or at a character that is not a letter or digit, so
    /// "ORANGE" is not OR. Whitespace skipped before a failed match is also undone.
    /// </summary>
    static bool TryKeyword(ParseContext ctx, string keyword)
    {
        var saved = ctx.Scanner.Cursor.Position;
        ctx.Scanner.SkipWhiteSpaceOrNewLine();

        if (ctx.Scanner.ReadText(keyword, StringComparison.OrdinalIgnoreCase)
            && (ctx.Scanner.Cursor.Eof || !char.IsLetterOrDigit(ctx.Scanner.Cursor.Current)))
        {
            return true;
        }

        ctx.Scanner.Cursor.ResetPosition(ref saved);
        return false;
    }

    /// <summary>
    /// A pure peek: the position is always restored.
    /// </summary>
    static bool CanStartExpression(ParseContext ctx)
    {
        var saved = ctx.Scanner.Cursor.Position;
        ctx.Scanner.SkipWhiteSpaceOrNewLine();

        bool result = false;
        // A ')' ends an implicit-AND chain so the enclosing group can close.
        if (!ctx.Scanner.Cursor.Eof && ctx.Scanner.Cursor.Current != ')')
        {
            // A standalone OR is left to ParseOrExpression, but "ORDER" still starts an expression
            // because a letter follows the two characters.
            if (!ctx.Scanner.ReadText("OR", StringComparison.OrdinalIgnoreCase)
                || (!ctx.Scanner.Cursor.Eof && char.IsLetterOrDigit(ctx.Scanner.Cursor.Current)))
            {
                result = true;
            }
        }

        ctx.Scanner.Cursor.ResetPosition(ref saved);
        return result;
    }

    // Parses a URL-categorised field node, e.g. url:https://example.org/ or
    // href:/path. The value is read as a phrase of whitespace-separated
    // tokens which may contain ':' and '/', ending at '(' or ')' or before
    // a keyword or field prefix. Returns null without consuming input when
    // not applicable.
    static SearchNode TryParseUrlField(ParseContext ctx)
    {
        // Each candidate name restarts from the saved position, so failed attempts leave no trace.
        var saved = ctx.Scanner.Cursor.Position;

        foreach (string urlField in urlLikeFields)
        {
            ctx.Scanner.Cursor.ResetPosition(ref saved);
            ctx.Scanner.SkipWhiteSpaceOrNewLine();

            // The name must end at a character that is not a letter or digit, so "urls:x" does not
            // match "url".
            if (!ctx.Scanner.ReadText(urlField, StringComparison.OrdinalIgnoreCase)
                || (!ctx.Scanner.Cursor.Eof && char.IsLetterOrDigit(ctx.Scanner.Cursor.Current)))
            {
                continue;
            }

            // Unlike TryParseFieldExpression, whitespace is allowed between the name and the
            // colon, as in "url : x".
            ctx.Scanner.SkipWhiteSpaceOrNewLine();
            if (!ctx.Scanner.ReadChar(':'))
                continue;

            ctx.Scanner.SkipWhiteSpaceOrNewLine();
            // A comparator is read here too, but BuildFieldPartials throws for any comparator
            // other than "=" on these fields, because none of them is in comparatorFields. So
            // "url:>x" makes the query unreadable.
            string comparator = TryReadComparator(ctx) ?? "=";
            string rawValue = ReadUrlPhraseValue(ctx);
            // With no phrase, e.g. "url:" at the end or before '(', the next candidate is tried.
            // Failing all of them, the position is reset for the generic field path.
            if (rawValue != null)
                return new FieldNode(urlField, rawValue, false, comparator);
        }

        ctx.Scanner.Cursor.ResetPosition(ref saved);
        return null;
    }

    // Reads a URL-aware phrase of space-separated tokens. Stops at whitespace
    // followed by keyword or field prefix, or at ( and ). Returns the joined
    // phrase, or null when no token is available at the cursor.
    static string ReadUrlPhraseValue(ParseContext ctx)
    {
        StringBuilder builder = null;

        while (true)
        {
            var savedPosition = ctx.Scanner.Cursor.Position;
            ctx.Scanner.SkipWhiteSpaceOrNewLine();
            if (ctx.Scanner.Cursor.Eof)
                break;

            char current = ctx.Scanner.Cursor.Current;
            // Parentheses end the phrase and are left unread, so they can close or open a group.
            if (current == '(' || current == ')')
            {
                ctx.Scanner.Cursor.ResetPosition(ref savedPosition);
                break;
            }

            // Only keywords and known field names end the phrase. With "url:a foo:b" the phrase is
            // "a foo:b".
            if (PeekKeywordOrFieldPrefix(ctx))
            {
                ctx.Scanner.Cursor.ResetPosition(ref savedPosition);
                break;
            }

            int tokenStart = ctx.Scanner.Cursor.Offset;
            // A token ends only at whitespace or a parenthesis, so ':', '/' and quotes stay inside
            // it unchanged.
            while (!ctx.Scanner.Cursor.Eof && !char.IsWhiteSpace(ctx.Scanner.Cursor.Current) && ctx.Scanner.Cursor.Current != '(' && ctx.Scanner.Cursor.Current != ')')
                ctx.Scanner.Cursor.Advance();

            int tokenEnd = ctx.Scanner.Cursor.Offset;
			// A token of length zero cannot occur after the checks above, but the loop stops on
			// one anyway.
			if (tokenEnd <= tokenStart)
                break;

            // The token is sliced straight from the scanner's buffer, so it is the exact text
            // typed.
            string token = ctx.Scanner.Buffer[tokenStart..tokenEnd];

            if (builder == null)
                builder = new StringBuilder(token);
            else
                builder.Append(' ').Append(token);
        }

        // Null tells TryParseUrlField that this candidate produced no value.
        return builder?.ToString();
    }

    // True when the upcoming tokens would be interpreted as an operator
    // keyword or the start of a field expression in a broader parse.
    static bool PeekKeywordOrFieldPrefix(ParseContext ctx)
    {
        var saved = ctx.Scanner.Cursor.Position;
        bool isBoundary = false;

        foreach (string keyword in keywordTokens)
        {
            // A keyword counts only if followed by the end of input or a character that is not a
            // letter or digit. Otherwise the scanner is restored and the next keyword is tried.
            if (ctx.Scanner.ReadText(keyword, StringComparison.OrdinalIgnoreCase))
            {
                bool boundary = ctx.Scanner.Cursor.Eof || !char.IsLetterOrDigit(ctx.Scanner.Cursor.Current);
                ctx.Scanner.Cursor.ResetPosition(ref saved);
                if (boundary)
                    return true;
            }
            else
            {
                ctx.Scanner.Cursor.ResetPosition(ref saved);
            }
        }

        ParseResult<TextSpan> token = default;
        // A term directly followed by ':' whose name is in validFields marks the start of a new
        // field expression.
        if (termParser.Parse(ctx, ref token) && !ctx.Scanner.Cursor.Eof && ctx.Scanner.Cursor.Current == ':'
            && validFields.Contains(token.Value.ToString()))
        {
            isBoundary = true;
        }

        ctx.Scanner.Cursor.ResetPosition(ref saved);
        return isBoundary;
    }

    // Reads a comparator operator (>, >=, <, <=, !=, <>, =) if present,
    // ordered longest-first so that e.g. '>=' is not matched as '>'.
    static string TryReadComparator(ParseContext ctx)
    {
        // Order matters. "<>5" must match "<>" before "<", which would leave ">5" as the value.
        // Null means none was found, and callers then default to "=".
        foreach (string comparator in comparatorOps)
        {
            if (ctx.Scanner.ReadText(comparator))
                return comparator;
        }
        return null;
    }

    // Parses FieldName ':' Value, returning null on failure and resetting position
    static SearchNode TryParseFieldExpression(ParseContext ctx)
    {
        // The name may be any term, known or not. Unknown names are handled later during
        // resolution.
        var saved = ctx.Scanner.Cursor.Position;

        ParseResult<TextSpan> fieldToken = default;
        if (!termParser.Parse(ctx, ref fieldToken))
        {
            ctx.Scanner.Cursor.ResetPosition(ref saved);
            return null;
        }

        string name = fieldToken.Value.ToString();
        // Stops "AND:x" from being read as a field.
        if (IsKeyword(name))
        {
            ctx.Scanner.Cursor.ResetPosition(ref saved);
            return null;
        }

        // The colon must follow the name directly. "title :x" is not a field expression.
        if (!ctx.Scanner.ReadChar(':'))
        {
            ctx.Scanner.Cursor.ResetPosition(ref saved);
            return null;
        }

        ctx.Scanner.SkipWhiteSpaceOrNewLine();
        string comparator = TryReadComparator(ctx) ?? "=";

        // The value may be a quoted string or a run of terms, so "title:foo bar" gives the value
        // "foo bar".
        if (TryParseValue(ctx) is ValueNode value)
        {
            // Records a signed field name such as "-title:" as its prefixed form, with the colon
            // included.
            NoteSignedTerm(ctx, name + ":");
            return new FieldNode(name, value.Text, value.IsQuoted, comparator);
        }

        // For "title:" with no value everything is undone. The bare-value path then stops at the
        // ':' too.
        ctx.Scanner.Cursor.ResetPosition(ref saved);
        return null;
    }

    // Value := QuotedString | Term (Term)*   (greedy adjacency; limited by lookahead)
    static SearchNode TryParseValue(ParseContext ctx, bool isBare = false)
    {
        // A double-quoted string is taken whole as one quoted, never-wildcard value.
        ParseResult<TextSpan> quoted = default;
        if (quotedStringParser.Parse(ctx, ref quoted))
            return new ValueNode(quoted.Value.ToString(), IsQuoted: true, IsWildcard: false);

        StringBuilder sb = null;
        int termCount = 0;

        // Adjacent terms are joined greedily, so "foo bar baz" is one ValueNode and not three
        // AND-ed values.
        while (true)
        {
            var saved = ctx.Scanner.Cursor.Position;

            ParseResult<TextSpan> term = default;
            if (!termParser.Parse(ctx, ref term))
            {
                ctx.Scanner.Cursor.ResetPosition(ref saved);
                break;
            }

            string text = term.Value.ToString();
            // Keywords end the value so the expression parsers can act on them.
            if (IsKeyword(text))
            {
                ctx.Scanner.Cursor.ResetPosition(ref saved);
                break;
            }

            // A term followed by ':' is the start of a field expression. The value stops before
            // it, so "foo title:x" gives "foo" and then a field.
            if (!ctx.Scanner.Cursor.Eof && ctx.Scanner.Cursor.Current == ':')
            {
                ctx.Scanner.Cursor.ResetPosition(ref saved);
                break;
            }

            // Every term of a bare value is checked for a sign, but the first term of a field
            // value is not. "title:-x" records nothing, while "title:x -y" records "-y".
            if (isBare || termCount > 0)
                NoteSignedTerm(ctx, text);

            if (sb == null)
                sb = new StringBuilder(text);
            else
                sb.Append(' ').Append(text);

            termCount++;
        }

        if (sb == null)
            return null;

        string combined = sb.ToString();
        // Several joined terms are treated as a phrase. Any '*' in the combined text marks a
        // wildcard.
        return new ValueNode(combined, IsQuoted: termCount > 1, IsWildcard: combined.Contains('*'));
    }

    /// <summary>
    /// Case-insensitive, so "and" and "Or" are keywords too.
    /// </summary>
    static bool IsKeyword(string text)
        => text.Equals("AND", StringComparison.OrdinalIgnoreCase)
        || text.Equals("OR", StringComparison.OrdinalIgnoreCase)
        || text.Equals("NOT", StringComparison.OrdinalIgnoreCase);

    #endregion
    #region AST to partials

    /// <summary>
    /// Emits partials in left-to-right order. Each leaf takes the boolean passed down to it, so the
    /// first partial of a subtree carries the connector of the whole subtree. Example: "title:a OR
    /// title:b content:c" parses as a OR (b AND c) and emits a(None), b(Or), c(And).
    /// </summary>
    static void Flatten(SearchNode node, List<SearchQueryPartial> result, SearchBoolean boolean, ref int nextId, List<string> unknownFields)
    {
        switch (node)
        {
            case BinaryOpNode binary:
                Flatten(binary.Left, result, boolean, ref nextId, unknownFields);

                // "a NOT b" is emitted as a followed by b negated under an AND, which gives b the
                // Not boolean.
                if (binary.Op == "NOT")
                {
                    Flatten(new UnaryNotNode(binary.Right), result, SearchBoolean.And, ref nextId, unknownFields);
                    return;
                }

                var childBoolean = binary.Op == "OR" ? SearchBoolean.Or : SearchBoolean.And;
                Flatten(binary.Right, result, childBoolean, ref nextId, unknownFields);
                return;

            case GroupNode group:
                // The index is taken before the inner run, so MarkGroup can span exactly the
                // partials that the group produced.
                int groupStart = result.Count;
                Flatten(group.Inner, result, boolean, ref nextId, unknownFields);
                MarkGroup(result, groupStart);
                return;

            case UnaryNotNode not:
                // A negated leaf keeps its OR relation: under Or or OrNot it becomes OrNot,
                // otherwise Not.
                if (not.Operand is ValueNode or FieldNode)
                {
                    var effective = boolean is SearchBoolean.Or or SearchBoolean.OrNot
                        ? SearchBoolean.OrNot
                        : SearchBoolean.Not;
                    Flatten(not.Operand, result, effective, ref nextId, unknownFields);
                }
                else
                {
                    // Negate groups/binary by restructuring: NOT(a OR b) == NOT a AND NOT b, etc.
                    var demorganNode = Negate(not.Operand);
                    // Example: NOT (title:a OR title:b) becomes a group of (NOT a) AND (NOT b),
                    // emitted as a(Not) and b(Not) with group markers.
                    Flatten(demorganNode, result, boolean, ref nextId, unknownFields);
                }
                return;

            case ValueNode value:
                BuildValuePartials(value, boolean, result, ref nextId);
                return;

            case FieldNode field:
                BuildFieldPartials(field, boolean, result, ref nextId, unknownFields);
                return;
        }
    }

    /// <summary>
    /// Removes negation from compound nodes so that only leaves end up negated. A group is
    /// unwrapped, and a double negation cancels.
    /// </summary>
    static SearchNode Negate(SearchNode node) => node switch
    {
        GroupNode g => Negate(g.Inner),
        UnaryNotNode not => not.Operand,

        // De Morgan: NOT (a OR b) == (NOT a) AND (NOT b); NOT (a AND b) == (NOT a) OR (NOT b)
        BinaryOpNode { Op: "OR" } or_ => new GroupNode(new BinaryOpNode(Negate(or_.Left), "AND", Negate(or_.Right))),
        BinaryOpNode { Op: "AND" } and_ => new GroupNode(new BinaryOpNode(Negate(and_.Left), "OR", Negate(and_.Right))),
        BinaryOpNode binary => new GroupNode(new BinaryOpNode(Negate(binary.Left), "OR", binary.Right is BinaryOpNode ? new GroupNode(binary.Right) : binary.Right)),

        _ => new UnaryNotNode(node)
    };

    static void MarkGroup(List<SearchQueryPartial> result, int start)
    {
        // No need to mark groups with just one, or least, or zero meaningful elements, just multiple.
        if ((result.Count - start) >= 2)
        {
            // The counters are incremented, not set, so nested groups that start or end on the
            // same partial stack up.
            result[start].GroupsOpen++;
            result[^1].GroupsClose++;
        }
    }

    static void BuildValuePartials(ValueNode vn, SearchBoolean boolean, List<SearchQueryPartial> result, ref int nextId)
    {
        // A bare value always searches Fulltext. The original text, not the processed one, feeds
        // the entity alternative below.
        string processed = ProcessSearchValue(vn.Text, vn.IsQuoted, vn.IsWildcard, SearchField.Fulltext);
        int groupStart = result.Count;
        var partial = new SearchQueryPartial(nextId++, SearchField.Fulltext, SearchFieldType.Search, SearchOperator.Match, boolean, processed);
        result.Add(partial);
        AddEntityAlternatives(result, vn.Text, SearchField.Fulltext, boolean, ref nextId);
        // Marks a group only if an entity alternative was added, so the alternative binds to its
        // original.
        MarkGroup(result, groupStart);
    }

    static void BuildFieldPartials(FieldNode fn, SearchBoolean boolean, List<SearchQueryPartial> result, ref int nextId, List<string> unknownFields)
    {
        // All set lookups and the switch below use this lowercased name.
        string lower = fn.Name.ToLower();
        // Runs before field resolution, so "title:>x" or "url:<x" throws and Parse returns
        // MatchNothing.
        if (fn.Comparator != "=" && !comparatorFields.Contains(lower))
            throw new UnreadableQueryException();

        // Resolve field → (field, type, operator, processedValue)
        SearchField field;
        SearchFieldType fieldType;
        SearchOperator op;
        string processedValue;

        // An unknown field name is listed and then dropped: only its value is searched as
        // Fulltext, and no entity alternative is added.
        if (!validFields.Contains(lower))
        {
            unknownFields?.Add(lower);
			string processed = ProcessSearchValue(fn.RawValue, fn.IsQuoted, fn.RawValue.Contains('*'), SearchField.Fulltext);
			result.Add(new SearchQueryPartial(nextId++, SearchField.Fulltext, SearchFieldType.Search, SearchOperator.Match, boolean, processed));
			return;
		}

        // A quoted value is never a wildcard, even if it contains '*'.
        bool wildcard = !fn.IsQuoted && fn.RawValue.Contains('*');

        switch (lower)
        {
            case "headers":
                field = SearchField.Headers;
                fieldType = SearchFieldType.Search;
                op = SearchOperator.Match;
                processedValue = ProcessSearchValue(fn.RawValue, fn.IsQuoted, wildcard, field);
                break;

            case "title":
            case "name":
                field = SearchField.NameExploded;
                fieldType = SearchFieldType.Search;
                op = SearchOperator.Match;
                // Title and name share the exploded-name handling. url and href below use the path
                // form.
                processedValue = ProcessExplodedValue(fn.RawValue, isName: true);
                break;

            case "url":
            case "href":
                field = SearchField.HrefExploded;
                fieldType = SearchFieldType.Search;
                op = SearchOperator.Match;
                processedValue = ProcessExplodedValue(fn.RawValue, isName: false);
                break;

            case "qhref":
                field = SearchField.QHref;
                fieldType = SearchFieldType.Field;
                op = SearchOperator.In;
                // The raw value is passed through with the In operator.
                processedValue = fn.RawValue;
                break;

            case "content":
                field = SearchField.Content;
                fieldType = SearchFieldType.Search;
                op = SearchOperator.Match;
                processedValue = ProcessSearchValue(fn.RawValue, fn.IsQuoted, wildcard, field);
                break;

            case "norobots":
                field = SearchField.NoRobots;
                fieldType = SearchFieldType.Numeric;
                op = SearchOperator.Equals;
                // Only "1" or "true" (any case) give "1". Anything else, e.g. "yes", gives "0".
                processedValue = ResolveBoolean(fn.RawValue);
                break;

            case "redirect":
                field = SearchField.Redirect;
                fieldType = SearchFieldType.Numeric;
                op = SearchOperator.Equals;
                processedValue = ResolveBoolean(fn.RawValue);
                break;

            case "status":
                field = SearchField.Status;
                fieldType = SearchFieldType.Numeric;
                // The comparator was already accepted by the comparatorFields check, so here it
                // only selects the operator.
                op = ResolveNumericOperator(fn.Comparator);
                processedValue = fn.RawValue;
                break;

            case "size":
                field = SearchField.Size;
                fieldType = SearchFieldType.Numeric;
                op = ResolveNumericOperator(fn.Comparator);
                processedValue = fn.RawValue;
                break;

            case "time":
                field = SearchField.Time;
                fieldType = SearchFieldType.Numeric;
                op = ResolveNumericOperator(fn.Comparator);
                processedValue = fn.RawValue;
                break;

            case "to":
                field = SearchField.LinkedTo;
                fieldType = SearchFieldType.Search;
                op = SearchOperator.Match;
                processedValue = ProcessSearchValue(fn.RawValue, fn.IsQuoted, wildcard, field);
                break;

            case "from":
                field = SearchField.LinkedFrom;
                fieldType = SearchFieldType.Search;
                op = SearchOperator.Match;
                processedValue = ProcessSearchValue(fn.RawValue, fn.IsQuoted, wildcard, field);
                break;

            case "type":
				// An unknown type label makes the whole query unreadable. A known one is stored as
				// its numeric enum value.
				if (!Welbetor.Models.Resource.TryGetResourceTypeFromLabel(fn.RawValue, out var resourceType))
					throw new UnreadableQueryException();
				field = SearchField.Type;
				fieldType = SearchFieldType.Numeric;
				op = SearchOperator.Equals;
				processedValue = ((int)resourceType).ToString(CultureInfo.InvariantCulture);
				break;

            case "id":
                // NumberStyles.None accepts digits only, with no sign or spaces, and values above
                // int.MaxValue are rejected. Re-formatting turns "007" into "7".
                if (!uint.TryParse(fn.RawValue, NumberStyles.None, CultureInfo.InvariantCulture, out uint parsedId)
                    || parsedId > int.MaxValue)
                    throw new UnreadableQueryException();
                field = SearchField.Id;
                fieldType = SearchFieldType.Numeric;
                op = ResolveNumericOperator(fn.Comparator);
                processedValue = parsedId.ToString(CultureInfo.InvariantCulture);
                break;

            case "assets":
                field = SearchField.AssetsHealth;
                fieldType = SearchFieldType.Numeric;
                op = SearchOperator.Equals;
                // Case-sensitive: "broken" gives "2", "ok" gives "1", and anything else, including
                // "OK", gives "0".
                processedValue = ResolveLinkStatus(fn.RawValue);
                break;

            case "links":
                field = SearchField.LinksHealth;
                fieldType = SearchFieldType.Numeric;
                op = SearchOperator.Equals;
                processedValue = ResolveLinkStatus(fn.RawValue);
                break;

            default:
                // Unparseable values throw UnreadableQueryException, which
                // Parse() catches and fails-safe the whole query.
                if (Auxiliary.Fields.QueryFor(lower) is { } auxField)
                {
                    field = auxField.Field;
                    fieldType = SearchFieldType.Numeric;
                    op = auxField.Comparators ? ResolveNumericOperator(fn.Comparator) : SearchOperator.Equals;
                    // If the auxiliary field cannot read the value, the whole query becomes
                    // unreadable.
                    processedValue = auxField.ReadValue(fn.RawValue) ?? throw new UnreadableQueryException();
                }
                else // Ordinary fulltext
                {
					// Reached by names that are in validFields but have no case of their own and
					// no auxiliary entry.
					field = SearchField.Fulltext;
					fieldType = SearchFieldType.Search;
					op = SearchOperator.Match;
					processedValue = ProcessSearchValue(fn.RawValue, fn.IsQuoted, wildcard, field);
				}
                break;
        }

        int partialsGroupStart = result.Count;
        // The raw value travels with the partial alongside the processed one.
        var partial = new SearchQueryPartial(nextId++, field, fieldType, op, boolean, processedValue, fn.RawValue);
        result.Add(partial);

        // Search fields may get an entity-encoded alternative, grouped
        // together with the original partial.
        if (fieldType is SearchFieldType.Search)
        {
            // AddEntityAlternatives itself limits alternatives to Fulltext and Content. For other
            // Search fields the group check finds a single partial and marks nothing.
            AddEntityAlternatives(result, fn.RawValue, field, boolean, ref nextId);
            MarkGroup(result, partialsGroupStart);
        }
    }
	#endregion
	#region Resolution

	/// <summary>
	/// Example: "foo**" becomes "foo*". A value made only of stars, like "***", becomes an empty
	/// string and skips IndexDeQuote.
	/// </summary>
	static string ProcessSearchValue(string value, bool isQuoted, bool isWildcard, SearchField field)
    {
        if (isWildcard)
        {
            value = multiStarRegex.Replace(value, "*");
            if (value == "*")
                return string.Empty;
        }

        return Models.BaseModel.IndexDeQuote(value);
    }

    /// <summary>
    /// Whitespace is collapsed before spacing and depunctuation and again afterwards, so the result
    /// has single spaces and no edge whitespace. Only the URL form passes through
    /// NormalizeExplodedPathQuery.
    /// </summary>
    static string ProcessExplodedValue(string value, bool isName)
    {
        value = whitespaceCollapseRegex.Replace(value, " ").Trim();

        string raw = isName ? value : Search.NormalizeExplodedPathQuery(value);
        string spaced = Models.BaseModel.IndexSpacer(raw);
        string depunctuated = DepunctuateExploded(spaced);

        return whitespaceCollapseRegex.Replace(depunctuated, " ").Trim();
    }

    static string ResolveBoolean(string value)
        => (value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase)) ? "1" : "0";

    /// <summary>
    /// Maps the link-health words to the numeric codes stored for assets and links.
    /// </summary>
    static string ResolveLinkStatus(string value) => value switch
    {
        "broken" => "2",
        "ok" => "1",
        _ => "0"
    };

    /// <summary>
    /// "=" and any unlisted text map to Equals. "!=" and "&lt;&gt;" both mean NotEquals.
    /// </summary>
    static SearchOperator ResolveNumericOperator(string comparator) => comparator switch
    {
        ">=" => SearchOperator.GreaterThanOrEqual,
        "<=" => SearchOperator.LessThanOrEqual,
        ">" => SearchOperator.GreaterThan,
        "<" => SearchOperator.LessThan,
        "!=" => SearchOperator.NotEquals,
        "<>" => SearchOperator.NotEquals,
        _ => SearchOperator.Equals
    };

	// Produces a variant of a value with ' and " replaced by their HTML
	// entities and appends it as an alternative partial when such quote
	// characters are present. Applies to Fulltext and Content only.
	static void AddEntityAlternatives(List<SearchQueryPartial> result, string rawValue, SearchField field, SearchBoolean boolean, ref int nextId)
    {
        // Other fields are left alone.
        if (field != SearchField.Fulltext && field != SearchField.Content)
            return;

        if (!(rawValue.Contains('\'') || rawValue.Contains('\"')))
            return;

		// Example: it's becomes it&#39;s, so the value also matches text that was stored with
		// HTML-encoded quotes.
		var alternative = rawValue.Replace("'", "&#39;").Replace("\"", "&quot;");
		// Wildcard handling is off, so stars in the alternative are not collapsed.
		string processed = ProcessSearchValue(alternative, isQuoted: false, isWildcard: false, field);
		// A negated original gets a Not alternative, so both encodings are excluded. Otherwise the
		// alternative is OR-ed, so either encoding matches. Example: content:it's gives "it's"
		// plus "it&#39;s" joined by Or and grouped.
		var fallbackBoolean = boolean == SearchBoolean.Not || boolean == SearchBoolean.OrNot
            ? SearchBoolean.Not
            : SearchBoolean.Or;

        var partial = new SearchQueryPartial(nextId++, field, SearchFieldType.Search, SearchOperator.Match, fallbackBoolean, processed);
        result.Add(partial);
    }
	#endregion
	#region Nodes
	/// <summary>
	/// Tree nodes built by the parser, consumed by Flatten and rewritten by Negate.
	/// </summary>
	abstract record SearchNode;

    /// <summary>
    /// IsQuoted is true for quoted strings and for multi-term phrases.
    /// </summary>
    sealed record ValueNode(string Text, bool IsQuoted, bool IsWildcard) : SearchNode;

    /// <summary>
    /// Comparator is "=" unless a comparator operator followed the colon.
    /// </summary>
    sealed record FieldNode(string Name, string RawValue, bool IsQuoted, string Comparator) : SearchNode;

    /// <summary>
    /// Op is always one of "AND", "OR" or "NOT".
    /// </summary>
    sealed record BinaryOpNode(SearchNode Left, string Op, SearchNode Right) : SearchNode;

    sealed record UnaryNotNode(SearchNode Operand) : SearchNode;

    /// <summary>
    /// The parser and Negate create groups only around binary nodes. They become group markers when
    /// they yield two or more partials.
    /// </summary>
    sealed record GroupNode(SearchNode Inner) : SearchNode;

    // Internal signal to Parse() - never surfaces to callers.
    sealed class UnreadableQueryException : Exception;
	#endregion
	#region Native syntax reading

	/// <summary>
	/// Records what portion of the query was read when parsing a user
	/// written native syntax query, along with any signed terms seen.
	/// </summary>
	public sealed class Reading
    {
        /// <summary>
        /// Read and Unread are filled only after a successful parse. The split point is where the
        /// scanner stopped.
        /// </summary>
        public string Read { get; internal set; } = string.Empty;
        public string Unread { get; internal set; } = string.Empty;
        /// <summary>
        /// NoteSignedTerm only appends to this list, so a Reading reused across parses keeps its
        /// earlier entries.
        /// </summary>
        public List<string> SignedTerms { get; } = [];
    }

    /// <summary>
    /// The only context type Parse creates. Its Reading is optional.
    /// </summary>
    sealed class QueryParseContext(Scanner scanner, Reading reading = null) : ParseContext(scanner)
    {
        public Reading Reading { get; } = reading;
    }
	#endregion
}
