using System;
using System.Collections.Generic;
using System.Text;

namespace Welbetor.ViewModels.PluginViewModels;

/// <summary>Single-pass scanner over a page's HTML. One forward scan tokenises the markup
/// directly from the raw string - no DOM is built, and names are kept as spans into the source
/// until something is recorded. HTML semantics come from an explicit element stack rather than
/// a parser's tree: void elements never push, a close tag pops back to the nearest matching open
/// element, and anything still open at end of document is closed implicitly.
/// <para>
/// Attributes are stored as spans and entity-decoded only when read. Boolean attributes use name
/// presence.
/// </para>
/// <para>
/// Raw-text elements (<c>script</c>, <c>style</c>, <c>title</c>, <c>textarea</c>, ...) are
/// skipped to their first matching end tag. JSON-LD scripts and titles are kept, and textarea
/// contents are read as ordinary text.
/// </para>
/// </summary>
internal sealed class IssuesListScanner
{
        /// <summary>
        /// Each collector's descendant text is kept to at most this many characters.
        /// </summary>
        private const int NameCap = 120;
        /// <summary>
        /// The FNV-1a 64-bit offset basis and prime are used for the content hash and the word
        /// hashes.
        /// </summary>
        internal const ulong FnvOffset = 14695981039346656037UL;
        internal const ulong FnvPrime = 1099511628211UL;

        /// <summary>
        /// Every tag any consumer distinguishes, keyed case-insensitively. A miss is
        /// <see cref="Tag.Other"/>, so the common case never allocates: the span is looked up in
        /// place and no string is materialised unless a tag is actually recorded. Void tags (open
        /// only, no closing form) live here too, so nothing is tested against a list on every tag.
        /// </summary>
        private static readonly Dictionary<string, TagInfo> tagsByName = new(StringComparer.OrdinalIgnoreCase)
        {
            ["html"] = new TagInfo(Tag.Html, false),
            ["head"] = new TagInfo(Tag.Head, false),
            ["body"] = new TagInfo(Tag.Body, false),
            ["title"] = new TagInfo(Tag.Title, false),
            ["meta"] = new TagInfo(Tag.Meta, true),
            ["link"] = new TagInfo(Tag.Link, true),
            ["base"] = new TagInfo(Tag.Base, true),
            ["script"] = new TagInfo(Tag.Script, false),
            ["style"] = new TagInfo(Tag.Style, false),
            ["noscript"] = new TagInfo(Tag.Noscript, false),
            ["template"] = new TagInfo(Tag.Template, false),
            ["svg"] = new TagInfo(Tag.Svg, false),
            ["math"] = new TagInfo(Tag.Math, false),
            ["a"] = new TagInfo(Tag.A, false),
            ["img"] = new TagInfo(Tag.Img, true),
            ["input"] = new TagInfo(Tag.Input, true),
            ["select"] = new TagInfo(Tag.Select, false),
            ["textarea"] = new TagInfo(Tag.Textarea, false),
            ["button"] = new TagInfo(Tag.Button, false),
            ["label"] = new TagInfo(Tag.Label, false),
            ["iframe"] = new TagInfo(Tag.Iframe, false),
            ["frame"] = new TagInfo(Tag.Frame, true),
            ["h1"] = new TagInfo(Tag.Heading, false),
            ["h2"] = new TagInfo(Tag.Heading, false),
            ["h3"] = new TagInfo(Tag.Heading, false),
            ["h4"] = new TagInfo(Tag.Heading, false),
            ["h5"] = new TagInfo(Tag.Heading, false),
            ["h6"] = new TagInfo(Tag.Heading, false),
            ["main"] = new TagInfo(Tag.Main, false),
            ["video"] = new TagInfo(Tag.Video, false),
            ["audio"] = new TagInfo(Tag.Audio, false),
            ["source"] = new TagInfo(Tag.Source, true),
            ["track"] = new TagInfo(Tag.Track, true),
            ["embed"] = new TagInfo(Tag.Embed, true),
            ["object"] = new TagInfo(Tag.Object, false),
            ["picture"] = new TagInfo(Tag.Picture, false),
            ["canvas"] = new TagInfo(Tag.Canvas, false),
            ["summary"] = new TagInfo(Tag.Summary, false),
            ["xmp"] = new TagInfo(Tag.Xmp, false),
            ["noembed"] = new TagInfo(Tag.Noembed, false),
            ["noframes"] = new TagInfo(Tag.Noframes, false),
            ["area"] = new TagInfo(Tag.Other, true),
            ["br"] = new TagInfo(Tag.Other, true),
            ["col"] = new TagInfo(Tag.Other, true),
            ["hr"] = new TagInfo(Tag.Other, true),
            ["param"] = new TagInfo(Tag.Other, true),
            ["wbr"] = new TagInfo(Tag.Other, true),
            ["keygen"] = new TagInfo(Tag.Other, true),
            ["basefont"] = new TagInfo(Tag.Other, true),
            ["bgsound"] = new TagInfo(Tag.Other, true),
        };

        /// <summary>Span query over the same table as <see cref="tagsByName"/>: the tag is found
        /// without converting its characters to a string.</summary>
        private static readonly Dictionary<string, TagInfo>.AlternateLookup<ReadOnlySpan<char>> tagLookup =
            tagsByName.GetAlternateLookup<ReadOnlySpan<char>>();

        /// <summary>Roles that make an element interactive, so focusable descendants count as nested.</summary>
        private static readonly HashSet<string> interactiveRoles = new(StringComparer.OrdinalIgnoreCase)
        {
            "button", "link", "checkbox", "radio", "switch", "tab", "menuitem", "menuitemcheckbox",
            "menuitemradio", "option", "treeitem",
        };

        /// <summary>ARIA attributes whose values are lists of ids.</summary>
        private static readonly HashSet<string> idReferenceAttributes = new(StringComparer.Ordinal)
        {
            "aria-labelledby", "aria-describedby", "aria-controls", "aria-owns", "aria-activedescendant",
            "aria-errormessage", "aria-details", "aria-flowto",
        };

        private enum Tag
        {
            Other, Html, Head, Body, Title, Meta, Link, Base, Script, Style, Noscript, Template,
            Svg, Math, A, Img, Input, Select, Textarea, Button, Label, Iframe, Frame, Heading,
            Main, Video, Audio, Source, Track, Embed, Object, Picture, Canvas, Summary, Xmp,
            Noembed, Noframes,
        }

        /// <summary>Void elements have no closing form, so they are never pushed.</summary>
        private readonly record struct TagInfo(Tag Tag, bool Void)
        {
            /// <summary>What the tag means to the scanner.</summary>
            public Tag Tag { get; init; } = Tag;

            /// <summary>Whether the element never holds children or a closing form.</summary>
            public bool Void { get; init; } = Void;
        }

        /// <summary>The attributes every start tag is read for, whatever the element.</summary>
        private record struct CommonAttributes(string? Role, bool AriaHidden, int? TabIndex);

        private string html = string.Empty;
        private PageFacts facts = new PageFacts();
        private readonly List<Frame> stack = new(64);
        private readonly List<NameCollector> collectors = new(8);
        private readonly AttributeSpans attributes = new();
        private readonly List<ControlPending> controls = new(16);
        private readonly HashSet<string> labelledIds = new(StringComparer.Ordinal);
        private readonly StringBuilder svgTitle = new();
        private int headDepth, foreignDepth, hiddenDepth, interactiveDepth, labelDepth, mainDepth;
        private bool sketchText, bodySeen, lastWasSpace;
        private bool svgTitleOpen;

