/*
 * Rewrites a free-text search query into a canonical form with upper-case AND, OR and NOT.
 * NormalizeQuery tokenizes the text, repairs unbalanced parentheses and drops trailing AND/OR. A
 * recursive-descent parser (ParseOr → ParseAnd → ParseNot → ParseTerm) then walks the shared token
 * list and cursor fields to build a node tree, whose Normalize calls render the result. Adjacent
 * plain words merge into one phrase, and parentheses are written again only around OR groups under
 * AND and around binary groups under NOT. Any exception returns the trimmed input instead.
 */
using System;
using System.Collections.Generic;

namespace Welbetor.Common.Utils
{
    /// <summary>
    /// Helper for parsing and normalizing search queries with AND/OR/NOT operators.
    /// Uses a tokenizer that supports parentheses and boolean operators.
    /// </summary>
    internal class QueryHelper
    {
        /// <summary>
        /// Both fields hold the state of one NormalizeQuery call, and the Parse methods read and
        /// advance them, so calls on one instance must not overlap.
        /// </summary>
        private List<Token> _tokens = new List<Token>();
        private int _currentToken;

        public string NormalizeQuery(string query)
        {
            if (string.IsNullOrWhiteSpace(query))
                return string.Empty;

            try
            {
                // Example: "cats and (dogs or" tokenizes to cats, AND, (, dogs, OR; the unmatched
                // '(' is dropped, the trailing OR is trimmed below, and the result is "cats AND
                // dogs".
                _tokens = Tokenize(query);

                // Trim dangling operators at the end
                while (_tokens.Count > 0 && IsIncompleteOperator(_tokens[^1]))
                    _tokens.RemoveAt(_tokens.Count - 1);

                if (_tokens.Count == 0)
                    return string.Empty;

                // The cursor must be reset because it keeps its value from the previous call.
                _currentToken = 0;
                // Parsing stops at the first token the grammar cannot continue with, and any
                // tokens after that point are not written out.
                return ParseOr().Normalize();
            }
            catch (Exception)
            {
                // Fallback to original query on any parsing error
                return query.Trim();
            }
        }

        /// <summary>
        /// NOT is not trimmed here; a trailing NOT reaches ParseNot, which keeps it as the literal
        /// word "NOT".
        /// </summary>
        private bool IsIncompleteOperator(Token token)
        {
            return token.Type == TokenType.And ||
                   token.Type == TokenType.Or;
        }