        /// <summary>An open element: the context flags it set, the name collector it fills and
        /// the first control recorded inside it.</summary>
        private readonly record struct Frame(Tag Tag, int Flags, int Collector, int ControlStart, bool HiddenContext, int NameStart, int NameLength)
        {
            /// <summary>
            /// The flags are distinct bits, so a frame can hold any combination.
            /// </summary>
            public const int InHead = 1;
            public const int Foreign = 2;
            public const int Hidden = 4;
            public const int Interactive = 8;
            public const int IsLabel = 16;
            public const int SvgImage = 32;
            public const int SvgLabelled = 64;
            public const int JsonLd = 128;
            public const int Main = 256;

            /// <summary>
            /// These kinds are the numbers passed to OpenCollector: 1 for a link, 2 for a button, 3
            /// for a heading and 4 for a label.
            /// </summary>
            public const int KindAnchor = 1;
            public const int KindButton = 2;
            public const int KindHeading = 3;
            public const int KindLabel = 4;

            public Tag Tag { get; init; } = Tag;

            /// <summary>Context flags the element sets while it is open.</summary>
            public int Flags { get; init; } = Flags;

            /// <summary>Index of the name collector the element fills, or -1.</summary>
            public int Collector { get; init; } = Collector;

            /// <summary>First control recorded inside this frame; a label names everything after.</summary>
            public int ControlStart { get; init; } = ControlStart;

            /// <summary>Whether the element or an ancestor hides it from assistive technology.</summary>
            public bool HiddenContext { get; init; } = HiddenContext;

            /// <summary>Where the element's tag name sits in the source.</summary>
            public int NameStart { get; init; } = NameStart;

            public int NameLength { get; init; } = NameLength;
        }

        /// <summary>Scans <paramref name="content"/> and returns its facts; <paramref name="sketchText"/>
        /// also builds the per-word text profiles, which pages with hreflang alternates get anyway.
        /// </summary>
        public PageFacts Scan(string content, bool sketchText = false)
        {
            Reset(content);
            // Reset leaves this flag alone, so it is set for each scan separately.
            this.sketchText = sketchText;
            var end = content.Length;
            var position = 0;
            while (position < end)
            {
                var open = content.IndexOf('<', position);
                if (open < 0)
                {
                    OnText(content.AsSpan(position));
                    break;
                }

                // Text before the tag is handled first, so facts keep document order.
                if (open > position) OnText(content.AsSpan(position, open - position));

                // When '<' is the last character, next is '\0' and the '<' is read as text.
                var next = open + 1 < end ? content[open + 1] : '\0';
                if (next == '!')
                {
                    position = SkipMarkupDeclaration(content, open);
                }
                else if (next == '/')
                {
                    position = ReadEndTag(open);
                }
                else if (char.IsAsciiLetter(next))
                {
                    position = ReadStartTag(open);
                }
                else if (next == '?')
                {
                    // Processing instructions and XML prologs close at their first '>'; an
                    // unterminated one runs to the end of content.
                    position = SkipPast(content, '>', open + 2);
                }
                else
                {
                    // A '<' that starts no tag is text.
                    OnText(content.AsSpan(open, 1));
                    position = open + 1;
                }
            }

            Finish();
            return facts;
        }

        private void Reset(string content)
        {
            html = content;
            // The hash starts at the FNV offset basis so that the first character is folded into
            // it.
            facts = new PageFacts { ContentHash = FnvOffset };
            stack.Clear();
            collectors.Clear();
            controls.Clear();
            labelledIds.Clear();
            headDepth = foreignDepth = hiddenDepth = interactiveDepth = labelDepth = mainDepth = 0;
            bodySeen = false;
            // Starting as if after a space has no effect on the hash, because no space is folded
            // in until the length is above 0.
            lastWasSpace = true;
            svgTitleOpen = false;
            svgTitle.Clear();
        }

        private static int SkipMarkupDeclaration(string content, int open)
        {
            // A comment ends only at "-->", so a '>' inside it does not end it.
            if (content.AsSpan(open).StartsWith("<!--"))
                return SkipPast(content, "-->", open + "<!--".Length);
            if (content.AsSpan(open).StartsWith("<![CDATA["))
                return SkipPast(content, "]]>", open + "<![CDATA[".Length);
            // Other declarations, such as a doctype, end at their first '>'.
            return SkipPast(content, '>', open + 2);
        }

        private static int SkipPast(string content, string delimiter, int from)
        {
            var index = content.IndexOf(delimiter, from, StringComparison.Ordinal);
            return index < 0 ? content.Length : index + delimiter.Length;
        }

        private static int SkipPast(string content, char target, int from)
        {
            var index = content.IndexOf(target, from);
            return index < 0 ? content.Length : index + 1;
        }

        private int ReadEndTag(int open)
        {
            var content = html;
            var nameStart = open + 2;
            var nameEnd = nameStart;
            while (nameEnd < content.Length && IsNameChar(content[nameEnd])) nameEnd++;

            if (nameEnd > nameStart) OnEndTag(content.AsSpan(nameStart, nameEnd - nameStart));

            // Anything after the name in an end tag is skipped. "</ div>" has an empty name and
            // closes nothing.
            return SkipPast(content, '>', nameEnd);
        }

        // An unclosed quote runs to the end of content, the self-closing flag counts only
        // immediately before '>', and a raw-text element's contents stop at the first end
        // tag with its name.
        private int ReadStartTag(int open)
        {
            var content = html;
            var end = content.Length;
            var nameStart = open + 1;
            var nameEnd = nameStart;
            while (nameEnd < end && IsNameChar(content[nameEnd])) nameEnd++;

            var name = content.AsSpan(nameStart, nameEnd - nameStart);
            var position = nameEnd;
            var voidDeclared = ReadAttributes(ref position);
            // On a miss the default TagInfo applies, which is Tag.Other and not void.
            var info = tagLookup.TryGetValue(name, out var known) ? known : default;
            var tag = info.Tag;
            // A trailing "/>" on any element counts as closed. Such an element is never pushed,
            // and any raw-text content after it is read as ordinary markup.
            var closed = voidDeclared || info.Void;

            OnStartTag(tag, name, closed);

            // This uses foreignDepth from before the element is pushed. A <title> inside an open
            // <svg> is therefore ordinary markup, while a <title> in the document head is raw
            // text.
            if (closed || !IsRawTextTag(tag, foreignDepth > 0)) return position;

            var closeTag = FindCloseTag(content, name, position);
            OnRawText(tag, content.AsSpan(position, closeTag - position));
            // OnRawText must run before OnEndTag. It reads the JSON-LD flag from the frame on top
            // of the stack, and OnEndTag pops that frame.
            OnEndTag(name);
            // closeTag points at "</". Skipping two characters and then searching for '>' steps
            // over the end tag's name and anything after it.
            return closeTag < end ? SkipPast(content, '>', closeTag + 2) : end;
        }

        /// <summary>Scans the tag's attribute list in one pass, into spans. Returns whether the
        /// tag was declared void (ended with a lone <c>/</c> right before the delimiter). By the
        /// time this returns, <paramref name="position"/> is just past the closing '>' - or at
        /// the end of content if the tag was never closed.</summary>
        private bool ReadAttributes(ref int position)
        {
            var content = html;
            var end = content.Length;
            attributes.Reset(content);
            var voidDeclared = false;

            while (position < end)
            {
                var c = content[position];
                if (c == '>')
                {
                    position++;
                    break;
                }

                if (c == '/')
                {
                    // Every '/' resets the flag, so only a slash directly before '>' counts. "<br/
                    // >" is not self-closed, and "<a href=x/>" is read with the slash as part of
                    // the unquoted value.
                    voidDeclared = position + 1 < end && content[position + 1] == '>';
                    position++;
                    continue;
                }

                if (char.IsWhiteSpace(c))
                {
                    position++;
                    continue;
                }

                var nameStart = position;
                while (position < end)
                {
                    c = content[position];
                    if (c == '=' || c == '>' || c == '/' || char.IsWhiteSpace(c)) break;
                    position++;
                }

                var nameEnd = position;
                SkipWhitespace(content, ref position);

                var valueStart = -1;
                var valueEnd = -1;
                if (position < end && content[position] == '=')
                {
                    position++;
                    SkipWhitespace(content, ref position);
                    if (position < end && (content[position] == '"' || content[position] == '\''))
                    {
                        var quote = content[position];
                        valueStart = position + 1;
                        // The search for the closing quote ignores '>', so a '>' inside a quoted
                        // value does not end the tag.
                        var quoteEnd = content.IndexOf(quote, valueStart);
                        valueEnd = quoteEnd < 0 ? end : quoteEnd;
                        position = quoteEnd < 0 ? end : quoteEnd + 1;
                    }
                    else
                    {
                        // Unquoted values run until whitespace or angle bracket.
                        valueStart = position;
                        while (position < end && content[position] != '>' && !char.IsWhiteSpace(content[position]))
                            position++;
                        valueEnd = position;
                    }
                }

                // An empty name comes from a stray '=' that starts an attribute, as in "<a =x>".
                // Its value is consumed and dropped.
                if (nameEnd > nameStart) attributes.Add(nameStart, nameEnd - nameStart, valueStart, valueEnd - valueStart);
            }

            return voidDeclared;
        }

        private static void SkipWhitespace(string content, ref int position)
        {
            while (position < content.Length && char.IsWhiteSpace(content[position])) position++;
        }

        private static bool IsRawTextTag(Tag tag, bool foreign) => tag switch
        {
            // Inside SVG or MathML foreign content, <title>, <script> and <style> hold ordinary
            // markup and text rather than raw text.
            Tag.Title or Tag.Script or Tag.Style => !foreign,
            Tag.Noscript or Tag.Template or Tag.Textarea or Tag.Iframe or
                Tag.Xmp or Tag.Noembed or Tag.Noframes => true,
            _ => false,
        };

        /// <summary>The first closing tag for the element, by name followed by a character that
        /// cannot continue a name - or the end of content when there is none.</summary>
        private static int FindCloseTag(string content, ReadOnlySpan<char> name, int from)
        {
            var search = from;
            while (true)
            {
                var candidate = content.IndexOf("</", search, StringComparison.Ordinal);
                if (candidate < 0) return content.Length;

                var nameStart = candidate + 2;
                var nameEnd = nameStart + name.Length;
                // The name must match ignoring case and be followed by a character that cannot
                // continue a name. For name "script", "</SCRIPT >" ends the element and
                // "</scripts>" does not.
                if (nameEnd <= content.Length &&
                    content.AsSpan(nameStart, name.Length).Equals(name, StringComparison.OrdinalIgnoreCase) &&
                    (nameEnd == content.Length || !IsNameChar(content[nameEnd])))
                {
                    return candidate;
                }

                // The search moves on past "</" only, so an end tag that starts right after a
                // rejected candidate is still found.
                search = candidate + 2;
            }
        }

        private static bool IsNameChar(char c) =>
            char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_' || c == ':' || c == '.';

        private void OnStartTag(Tag tag, ReadOnlySpan<char> name, bool closed)
        {
            var attributes = this.attributes;
            var common = ReadCommonAttributes(name);

            // A start tag for <a> or <button> closes an open one of the same kind, as a
            // browser does, rather than nesting one inside the other.
            if (tag is Tag.A or Tag.Button)
            {
                // PopTo also closes every element opened after the earlier <a> or <button> and
                // records their facts.
                var existing = FindOpen(tag);
                if (existing >= 0) PopTo(existing);
            }

            // An element is hidden from assistive technology by its own aria-hidden or by a
            // hidden ancestor.
            var hiddenContext = hiddenDepth > 0 || common.AriaHidden;
            var focusable = IsFocusable(tag, attributes, common.TabIndex);
            // Describe runs separately for each list that records the element.
            if (focusable && hiddenContext) facts.HiddenFocusables.Add(Describe(name, attributes));
            if (focusable && interactiveDepth > 0) facts.NestedInteractives.Add(Describe(name, attributes));

            // An element with no role gets an empty string, which matches no role name.
            var firstRole = common.Role is null ? string.Empty : FirstToken(common.Role);
            var (opened, frameFlags) = CollectElementFacts(tag, name, firstRole, common, hiddenContext);
            var collector = opened;
            var flags = frameFlags;

            ApplyRole(tag, name, firstRole, ref collector, ref flags);

            // This runs before the element is pushed, so its own aria-label feeds the enclosing
            // collectors. The element's own collector is excluded because its explicit name
            // already holds that label.
            ContributeAccessibleName(tag, attributes, common.AriaHidden, collector);

            if (closed)
            {
                // An element closed at once closes its collector with control start -1, so a
                // self-closed label names no wrapped control.
                if (collector >= 0) CloseCollector(collector, hiddenContext, -1);
                return;
            }

            // Links with an href, buttons and elements with an interactive role make focusable
            // descendants nested interactives.
            if (tag == Tag.A && attributes.Has("href") || tag == Tag.Button || interactiveRoles.Contains(firstRole))
                flags |= Frame.Interactive;

            if (common.AriaHidden) flags |= Frame.Hidden;

            if (tag is Tag.Svg or Tag.Math) flags |= Frame.Foreign;

            if (tag == Tag.Label) flags |= Frame.IsLabel;

            // The name is a span into the source, so its offset is kept rather than a copy.
            html.AsSpan().Overlaps(name, out var nameOffset);
            // ControlStart is taken after any control this tag added itself, so a label frame
            // covers only the controls recorded inside it.
            Push(new Frame(tag, flags, collector, controls.Count, hiddenContext, nameOffset, name.Length));
        }