        private List<Token> Tokenize(string query)
        {
            var tokens = new List<Token>();
            string current = string.Empty;

            // Flushes the word buffer as a trimmed Term; a buffer holding only whitespace is
            // neither emitted nor cleared.
            void AddTerm()
            {
                if (!string.IsNullOrWhiteSpace(current))
                {
                    tokens.Add(new Token(TokenType.Term, current.Trim()));
                    current = string.Empty;
                }
            }

            for (int i = 0; i < query.Length; i++)
            {
                int remaining = query.Length - i;
                // The window is three characters, or empty when fewer remain, so it can only match
                // AND or NOT.
                ReadOnlySpan<char> opCheck = remaining >= 3 ? query.AsSpan(i, Math.Min(3, remaining)) : ReadOnlySpan<char>.Empty;

                // An operator must start a new word and be followed by whitespace or the end:
                // "sandwich" and "android" stay words, and "NOT(x)" yields the word "NOT" because
                // '(' is not whitespace.
                bool beforeBoundary = string.IsNullOrWhiteSpace(current);
                bool afterBoundary = (i + opCheck.Length >= query.Length) || char.IsWhiteSpace(query[i + opCheck.Length]);

                if (opCheck.Equals("AND".AsSpan(), StringComparison.OrdinalIgnoreCase) && beforeBoundary && afterBoundary)
                {
                    AddTerm();
                    tokens.Add(new Token(TokenType.And));
                    // Together with the loop's own increment, this skips the rest of the
                    // three-letter keyword.
                    i += 2;
                }
                else if (opCheck.Equals("NOT".AsSpan(), StringComparison.OrdinalIgnoreCase) && beforeBoundary && afterBoundary)
                {
                    AddTerm();
                    tokens.Add(new Token(TokenType.Not));
                    i += 2;
                }
                else if (remaining >= 2 && query.AsSpan(i, 2).Equals("OR".AsSpan(), StringComparison.OrdinalIgnoreCase))
                {
                    if (beforeBoundary && (i + 2 >= query.Length || char.IsWhiteSpace(query[i + 2])))
                    {
                        AddTerm();
                        tokens.Add(new Token(TokenType.Or));
                        i++;
                    }
                    else
                    {
                        current += query[i];
                    }
                }
                else
                {
                    char c = query[i];
                    switch (c)
                    {
                        case '(':
                            AddTerm();
                            tokens.Add(new Token(TokenType.LParen));
                            break;

                        case ')':
                            AddTerm();
                            tokens.Add(new Token(TokenType.RParen));
                            break;

                        // Only a space splits words; tabs and other whitespace stay in the buffer
                        // and are removed only by the trim in AddTerm.
                        case ' ':
                            AddTerm();
                            break;

                        default:
                            current += c;
                            break;
                    }
                }
            }

            AddTerm(); // final term

            // Balance unbalanced parentheses
            // (1) Remove unmatched '('
            // (2) Remove excess ')' from the end
            int balance = 0;
            // Scanning from the right, balance goes positive only at a '(' with no unused ')'
            // after it, and that '(' is removed. Example: a ( b becomes a b. Afterwards balance is
            // zero or negative, its magnitude being the count of surplus ')'.
            for (int i = tokens.Count - 1; i >= 0; i--)
            {
                if (tokens[i].Type == TokenType.LParen)
                    balance++;
                else if (tokens[i].Type == TokenType.RParen)
                    balance--;

                if (balance > 0)
                {
                    tokens.RemoveAt(i);
                    balance--;
                }
            }

            // Surplus ')' at the very end are removed here; any other stray ')' is removed below.
            while (balance < 0 && tokens.Count > 0 && tokens[^1].Type == TokenType.RParen)
            {
                tokens.RemoveAt(tokens.Count - 1);
                balance++;
            }

            // Drop any ')' that has no '(' before it to close.
            int depth = 0;
            // Example: ") a (" loses its '(' above, but its ')' is not at the end, so it is
            // removed here, leaving just a.
            for (int i = 0; i < tokens.Count; i++)
            {
                if (tokens[i].Type == TokenType.LParen)
                    depth++;
                else if (tokens[i].Type == TokenType.RParen)
                {
                    if (depth == 0)
                    {
                        tokens.RemoveAt(i);
                        // Stepping back keeps the index on the token that slid into the removed
                        // slot.
                        i--;
                        continue;
                    }
                    depth--;
                }
            }

            return tokens;
        }

        // Grammar:
        // OR  := AND ("OR" AND)*
        // AND := NOT ("AND" NOT)*
        // NOT := "NOT"? Term
        // Term:= "(" OR ")" | string

        private Node ParseOr()
        {
            // Chains are left-associative: a OR b OR c becomes ((a OR b) OR c).
            Node node = ParseAnd();

            while (_currentToken < _tokens.Count && _tokens[_currentToken].Type == TokenType.Or)
            {
                _currentToken++;

                // An OR with nothing after it is dropped and the left side is returned.
                if (_currentToken >= _tokens.Count)
                    return node;

                var right = ParseAnd();
                node = new BinaryNode(node, right, "OR");
            }

            return node;
        }

        /// <summary>
        /// AND binds tighter than OR, so a OR b AND c parses as a OR (b AND c).
        /// </summary>
        private Node ParseAnd()
        {
            Node node = ParseNot();

            while (_currentToken < _tokens.Count && _tokens[_currentToken].Type == TokenType.And)
            {
                _currentToken++;

                if (_currentToken >= _tokens.Count)
                    return node;

                var right = ParseNot();
                node = new BinaryNode(node, right, "AND");
            }

            return node;
        }

        /// <summary>
        /// NOT covers a single term or parenthesized group: NOT a AND b is (NOT a) AND b.
        /// </summary>
        private Node ParseNot()
        {
            if (_currentToken < _tokens.Count &&
                _tokens[_currentToken].Type == TokenType.Not)
            {
                _currentToken++;
                if (_currentToken >= _tokens.Count)
                    return new TermNode("NOT"); // preserve fallback behavior
                var operand = ParseTerm();
                return new NotNode(operand);
            }

            return ParseTerm();
        }