        /// <summary>Records the per-element facts for a tag that has just opened and returns the
        /// anchor/control collector it opened (or -1) along with the frame flags the element
        /// implies. Splitting this out keeps the open-tag dispatch readable.</summary>
        private (int collector, int flags) CollectElementFacts(Tag tag, ReadOnlySpan<char> name, string firstRole,
            CommonAttributes common, bool hidden)
        {
            var attributes = this.attributes;
            var collector = -1;
            var flags = 0;

            switch (tag)
            {
                case Tag.Html:
                    facts.HasHtmlElement = true;
                    facts.Lang ??= attributes.Get("lang");
                    break;

                case Tag.Head:
                    flags |= Frame.InHead;
                    break;

                case Tag.Body:
                    bodySeen = true;
                    break;

                case Tag.Base:
                    facts.BaseHref ??= attributes.Get("href");
                    break;

                case Tag.Meta:
                    OnMeta(attributes);
                    break;

                case Tag.Link:
                    OnLink(attributes);
                    break;

                case Tag.Script:
                {
                    facts.ScriptCount++;
                    var source = attributes.Get("src");
                    if (source is { Length: > 0 }) facts.Subresources.Add(new SubresourceFact(SubresourceKind.Script, source));

                    var mime = attributes.Get("type");
                    // The type is trimmed and compared ignoring case, so " Application/LD+JSON "
                    // still marks a JSON-LD script.
                    if (mime is not null && mime.Trim().Equals("application/ld+json", StringComparison.OrdinalIgnoreCase))
                        flags |= Frame.JsonLd;
                    break;
                }

                case Tag.Svg:
                    facts.MediaCount++;
                    if (firstRole.Equals("img", StringComparison.OrdinalIgnoreCase))
                    {
                        // <svg role="img"> is an image for the alt-text checks; it is named by an
                        // aria-label, an aria-labelledby or the text of its <title>.
                        flags |= Frame.SvgImage;
                        if ((HasNonEmpty(attributes, "aria-label") || HasNonEmpty(attributes, "aria-labelledby")))
                            flags |= Frame.SvgLabelled;
                        svgTitle.Clear();
                    }
                    break;

                case Tag.Title:
                    // Inside foreign content a <title> is ordinary markup; its text names the
                    // enclosing svg.
                    if (foreignDepth > 0) svgTitleOpen = true;
                    break;

                case Tag.A:
                {
                    var anchorName = attributes.Get("name");
                    if (anchorName is { Length: > 0 }) facts.AnchorNames.Add(anchorName);
                    collector = OpenCollector(Frame.KindAnchor, name, attributes, 0);
                    break;
                }

                case Tag.Img:
                    OnImage(attributes, common.Role, hidden);
                    break;

                case Tag.Input:
                    OnInput(attributes, common.Role, hidden);
                    break;

                case Tag.Select:
                case Tag.Textarea:
                    AddControl(name.ToString(), attributes, common.Role, hidden);
                    break;

                case Tag.Button:
                    collector = OpenCollector(Frame.KindButton, name, attributes, 0);
                    break;

                case Tag.Label:
                    // The label names the controls it wraps and the one its for attribute points at.
                    collector = OpenCollector(Frame.KindLabel, name, attributes, 0);
                    break;

                case Tag.Heading:
                    // For heading tag names, which are always "h1" to "h6", the second character
                    // gives the level. For example, "h3" gives 3.
                    collector = OpenCollector(Frame.KindHeading, name, attributes, name[1] - '0');
                    break;

                case Tag.Iframe:
                case Tag.Frame:
                {
                    facts.MediaCount++;
                    var src = attributes.Get("src") ?? string.Empty;
                    if (src.Length > 0)
                    {
                        facts.Subresources.Add(new SubresourceFact(SubresourceKind.Frame, src));
                        HashSource(src);
                    }

                    var named = HasNonEmpty(attributes, "title") || HasNonEmpty(attributes, "aria-label") ||
                                HasNonEmpty(attributes, "aria-labelledby");
                    // The src serves as the frame's description; a frame without one is described
                    // in words.
                    facts.Iframes.Add(new NamedFact(src.Length > 0 ? src : "one without a src", named,
                        hidden || IsPresentational(common.Role)));
                    break;
                }

                case Tag.Main:
                    // <main hidden> is not one the browser exposes as a landmark, so it
                    // does not count towards the one-per-page rule.
                    if (!attributes.Has("hidden"))
                    {
                        facts.MainCount++;
                        flags |= Frame.Main;
                    }
                    break;

                case Tag.Video:
                case Tag.Audio:
                case Tag.Source:
                case Tag.Track:
                {
                    // A <track> records its source but does not count as a media element.
                    if (tag != Tag.Track) facts.MediaCount++;
                    var media = attributes.Get("src");
                    if (media is { Length: > 0 })
                    {
                        facts.Subresources.Add(new SubresourceFact(SubresourceKind.Media, media));
                        HashSource(media);
                    }
                    break;
                }

                case Tag.Embed:
                case Tag.Object:
                    facts.MediaCount++;
                    // src is preferred; data is used only when src is absent.
                    var embedded = attributes.Get("src") ?? attributes.Get("data");
                    if (embedded is { Length: > 0 }) facts.Subresources.Add(new SubresourceFact(SubresourceKind.Embed, embedded));
                    break;

                case Tag.Picture:
                case Tag.Canvas:
                    facts.MediaCount++;
                    break;
            }

            return (collector, flags);
        }

        /// <summary>ARIA roles can give elements without native semantics the meaning of a
        /// heading, button, link or main landmark. An element that already opened a collector
        /// keeps it.</summary>
        private void ApplyRole(Tag tag, ReadOnlySpan<char> name, string firstRole, ref int collector, ref int flags)
        {
            // A tag with native semantics keeps its collector, so a role on it adds no second
            // collector.
            if (collector >= 0 || firstRole.Length == 0) return;

            var attributes = this.attributes;
            if (firstRole.Equals("heading", StringComparison.OrdinalIgnoreCase))
            {
                collector = OpenCollector(Frame.KindHeading, name, attributes, 0);
            }
            else if (firstRole.Equals("button", StringComparison.OrdinalIgnoreCase) && tag != Tag.Input)
            {
                collector = OpenCollector(Frame.KindButton, name, attributes, 0);
            }
            else if (firstRole.Equals("link", StringComparison.OrdinalIgnoreCase))
            {
                collector = OpenCollector(Frame.KindAnchor, name, attributes, 0);
            }
            else if (firstRole.Equals("main", StringComparison.OrdinalIgnoreCase) && tag != Tag.Main &&
                     !attributes.Has("hidden"))
            {
                facts.MainCount++;
                flags |= Frame.Main;
            }
        }

        /// <summary>An element's <c>aria-label</c> (or an image's or input's <c>alt</c>) adds to the
        /// names of the open collectors around it. An element that is itself <c>aria-hidden</c> is
        /// excluded, since a plain <c>aria-label</c> on e.g. an icon <c>&lt;i&gt;</c> is not what
        /// the closing <c>&lt;a&gt;</c> or <c>&lt;button&gt;</c> should be named from.</summary>
        private void ContributeAccessibleName(Tag tag, AttributeSpans attributes, bool ariaHidden, int collector)
        {
            if (collectors.Count == 0 || ariaHidden) return;

            var ariaLabel = NonEmpty(attributes.Get("aria-label"));
            if (ariaLabel is null && (tag == Tag.Img || tag == Tag.Input)) ariaLabel = NonEmpty(attributes.Get("alt"));
            if (ariaLabel is not null) AppendToCollectors(ariaLabel, collector);
        }

        private void OnEndTag(ReadOnlySpan<char> name)
        {
            var tag = tagLookup.TryGetValue(name, out var info) ? info.Tag : Tag.Other;
            if (tag == Tag.Other)
            {
                // An unknown end tag closes back to the nearest open unknown element with the
                // same name, ignoring case.
                for (var i = stack.Count - 1; i >= 0; i--)
                {
                    if (stack[i].Tag == Tag.Other &&
                        html.AsSpan(stack[i].NameStart, stack[i].NameLength).Equals(name, StringComparison.OrdinalIgnoreCase))
                    {
                        PopTo(i);
                        break;
                    }
                }
                return;
            }

            var open = FindOpen(tag);
            // An end tag with no matching open element is ignored.
            if (open >= 0) PopTo(open);
        }

        /// <summary>Makes an element part of the document before its raw content is reconstructed.
        /// The context flags maintained here exempt text and markup from head metadata, from the
        /// checks that skip hidden content, and from being recorded inside a link or button.</summary>
        private void Push(Frame frame)
        {
            stack.Add(frame);
            if ((frame.Flags & Frame.InHead) != 0) headDepth++;
            if ((frame.Flags & Frame.Foreign) != 0) foreignDepth++;
            if ((frame.Flags & Frame.Hidden) != 0) hiddenDepth++;
            if ((frame.Flags & Frame.Interactive) != 0) interactiveDepth++;
            if ((frame.Flags & Frame.IsLabel) != 0) labelDepth++;
            if ((frame.Flags & Frame.Main) != 0)
            {
                // End the outer profile's partial word so main text starts at a word boundary.
                mainDepth++;
                // The outer profile's word is ended first, so no word spans the boundary into main
                // text.
                facts.Text.EndWord();
            }
        }