        /// <summary>
        /// Reads one operand: a parenthesized sub-expression, a run of words, or an empty term for
        /// anything else.
        /// </summary>
        private Node ParseTerm()
        {
            if (_currentToken >= _tokens.Count)
                return new TermNode(string.Empty);

            var token = _tokens[_currentToken];

            if (token.Type == TokenType.LParen)
            {
                _currentToken++;

                if (_currentToken >= _tokens.Count)
                    return new TermNode("("); // preserve fallback behavior

                var inner = ParseOr();

                // A missing ')' is tolerated and the group ends wherever ParseOr stopped.
                if (_currentToken < _tokens.Count &&
                    _tokens[_currentToken].Type == TokenType.RParen)
                {
                    _currentToken++;
                }

                return inner;
            }

            // Words not separated by an operator become one phrase term, so "new york" stays a
            // single operand.
            if (token.Type == TokenType.Term)
            {
                // consecutive words form a phrase, e.g. "to the"
                var words = new List<string> { token.Value };
                _currentToken++;

                while (_currentToken < _tokens.Count &&
                       _tokens[_currentToken].Type == TokenType.Term)
                {
                    words.Add(_tokens[_currentToken].Value);
                    _currentToken++;
                }

                // These three branches give the same result, the words joined by single spaces.
                if (words.Count == 1)
                    return new TermNode(words[0]);

                if (words.Count == 2)
                    return new TermNode(words[0] + " " + words[1]);

                return new TermNode(string.Join(" ", words));
            }

            // Any other token, such as a misplaced operator, is consumed and yields an empty term.
            // Example: "a AND OR b" renders as "a AND ", and b is not emitted.
            _currentToken++;
            return new TermNode(string.Empty);
        }

        private enum TokenType
        {
            Term,
            And,
            Or,
            Not,
            LParen,
            RParen
        }

        /// <summary>
        /// Value is only filled for Term tokens; operator and parenthesis tokens keep the empty
        /// default.
        /// </summary>
        private class Token
        {
            public TokenType Type { get; }
            public string Value { get; }

            public Token(TokenType type, string value = "")
            {
                Type = type;
                Value = value;
            }
        }

        /// <summary>
        /// Each node renders its own subtree as normalized query text.
        /// </summary>
        private abstract class Node
        {
            public abstract string Normalize();
        }

        private class TermNode : Node
        {
            private readonly string _term;

            public TermNode(string term)
            {
                _term = term;
            }

            /// <summary>
            /// The text is emitted verbatim, which includes the empty string and the literal
            /// fallbacks "NOT" and "(".
            /// </summary>
            public override string Normalize()
            {
                return _term;
            }
        }

        private class NotNode : Node
        {
            private readonly Node _operand;

            public NotNode(Node operand)
            {
                _operand = operand;
            }

            public override string Normalize()
            {
                // Parentheses are written where needed, so the grouping in the input is kept.
                // "(a OR b) AND c" comes out as "(a OR b) AND c".
                return _operand is BinaryNode
                    ? "NOT (" + _operand.Normalize() + ")"
                    : "NOT " + _operand.Normalize();
            }
        }

        private class BinaryNode : Node
        {
            private readonly Node _left;
            private readonly Node _right;
            private readonly string _operator;

            public BinaryNode(Node left, Node right, string op)
            {
                _left = left;
                _right = right;
                _operator = op;
            }

            public override string Normalize()
            {
                string left = _left.Normalize();
                string right = _right.Normalize();

                // Since OR binds more loosely than AND, an OR child of an AND must be
                // parenthesized to keep its grouping. OR children of OR and AND children of OR
                // need none, so redundant input parentheses disappear: (a AND b) OR c becomes a
                // AND b OR c.
                if (_operator != "OR")
                {
                    if (_left is BinaryNode { _operator: "OR" })
                        left = "(" + left + ")";
                    if (_right is BinaryNode { _operator: "OR" })
                        right = "(" + right + ")";
                }

                // The operator text comes from the constants passed in by the parser, so "and" or
                // "Or" typed by the user comes out upper case.
                return _operator == "OR"
                    ? left + " OR " + right
                    : _operator == "AND"
                    ? left + " AND " + right
                    : $"{left} {_operator} {right}";
            }
        }
    }
}