        /// <summary>Pops frames down to <paramref name="index"/>, closing collectors as they go so a
        /// misnested document (<c>&lt;a&gt;&lt;div&gt;…&lt;/a&gt;&lt;/div&gt;</c>) still closes in order.</summary>
        private void PopTo(int index)
        {
            // Frames are removed from the top down, so each removal is taken from the end of the
            // list.
            for (var i = stack.Count - 1; i >= index; i--)
            {
                var frame = stack[i];
                stack.RemoveAt(i);
                if ((frame.Flags & Frame.InHead) != 0) headDepth--;
                if ((frame.Flags & Frame.Foreign) != 0) foreignDepth--;
                if ((frame.Flags & Frame.Hidden) != 0) hiddenDepth--;
                if ((frame.Flags & Frame.Interactive) != 0) interactiveDepth--;
                if ((frame.Flags & Frame.IsLabel) != 0) labelDepth--;
                if ((frame.Flags & Frame.Main) != 0)
                {
                    mainDepth--;
                    // Main text likewise ends its word when the landmark closes.
                    facts.MainText.EndWord();
                }
                // Closing any title, including by implicit pop, ends the svg title capture.
                if (frame.Tag == Tag.Title) svgTitleOpen = false;
                if ((frame.Flags & Frame.SvgImage) != 0)
                {
                    // svgTitle is cleared when an svg with role img opens, so it holds the title
                    // text gathered since then.
                    var svgWithText = svgTitle.ToString().Trim().Length > 0;
                    facts.SvgImages.Add(new NamedFact("svg", (frame.Flags & Frame.SvgLabelled) != 0 | svgWithText,
                        frame.HiddenContext));
                }

                if (frame.Collector >= 0) CloseCollector(frame.Collector, frame.HiddenContext, frame.ControlStart);
            }
        }

        private int FindOpen(Tag tag)
        {
            for (var i = stack.Count - 1; i >= 0; i--)
            {
                if (stack[i].Tag == tag) return i;
            }

            return -1;
        }

        /// <summary>Of the raw-text contents only JSON-LD scripts, titles and textarea text are
        /// kept; the rest is skipped.</summary>
        private void OnRawText(Tag tag, ReadOnlySpan<char> text)
        {
            switch (tag)
            {
                case Tag.Script when stack.Count > 0 && (stack[^1].Flags & Frame.JsonLd) != 0:
                    // Keep the raw value: the JSON-LD checks re-parse it, and collapsing or
                    // decoding it would change which lines break parsing.
                    facts.JsonLd.Add(text.ToString());
                    break;

                case Tag.Title:
                    // Entity-free titles are copied directly for the common case; decoding happens
                    // only when references are present.
                    facts.Titles.Add(CollapseWhitespace(text.Contains('&') ? Decode(text) : text.ToString()));
                    break;

                case Tag.Textarea:
                    // Textarea contents are read as ordinary text.
                    OnText(text);
                    break;
            }
        }

        /// <summary>Text between tags. Head text before the body is not content; entities are
        /// decoded before the text is hashed and handed to the open collectors.</summary>
        private void OnText(ReadOnlySpan<char> text)
        {
            // Head metadata must not count as content; once the head closes, ordinary text resumes.
            if (headDepth > 0 && !bodySeen) return;

            // Decoding allocates a string only when an entity could be present.
            var value = text.Contains('&') ? Decode(text).AsSpan() : text;

            // Text inside an svg <title> names the svg and is withheld from the visible-text hash.
            if (svgTitleOpen)
            {
                svgTitle.Append(value);
            }
            else
            {
                HashVisibleText(value);
            }

            if (collectors.Count > 0) AppendToCollectors(value, -1);
        }

        /// <summary>Folds visible text into the content hash with whitespace runs collapsed to one
        /// space, counts letters per script and, when wanted, builds the per-word profile.</summary>
        private void HashVisibleText(ReadOnlySpan<char> text)
        {
            var hash = facts.ContentHash;
            var length = facts.TextLength;
            var lastWasSpace = this.lastWasSpace;

            // Use the main profile while inside the <main> landmark, the full-document profile
            // otherwise.
            var profile = mainDepth > 0 ? facts.MainText : facts.Text;
            // Word hashing becomes active once an hreflang alternate has been seen, even partway
            // through a page. Text before that point contributes no words.
            var proseWords = sketchText || facts.Hreflangs.Count > 0;
            var word = profile.Word;
            var wordLength = profile.WordLength;

            // ASCII letters are counted as Latin in one sum; other letters per run of one script.
            var asciiLetters = 0;
            var currentScript = -1;
            var runLength = 0;

            foreach (var c in text)
            {
                if (char.IsWhiteSpace(c))
                {
                    lastWasSpace = true;
                }
                else
                {
                    // A single space is folded in before a non-space character that follows
                    // whitespace, and never before the first character of the document. For
                    // example, "  a \n\t b" hashes exactly as "a b" would, so layout-only
                    // whitespace changes leave the hash the same.
                    if (lastWasSpace && length > 0) hash = (hash ^ ' ') * FnvPrime;

                    lastWasSpace = false;
                    hash = (hash ^ c) * FnvPrime;
                    length++;

                    if (char.IsAsciiLetterOrDigit(c))
                    {
                        // Letters and digits both arrive here. Only characters above '9' are
                        // letters, so the sum counts letters and skips digits.
                        asciiLetters += c > '9' ? 1 : 0;
                        if (!proseWords) continue;
                        // OR-ing 0x20 lowercases ASCII letters and leaves digits unchanged,
                        // because '0' to '9' already have that bit set. As a result "The" and
                        // "the" hash to the same word.
                        word = (word ^ (ushort)(c | 0x20)) * FnvPrime;
                        wordLength++;
                        continue;
                    }

                    var script = TextProfile.ScriptOf(c);
                    // A run is flushed only when the script changes. runLength is non-zero only
                    // while currentScript is at least 0, so the index is always valid.
                    if (script >= 0 && script != currentScript)
                    {
                        if (runLength > 0)
                        {
                            profile.ScriptLetters[currentScript] += runLength;
                            profile.Letters += runLength;
                        }

                        currentScript = script;
                        runLength = 0;
                    }

                    runLength += script >= 0 ? 1 : 0;
                    if (!proseWords) continue;

                    // Characters of scripts 24 and 25 each form a word of their own; a character
                    // of kind -2 ends the word; anything else continues it.
                    var standalone = script is 24 or 25;
                    if (script != -2 && !standalone)
                    {
                        word = (word ^ c) * FnvPrime;
                        wordLength++;
                        continue;
                    }

                    if (standalone)
                    {
                        if (wordLength > 0) profile.AddWord(word);

                        word = (FnvOffset ^ c) * FnvPrime;
                        wordLength = 1;
                    }
                }

                // This is reached by whitespace, by characters of kind -2 and by standalone
                // characters. It ends the pending word, so a standalone character is added
                // straight away as a word of one.
                if (wordLength > 0)
                {
                    profile.AddWord(word);
                    word = FnvOffset;
                    wordLength = 0;
                }
            }

            facts.ContentHash = hash;
            facts.TextLength = length;
            this.lastWasSpace = lastWasSpace;
            profile.Word = word;
            profile.WordLength = wordLength;
            // Slot 0 of ScriptLetters takes the ASCII letters.
            profile.ScriptLetters[0] += asciiLetters;
            profile.Letters += asciiLetters;

            // The last run of this text chunk is flushed here. A run that continues into the next
            // chunk is counted as two runs of the same script, which gives the same totals.
            if (runLength > 0)
            {
                profile.ScriptLetters[currentScript] += runLength;
                profile.Letters += runLength;
            }

            if (!facts.HasLorem && text.Contains("lorem ipsum", StringComparison.OrdinalIgnoreCase))
                facts.HasLorem = true;
        }

        /// <summary>Folds a subresource address into the content hash, so pages that differ only
        /// in their images, frames or media hash differently.</summary>
        private void HashSource(string source)
        {
            // The '<' is XORed in without a multiply, before the address characters. This sets the
            // address apart from text with the same characters.
            var hash = facts.ContentHash ^ '<';

            foreach (var character in source)
            {
                hash = (hash ^ character) * FnvPrime;
            }

            facts.ContentHash = hash;
        }

        /// <summary>Reads every attribute relevant to any downstream consumer in one pass, before the
        /// handler for this specific tag runs. Values are entity-decoded only when they contain
        /// <c>&amp;</c>.</summary>
        private CommonAttributes ReadCommonAttributes(ReadOnlySpan<char> name)
        {
            var attributes = this.attributes;
            CommonAttributes common = default;
            List<KeyValuePair<string, string>>? ariaAttributes = null;

            for (var i = 0; i < attributes.Count; i++)
            {
                var attributeName = attributes.NameAt(i);
                if (attributeName.StartsWith("aria-", StringComparison.OrdinalIgnoreCase))
                {
                    var value = attributes.ValueAt(i);
                    // Names are lowercased because the id-reference set and the aria-hidden test
                    // compare ordinally.
                    var lowerName = attributeName.ToString().ToLowerInvariant();
                    (ariaAttributes ??= []).Add(new KeyValuePair<string, string>(lowerName, value));

                    if (lowerName == "aria-hidden") common.AriaHidden = value.Trim().Equals("true", StringComparison.OrdinalIgnoreCase);
                    if (idReferenceAttributes.Contains(lowerName))
                    {
                        // Only spaces separate ids here; tabs and newlines stay inside a token.
                        foreach (var reference in value.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                            facts.IdReferences.Add(new KeyValuePair<string, string>(lowerName, reference));
                    }
                }
                else if (attributeName.Equals("role", StringComparison.OrdinalIgnoreCase))
                {
                    common.Role = attributes.ValueAt(i).Trim();
                }
                else if (attributeName.Equals("id", StringComparison.OrdinalIgnoreCase))
                {
                    var id = attributes.ValueAt(i);
                    if (id.Length > 0)
                    {
                        // On a miss TryGetValue leaves count at 0, so a first id is stored with 1.
                        // A duplicate id reaches 2 or more.
                        facts.Ids.TryGetValue(id, out var count);
                        facts.Ids[id] = count + 1;
                    }
                }
                else if (attributeName.Equals("tabindex", StringComparison.OrdinalIgnoreCase))
                {
                    // A tabindex that does not parse is stored as null and treated as if it were
                    // absent.
                    common.TabIndex = int.TryParse(attributes.ValueAt(i).Trim(), out var tabIndex) ? tabIndex : null;
                }
                else if (attributeName.Equals("for", StringComparison.OrdinalIgnoreCase) &&
                         name.Equals("label", StringComparison.OrdinalIgnoreCase))
                {
                    var forValue = attributes.ValueAt(i).Trim();
                    if (forValue.Length > 0)
                        facts.IdReferences.Add(new KeyValuePair<string, string>("for", forValue));
                }
            }

            if (ariaAttributes is not null || common.Role is { Length: > 0 })
            {
                // The type is recorded only for inputs. A missing type reads as "text".
                var type = name.Equals("input", StringComparison.OrdinalIgnoreCase)
                    ? (attributes.Get("type") ?? "text").Trim().ToLowerInvariant()
                    : null;
                facts.AriaElements.Add(new AriaElementFact(name.ToString().ToLowerInvariant(), common.Role, type,
                    ariaAttributes ?? []));
            }

            return common;
        }

        private void OnMeta(AttributeSpans attributes)
        {
            var metaName = attributes.Get("name");
            var content = attributes.Get("content");

            if (metaName is not null)
            {
                if (metaName.Equals("description", StringComparison.OrdinalIgnoreCase))
                    facts.Descriptions.Add(content ?? string.Empty);
                else if (metaName.Equals("viewport", StringComparison.OrdinalIgnoreCase))
                    facts.Viewports.Add(content ?? string.Empty);
                else if (IsRobotsMetaName(metaName))
                    facts.RobotsMetas.Add(new KeyValuePair<string, string>(metaName.Trim().ToLowerInvariant(), content ?? string.Empty));
            }

            if (attributes.Get("http-equiv")?.Trim().Equals("refresh", StringComparison.OrdinalIgnoreCase) == true)
                facts.Refreshes.Add(content ?? string.Empty);
        }

        /// <summary>Only <c>robots</c>, <c>googlebot*</c> and <c>bingbot</c> metas are recorded;
        /// other bot-directed metas are not.</summary>
        private static bool IsRobotsMetaName(string metaName)
        {
            var item = metaName.Trim();
            return item.Equals("robots", StringComparison.OrdinalIgnoreCase) ||
                   item.StartsWith("googlebot", StringComparison.OrdinalIgnoreCase) ||
                   item.Equals("bingbot", StringComparison.OrdinalIgnoreCase);
        }

        private void OnLink(AttributeSpans attributes)
        {
            var relValue = attributes.Get("rel");
            if (relValue is null) return;

            // A link without an href is still recorded as a canonical or alternate, with an empty
            // address.
            var href = attributes.Get("href") ?? string.Empty;

            // A canonical is marked as in the head when it is inside a head element, or anywhere
            // before a body start tag.
            if (HasToken(relValue, "canonical"))
                facts.Canonicals.Add(new CanonicalFact(href, headDepth > 0 || !bodySeen));

            if (HasToken(relValue, "alternate"))
            {
                var lang = attributes.Get("hreflang");
                // Every alternate with an hreflang is recorded, and from then on visible text also
                // builds word profiles.
                if (lang is not null) facts.Hreflangs.Add(new KeyValuePair<string, string>(lang.Trim(), href));
            }

            if (HasToken(relValue, "stylesheet") && href.Length > 0)
                facts.Subresources.Add(new SubresourceFact(SubresourceKind.Stylesheet, href));
        }

        private void OnImage(AttributeSpans attributes, string role, bool hidden)
        {
            facts.MediaCount++;
            var imgSrc = attributes.Get("src") ?? string.Empty;
            if (imgSrc.Length > 0)
            {
                facts.Subresources.Add(new SubresourceFact(SubresourceKind.Image, imgSrc));
                HashSource(imgSrc);
            }

            var named = hidden || IsPresentational(role) || HasNonEmpty(attributes, "aria-label") ||
                        HasNonEmpty(attributes, "aria-labelledby") || HasNonEmpty(attributes, "title");

            // The alt value is kept as read, so an empty alt (decorative) stays distinct from a
            // missing one (null).
            facts.Images.Add(new ImageFact(imgSrc, attributes.Get("alt"), named));
        }

        private void OnInput(AttributeSpans attributes, string role, bool hidden)
        {
            var inputType = (attributes.Get("type") ?? "text").Trim().ToLowerInvariant();
            switch (inputType)
            {
                // These input types leave the method without recording a control.
                case "hidden"
                    or "submit"
                    or "reset":
                {
                    // Hidden inputs, submit and reset buttons never accept user text, so they are
                    // not recorded as controls.
                    return;
                }

                case "image":
                {
                    // <input type="image"> shows an image the user can click, so it is checked for
                    // a text alternative like an image.
                    var src = attributes.Get("src");
                    if (src is { Length: > 0 }) facts.Subresources.Add(new SubresourceFact(SubresourceKind.Image, src));
                    var imageNamed = HasNonEmpty(attributes, "alt") || HasNonEmpty(attributes, "aria-label") ||
                                     HasNonEmpty(attributes, "aria-labelledby") ||
                                     HasNonEmpty(attributes, "title");
                    facts.ImageInputs.Add(
                        new NamedFact(NonEmpty(attributes.Get("src")) ?? "one without a src", imageNamed, hidden));
                    return;
                }

                // Not passed to AddControl, so it is never counted among the form controls.
                case "button": 
                {
                    var named = HasNonEmpty(attributes, "value") || HasNonEmpty(attributes, "aria-label") ||
                                     HasNonEmpty(attributes, "aria-labelledby") || HasNonEmpty(attributes, "title");
                    // A named <input type=button> is functionally a button: record it as one, but do
                    // not also report it as a labelled field that lost its label.
                    facts.Buttons.Add(new NamedFact(Describe("input".AsSpan(), attributes), named,
                        hidden || IsPresentational(role)));
                    return;
                }
            }

            // For example, "input[type=email]".
            AddControl($"input[type={inputType}]", attributes, role, hidden);
        }

        /// <summary>A control named by its own attributes is marked named at once; wrapping labels
        /// and <c>for</c> references are resolved as the labels close and when the scan finishes.</summary>
        private void AddControl(string label, AttributeSpans attributes, string role, bool hidden)
        {
            var named = HasNonEmpty(attributes, "aria-label") || HasNonEmpty(attributes, "aria-labelledby") ||
                        HasNonEmpty(attributes, "title") || HasNonEmpty(attributes, "placeholder");
            var id = attributes.Get("id")?.Trim();
            // For example, "select#country". Without an id the description is just the tag label.
            var description = id is { Length: > 0 } ? $"{label}#{id}" : label;
            controls.Add(new ControlPending(description, id, named, hidden || IsPresentational(role),
                labelDepth > 0));
        }

        /// <summary>What a screen reader stops at and a keyboard user reaches: natively interactive
        /// elements that are not disabled, or anything given an explicit tabindex.</summary>
        private static bool IsFocusable(Tag tag, AttributeSpans attributes, int? tabIndex)
        {
            // An explicit tabindex replaces the native rules. A negative value makes the element
            // not focusable, even a link or a button.
            if (tabIndex is { } explicitIndex) return explicitIndex >= 0 && !attributes.Has("disabled");

            return tag switch
            {
                Tag.A => attributes.Has("href"),
                Tag.Select or Tag.Textarea or Tag.Button => !attributes.Has("disabled"),
                Tag.Input => !attributes.Has("disabled") &&
                             !string.Equals(attributes.Get("type")?.Trim(), "hidden",
                                 StringComparison.OrdinalIgnoreCase),
                Tag.Summary => true,
                _ => false,
            };
        }

        private int OpenCollector(int kind, ReadOnlySpan<char> name, AttributeSpans attributes, int level)
        {
            var explicitName = NonEmpty(attributes.Get("aria-labelledby")) is not null
                ? "aria-labelledby"
                : NonEmpty(attributes.Get("aria-label"));
            var levelText = attributes.Get("aria-level");
            if (levelText is not null && int.TryParse(levelText.Trim(), out var ariaLevel)) level = ariaLevel;
            // A role="heading" without aria-level defaults to level 2, as ARIA specifies.
            else if (kind == Frame.KindHeading && level == 0) level = 2;

            collectors.Add(new NameCollector
            {
                Kind = kind,
                IsLink = kind == Frame.KindAnchor && name.Equals("a", StringComparison.OrdinalIgnoreCase),
                Label = Describe(name, attributes),
                ExplicitName = explicitName,
                Title = NonEmpty(attributes.Get("title")),
                Href = kind == Frame.KindAnchor ? attributes.Get("href") : null,
                Rel = kind == Frame.KindAnchor ? attributes.Get("rel") : null,
                HasOnClick = attributes.Has("onclick"),
                LabelFor = kind == Frame.KindLabel ? attributes.Get("for")?.Trim() : null,
                HiddenDepth = hiddenDepth,
                Level = level,
            });

            return collectors.Count - 1;
        }

        /// <summary>Links, headings and labels all want their descendant text. A label nested in a
        /// heading contributes to every collector open when its text arrives; a label nested in
        /// another label contributes to both.</summary>
        private void AppendToCollectors(ReadOnlySpan<char> text, int except)
        {
            for (var i = 0; i < collectors.Count; i++)
            {
                var collector = collectors[i];
                // Text is kept only while no aria-hidden element has opened since the collector
                // opened. Text inside a hidden descendant therefore stays out of the name.
                if (i != except && !collector.Closed && hiddenDepth <= collector.HiddenDepth)
                    AppendCollapsed(collector.Text, text, NameCap);
            }
        }

        /// <param name="hiddenContext">Whether the element is ARIA-hidden, including through an
        /// ancestor. Recorded with the fact.</param>
        private void CloseCollector(int index, bool hiddenContext, int controlStart)
        {
            var collector = collectors[index];
            collector.Closed = true;
            var text = collector.Text.ToString().Trim();

            // An explicit accessible name outranks descendant text, which outranks the title.
            var label = collector.ExplicitName ?? (text.Length > 0 ? text : collector.Title ?? string.Empty);

            switch (collector.Kind)
            {
                case Frame.KindAnchor:
                    facts.Anchors.Add(new AnchorFact(collector.IsLink, collector.Href, label, collector.Rel,
                        collector.HasOnClick, hiddenContext));
                    // An in-page fragment is a reference from this link to an id, checked once
                    // every id on the page is known.
                    var href = collector.Href;
                    // A bare "#" has no id and adds no reference. "#a%20b" is recorded as the id
                    // "a b".
                    if (href is { Length: > 1 } && href[0] == '#')
                        facts.IdReferences.Add(new KeyValuePair<string, string>("href",
                            Uri.UnescapeDataString(href[1..])));
                    break;

                case Frame.KindButton:
                    facts.Buttons.Add(new NamedFact(collector.Label, label.Length > 0, hiddenContext));
                    break;

                case Frame.KindHeading:
                    facts.Headings.Add(new HeadingFact(collector.Level, label, hiddenContext));
                    break;

                case Frame.KindLabel:
                    // A named label names the controls it wraps and the one its for attribute
                    // points at.
                    var named = text.Length > 0 || collector.ExplicitName is not null;
                    // A control start of -1 comes from a label that closed at once, so it names no
                    // wrapped controls.
                    if (named && controlStart >= 0)
                    {
                        for (var i = controlStart; i < controls.Count; i++)
                        {
                            // Only controls marked InLabel are named. A control recorded after
                            // this label opened but outside any label keeps its own state.
                            if (controls[i].InLabel) controls[i] = controls[i] with { Named = true };
                        }
                    }

                    if (named && collector.LabelFor is { Length: > 0 })
                        labelledIds.Add(collector.LabelFor);

                    break;
            }

            // Closed collectors at the end of the list are released; the indices of those still
            // open stay valid.
            while (collectors.Count > 0 && collectors[^1].Closed)
                collectors.RemoveAt(collectors.Count - 1);
        }

        private void Finish()
        {
            // Elements still open at the end of the document are closed implicitly, which records
            // the same facts a better-formed page would have produced.
            PopTo(0);

            foreach (var pending in controls)
            {
                // A control's id is resolved against every named label's for value, including
                // labels that appear later in the document.
                var named = pending.Named || (pending.Id is not null && labelledIds.Contains(pending.Id));
                facts.Controls.Add(new NamedFact(pending.Label, named, pending.Exempt));
            }

            // A partial word at the end of the document (no trailing separator) is ended in its
            // profile. A page with no visible text hashes to zero.
            facts.Text.EndWord();
            facts.MainText.EndWord();
            // This runs after both profiles have ended their last word.
            facts.Text.Absorb(facts.MainText);
            // The hash is zeroed whenever there is no visible text, even if subresource addresses
            // were folded into it.
            if (facts.TextLength == 0) facts.ContentHash = 0;
        }

        /// <summary>An identifier beats an address for telling which element is which in a
        /// checking report; without either, the tag name is all there is.</summary>
        private static string Describe(ReadOnlySpan<char> name, AttributeSpans attributes)
        {
            var id = attributes.Get("id");
            if (id is { Length: > 0 }) return $"{name}#{id}";

            var source = attributes.Get("href") ?? attributes.Get("src");
            // An empty address falls back to the bare tag name.
            if (source is null || source.Length == 0) return name.ToString();
            // A data URL is not spelled out, since it would swamp the description.
            return source.StartsWith("data:", StringComparison.OrdinalIgnoreCase)
                ? $"{name} with an inline data URL"
                : $"{name} {source}";
        }

        private static bool IsPresentational(string? role) =>
            role is not null && (role.Contains("presentation", StringComparison.OrdinalIgnoreCase) ||
                                 role.Contains("none", StringComparison.OrdinalIgnoreCase));

        private static bool HasNonEmpty(AttributeSpans attributes, string name) =>
            NonEmpty(attributes.Get(name)) is not null;

        private static string? NonEmpty(string? value) => value is not null && value.Trim().Length > 0
            ? value.Trim()
            : null;

        /// <summary>ARIA roles are space-separated lists; the first token is the one that counts.</summary>
        private static string FirstToken(string value)
        {
            var content = value.AsSpan().Trim();
            // Only space, tab and newline end the first token; a carriage return does not.
            var end = content.IndexOfAny([' ', '\t', '\n']);
            return (end < 0 ? content : content[..end]).ToString();
        }

        /// <summary>Whether a space-separated attribute-value list (<c>rel</c>, <c>class</c>)
        /// contains the token, ignoring ASCII case.</summary>
        public static bool HasToken(string tokens, string token)
        {
            var content = tokens.AsSpan();
            foreach (var range in content.SplitAny(" \t\n\r"))
            {
                // The ranges index into the whole rel value, so each token is compared without a
                // copy.
                if (content[range].Equals(token, StringComparison.OrdinalIgnoreCase)) return true;
            }

            return false;
        }

        /// <summary>Decodes HTML character references.</summary>
        private static string Decode(ReadOnlySpan<char> text)
        {
            return System.Net.WebUtility.HtmlDecode(text.ToString());
        }

        /// <summary>Collapses whitespace runs to single spaces and trims. Titles, names and
        /// descendant text are normalised once and stored collapsed.</summary>
        public static string CollapseWhitespace(string value)
        {
            var builder = new StringBuilder(value.Length);
            AppendCollapsed(builder, value.AsSpan(), int.MaxValue);
            return builder.ToString().Trim();
        }

        /// <summary>Normalises whitespace into the builder up to <paramref name="cap"/> characters,
        /// so a gigantic descendant region cannot balloon a label or a title.</summary>
        private static void AppendCollapsed(StringBuilder builder, ReadOnlySpan<char> text, int cap)
        {
            foreach (var c in text)
            {
                // The cap is checked before each character, so the text stops at NameCap
                // characters and may end in a space.
                if (builder.Length >= cap) return;

                if (char.IsWhiteSpace(c))
                {
                    // No space is added at the start, and a run that continues across calls is
                    // still collapsed, because the check looks at the builder's last character.
                    if (builder.Length > 0 && builder[^1] != ' ') builder.Append(' ');
                }
                else
                {
                    builder.Append(c);
                }
            }
        }

        /// <summary>
        /// The result keeps length characters, ending in the ellipsis. For example, "abcdef" with
        /// length 4 gives "abc…". length must be at least 1.
        /// </summary>
        public static string Truncate(string value, int length) =>
            value.Length > length ? value[..(length - 1)] + "…" : value;

        /// <summary>Accessible names are capped; a checking report does not need a whole article,
        /// and an unbounded link collector would copy its entire contents.</summary>
        private sealed class NameCollector
        {
            public int Kind;
            public bool IsLink;
            public string Label = string.Empty;
            public string? ExplicitName;
            public string? Title;
            public string? Href;
            public string? Rel;
            public bool HasOnClick;
            public string? LabelFor;
            public int HiddenDepth;
            public int Level;
            public bool Closed;
            public readonly StringBuilder Text = new();
        }

        /// <summary>A form control recorded before labels are resolved: <c>for</c> references are
        /// resolved after the scan, once every label is known.</summary>
        private readonly record struct ControlPending(string Label, string? Id, bool Named, bool Exempt, bool InLabel)
        {
            public string Label { get; init; } = Label;
            public string? Id { get; init; } = Id;
            public bool Named { get; init; } = Named;
            public bool Exempt { get; init; } = Exempt;
            public bool InLabel { get; init; } = InLabel;
        }

        /// <summary>One start tag's attributes stored as (nameStart, nameLen, valueStart, valueLen)
        /// quadruples, in document order. Only a value that is read is entity-decoded.</summary>
        private sealed class AttributeSpans
        {
            private string source = string.Empty;
            private int[] spans = new int[64];

            public int Count { get; private set; }

            /// <summary>Starts a new tag's attribute list over <paramref name="content"/>.</summary>
            public void Reset(string content)
            {
                source = content;
                Count = 0;
            }

            public void Add(int nameStart, int nameLength, int valueStart, int valueLength)
            {
                // Each attribute takes four ints. The initial 64 ints hold 16 attributes, and the
                // array doubles when more are needed.
                if ((Count + 1) * 4 > spans.Length) Array.Resize(ref spans, spans.Length * 2);

                var i = Count * 4;
                spans[i] = nameStart;
                spans[i + 1] = nameLength;
                spans[i + 2] = valueStart;
                spans[i + 3] = valueLength;
                Count++;
            }

            public ReadOnlySpan<char> NameAt(int index) => source.AsSpan(spans[index * 4], spans[index * 4 + 1]);

            /// <summary>The value, entity-decoded when it contains <c>&amp;</c>; an attribute without
            /// a value reads as empty.</summary>
            public string ValueAt(int index)
            {
                var start = spans[index * 4 + 2];
                // A start of -1 marks an attribute that has no value at all.
                if (start < 0) return string.Empty;

                var raw = source.AsSpan(start, spans[index * 4 + 3]);
                return raw.Contains('&') ? Decode(raw) : raw.ToString();
            }

            public bool Has(string name) => IndexOf(name) >= 0;

            public string? Get(string name)
            {
                var index = IndexOf(name);
                return index >= 0 ? ValueAt(index) : null;
            }

            /// <summary>The first attribute with the name, ignoring ASCII case, or -1.</summary>
            private int IndexOf(string name)
            {
                for (var i = 0; i < Count; i++)
                {
                    if (NameAt(i).Equals(name.AsSpan(), StringComparison.OrdinalIgnoreCase)) return i;
                }

                return -1;
            }
        }
}
