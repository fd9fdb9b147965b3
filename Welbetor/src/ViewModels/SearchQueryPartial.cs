/*
 * Represents one term of a search query and produces the text the database needs for it. The
 * string constructor parses a term written as [AND|OR] field:op value and picks the field, type,
 * operator and a normalized Value. The other constructor takes those values already resolved by
 * SearchQueryParser. Search asks each term for its pieces: GetTokenizedSearch and GetTokenizedSql
 * on the ParseQuery path, and GetConditionSql and GetMatchSearch on the SearchQueryParser path.
 * Every term's parameters are named from its Id, as argNstring and argNnumeric, so distinct Ids
 * keep the terms' bindings apart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Welbetor.Models;

namespace Welbetor.ViewModels
{
    public class SearchQueryPartial
    {
        /// <summary>
        /// Parses the term with one pattern: an optional leading AND or OR, an optional lower-case
        /// field name before a colon, an optional run of &lt;, =, &gt; or ∈, and then the value.
        /// "AND status:&gt;=400" gives boolean And, field status, op &gt;= and value 400. Field
        /// names match only in lower case, so "Title:x" has no field and becomes a full-text search
        /// for the whole text.
        /// </summary>
        public SearchQueryPartial(string queryFragment, int id) 
        {
            Id = id;
            string searchStatement = queryFragment.Trim();
            Regex regexParseSearch = new Regex(@"^(?:(?<boolean>AND|OR)\b)?\s*(?<field>[a-z]+(?=\s*\:))?(?<colon>\s*\:)?\s*(?<op>[<=>∈]+)?\s*(?<value>.+)$");
            Match match = regexParseSearch.Match(searchStatement);

            // query is the value alone. value keeps the operator in front and is used only for
            // headers, content and the exploded fields.
            string query = match.Groups["value"].Value.Trim();
            string value = (match.Groups["op"].Value + match.Groups["value"].Value).Trim();
            
            Value = query;

            Boolean = match.Groups["boolean"].ToString() switch
            {
                "AND" => SearchBoolean.And,
                "OR" => SearchBoolean.Or,
                _ => SearchBoolean.None,
            };

            (Type, Field) = match.Groups["field"].ToString().ToLower() switch
            {
                "headers" => (SearchFieldType.Search, SearchField.Headers),
                "title" or "name" => (SearchFieldType.Search, SearchField.NameExploded),
                "href" or "url" => (SearchFieldType.Search, SearchField.HrefExploded),
                "qhref" => (SearchFieldType.Field, SearchField.QHref),
                "content" => (SearchFieldType.Search, SearchField.Content),
                "norobots" => (SearchFieldType.Boolean, SearchField.NoRobots),
                "status" => (SearchFieldType.Numeric, SearchField.Status),
                "size" => (SearchFieldType.Numeric, SearchField.Size),
                "time" => (SearchFieldType.Numeric, SearchField.Time),
                "to" => (SearchFieldType.Search, SearchField.LinkedTo),
                "from" => (SearchFieldType.Search, SearchField.LinkedFrom),
                "assets" => (SearchFieldType.Numeric, SearchField.AssetsHealth),
                "links" => (SearchFieldType.Numeric, SearchField.LinksHealth),
                "redirect" => (SearchFieldType.Boolean, SearchField.Redirect),
                _ => (SearchFieldType.Search, SearchField.Fulltext),
            };

            // title:cat becomes "c a t" in quotes. links:broken becomes 2, links:ok becomes 1, and
            // any other word becomes 0.
            Value = Field switch
            {
                SearchField.Headers or SearchField.Content => value,
                SearchField.NameExploded or SearchField.HrefExploded => "\"" + Search.IndexSpacer(value).Trim(new char[] { ' ', '"' }) + "\"",
                SearchField.AssetsHealth or SearchField.LinksHealth => ResolveLinkStatusFromText(Value),
                _ => Value,
            };

            switch (Type)
            {
                // A numeric term without a known comparator tests equality, so status:404 means
                // Status = 404.
                case SearchFieldType.Numeric:
                    var numericOperatorDictionary = new Dictionary<string, SearchOperator>
                    {
                        { "=", SearchOperator.Equals },
                        { ">=", SearchOperator.GreaterThanOrEqual },
                        { "<=", SearchOperator.LessThanOrEqual },
                        { ">", SearchOperator.GreaterThan },
                        { "<", SearchOperator.LessThan },
                    };
                    if (numericOperatorDictionary.TryGetValue(match.Groups["op"].ToString(), out SearchOperator numericOperatorValue))
                        Op = numericOperatorValue;
                    else
                        Op = SearchOperator.Equals;
                    break;
                // A text term without = becomes LIKE %value%.
                case SearchFieldType.Text:
                    var textOperatorDictionary = new Dictionary<string, SearchOperator>
                    {
                        { "=", SearchOperator.Equals },
                    };
                    if (textOperatorDictionary.TryGetValue(match.Groups["op"].ToString(), out SearchOperator textOperatorValue))
                        Op = textOperatorValue;
                    else
                    {
                        Op = SearchOperator.Like;
                        Value = "%" + Value + "%";
                    }
                    break;
                // Boolean fields are stored as numeric 1 or 0. Only 1 or lower-case true counts as
                // 1; anything else counts as 0.
                case SearchFieldType.Boolean:
                    Op = SearchOperator.Equals;
                    Type = SearchFieldType.Numeric;
                    Value = (Value == "1" || Value == "true") ? "1" : "0";
                    break;
                case SearchFieldType.Field:
                    Op = SearchOperator.In;
                    break;
                case SearchFieldType.Search:
                default:
                    Op = SearchOperator.Match;
                    string? quoteCharacter = @"""";

                    string harmonisedValue;
                    // Exploded fields lose their punctuation, except for characters listed in
                    // Resource.FtsNonstandardTokens.
                    if (Field == SearchField.NameExploded || Field == SearchField.HrefExploded)
                        harmonisedValue = new string(Value.Where(c => !char.IsPunctuation(c) || Models.Resource.FtsNonstandardTokens.Contains(c)).ToArray());
                    else
                        harmonisedValue = Value;

                    // The test is true when at least two quote marks came off the ends. "cat" in
                    // quotes is re-quoted with its inside escaped, while cat" with one quote is
                    // escaped whole into cat"".
                    if (harmonisedValue.Trim(quoteCharacter.ToCharArray()).Length <= harmonisedValue.Length - 2)
                        harmonisedValue = @"""" + Search.IndexDeQuote(harmonisedValue.Trim(quoteCharacter.ToCharArray())) + @"""";
                    else
                        harmonisedValue = Search.IndexDeQuote(harmonisedValue);

                    // Any run of two or more asterisks shrinks to one. A lone * then becomes
                    // empty, which GetTokenizedSearch drops.
                    Regex regexMultipleLeadingStars = new Regex(@"[\*]{2,}", RegexOptions.None);
                    harmonisedValue = regexMultipleLeadingStars.Replace(harmonisedValue, "*");

                    harmonisedValue = (harmonisedValue == "*") ? string.Empty : harmonisedValue;

                    Value = harmonisedValue;
                    break;
            }
        }

        /// <summary>
        /// A term SearchQueryParser has already read: field, type, operator, link and value come
        /// resolved, so nothing is parsed here. rawValue is the value as it was typed; without
        /// one the resolved value stands for it.
        /// </summary>
        public SearchQueryPartial(int id, SearchField field, SearchFieldType type, SearchOperator op, SearchBoolean boolean, string value, string? rawValue = null)
        {
            Id = id;
            Field = field;
            Type = type;
            Op = op;
            Boolean = boolean;
            Value = value;
            RawValue = rawValue ?? value;
        }

        /// <summary>
        /// Boolean is settable because Search resets the first term's boolean and sets Or on the
        /// quote variants.
        /// </summary>
        public SearchBoolean Boolean { get; set; }
        public SearchOperator Op { get; }
        public SearchField Field { get; }
        public SearchFieldType Type { get; }
        public String Value { get; }
        public int Id { get; set; }
        /// <summary>
        /// The value as the query gave it, before it was resolved into Value.
        /// </summary>
        public string? RawValue { get; }
        /// <summary>
        /// How many parenthesised groups open before this term and close after it.
        /// </summary>
        public int GroupsOpen { get; set; }
        public int GroupsClose { get; set; }

        public string ResolveLinkStatusFromText(string statusQuery)
        {
            return statusQuery switch
            {
                "broken" => "2",
                "ok" => "1",
                _ => "0",
            };
        }

        /// <summary>
        /// Returns this term's piece of a full-text MATCH string, led by its AND or OR. An Or
        /// headers:gzip term gives OR (Headers:"gzip"), a bare cat with no boolean gives "cat", and
        /// to:x looks for &lt;x&gt; in the Links and Assets columns. A value made only of quotes
        /// and asterisks gives an empty string. Field names are written as the enum's name, so they
        /// must match the index's column names.
        /// </summary>
        public string GetTokenizedSearch()
        {
            if (Value.Replace("\"", string.Empty).Replace("*", string.Empty) == string.Empty)
                return string.Empty;

            var statement = new List<string>();

            switch (Boolean)
            {
                case SearchBoolean.And:
                    statement.Add("AND");
                    break;
                case SearchBoolean.Or:
                    statement.Add("OR");
                    break;
            }

            string value = Value;
            switch (Field)
            {
                case SearchField.Fulltext:
                    statement.Add(string.Format("\"{0}\"", value));
                    break;
                case SearchField.LinkedTo:
                    statement.Add(string.Format(@"((Links:""<{0}>"") OR (Assets:""<{0}>""))", value));
                    break;
                case SearchField.Headers:
                case SearchField.Name:
                case SearchField.NameExploded:
                case SearchField.Href:
                case SearchField.HrefExploded:
                case SearchField.Content:
                    statement.Add(string.Format(@"({0}:""{1}"")", Field, value));
                    break;
            }
            return string.Join(" ", statement);
        }

        public string GetTokenizedSql()
        {
            var op = new Dictionary<SearchOperator, string>
            {
                { SearchOperator.Equals, "=" },
                { SearchOperator.GreaterThanOrEqual, ">=" },
                { SearchOperator.LessThanOrEqual, "<=" },
                { SearchOperator.GreaterThan, ">" },
                { SearchOperator.LessThan, "<" },
                { SearchOperator.Like, "LIKE" },
                { SearchOperator.In, "IN" },
            };

            var statement = new List<string>();

            switch (Boolean)
            {
                case SearchBoolean.And:
                    statement.Add("AND");
                    break;
                case SearchBoolean.Or:
                    statement.Add("OR");
                    break;
            }

            statement.Add("(");

            switch (Field)
            {
                case SearchField.Fulltext:
                    statement.Add(string.Format(@"Id IN 
                        (SELECT Id from ResourcesFullText WHERE ResourcesFullText MATCH @{0})", GetTokenNameString()));
                    break; 
                case SearchField.Headers:
                case SearchField.Content:
                    statement.Add(string.Format(@"Id IN 
                        (SELECT Id from ResourcesFullText WHERE {0} MATCH @{1})", Field.ToString().ToLower(), GetTokenNameString()));
                    break;
                case SearchField.Links:
                    statement.Add(string.Format(@"
                        Links {0} @{1}
                        OR Assets {0} @{1}", op[Op], GetTokenNameString()));
                    break;
                case SearchField.QHref:
                    // Only a value of exactly this shape is written into the SQL, and only its \w+
                    // table name is taken from it. Any other value leaves the parentheses empty.
                    var regexQHrefAsTemporaryTable = new Regex(@"^\(SELECT Item FROM (?<table>\w+)\)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
                    Match qhrefMatch = regexQHrefAsTemporaryTable.Match(GetTokenValueString());
                    if (qhrefMatch.Success)
                        statement.Add(string.Format(@"Href {0} (SELECT Item FROM {1})", op[Op], qhrefMatch.Groups["table"].Value));
                    break;
                case SearchField.Href:
                case SearchField.Redirect:
                case SearchField.NoRobots:
                case SearchField.Status:
                case SearchField.Size:
                case SearchField.Time:
                case SearchField.AssetsHealth:
                case SearchField.LinksHealth:
                    // Numeric terms refer to the int parameter and all others to the string
                    // parameter.
                    statement.Add(string.Format(@"{0} {1} @{2}", 
                        Field.ToString().ToLower(), 
                        op[Op],
                        this.Type == SearchFieldType.Numeric ? GetTokenNameNumeric() : GetTokenNameString()
                    ));
                    break;
            }

            statement.Add(")");

            return string.Join(" ", statement);
        }

        /// <summary>
        /// The condition on a Resources row this term stands for, without its AND, OR or NOT. A
        /// search term looks its value up in the full-text index (the MATCH text is
        /// GetMatchSearch); a value of nothing but quotes and asterisks matches every row.
        /// </summary>
        public string GetConditionSql()
        {
            var op = new Dictionary<SearchOperator, string>
            {
                { SearchOperator.Equals, "=" },
                { SearchOperator.NotEquals, "!=" },
                { SearchOperator.GreaterThanOrEqual, ">=" },
                { SearchOperator.LessThanOrEqual, "<=" },
                { SearchOperator.GreaterThan, ">" },
                { SearchOperator.LessThan, "<" },
            };

            // Unparseable terms, and a qhref: value that isn't a temporary-table select, give 0,
            // which matches no row. Built-in numeric fields compare against the int parameter, so
            // an Id 1 term for status >= 400 gives Status >= @arg1numeric.
            switch (Field)
            {
                case SearchField.Unparseable:
                    return "0";
                case SearchField.QHref:
                    var regexQHrefAsTemporaryTable = new Regex(@"^\(SELECT Item FROM (?<table>\w+)\)$", RegexOptions.IgnoreCase);
                    Match qhrefMatch = regexQHrefAsTemporaryTable.Match(GetTokenValueString());
                    return qhrefMatch.Success ? $"Href IN (SELECT Item FROM {qhrefMatch.Groups["table"].Value})" : "0";
                case SearchField.Id:
                case SearchField.Type:
                case SearchField.Status:
                case SearchField.Size:
                case SearchField.Time:
                case SearchField.NoRobots:
                case SearchField.Redirect:
                case SearchField.AssetsHealth:
                case SearchField.LinksHealth:
                    return $"{Field} {op[Op]} @{GetTokenNameNumeric()}";
            }

            if (Type != SearchFieldType.Search)
            {
                // The linked-service fields: a fractional one compares the typed number, the rest
                // the whole number.
                var query = Auxiliary.Fields.QueryFor(Field);
                if (query == null)
                    return "0";
                return query.Condition(op[Op], "@" + (query.Fractional ? GetTokenNameString() : GetTokenNameNumeric()));
            }

            if (Value.Replace("\"", string.Empty).Replace("*", string.Empty).Trim() == string.Empty)
                return "1";

            return $"Id IN (SELECT Id FROM ResourcesFullText WHERE ResourcesFullText MATCH @{GetTokenNameString()})";
        }

        /// <summary>
        /// The full-text expression of a search term: its value as one phrase, a trailing * making
        /// the last word a prefix, limited to the columns the field covers. Bare words look in the
        /// title, the addresses, the headers, the content and the outbound links.
        /// </summary>
        public string GetMatchSearch()
        {
            // A Fulltext term cat* gives {Name Href Url Headers Content Links} : "cat" *, and a
            // Content term gzip gives Content : "gzip".
            string phrase = Value.Trim();
            bool prefix = phrase.EndsWith('*');
            string term = "\"" + phrase.TrimEnd('*') + "\"" + (prefix ? " *" : string.Empty);

            return Field switch
            {
                SearchField.Fulltext => "{Name Href Url Headers Content Links} : " + term,
                SearchField.LinkedTo => "{Links Assets} : " + term,
                _ => $"{Field} : {term}",
            };
        }

        public string GetTokenValueString()
        {
            return Value;
        }

        /// <summary>
        /// A value that isn't a whole number binds as 0.
        /// </summary>
        public int GetTokenValueNumeric()
        {
            int.TryParse(Value, out int v);
            return v;
        }

        public string GetTokenNameNumeric() => GetArgName() + "numeric";
        
        public string GetTokenNameString() => GetArgName() + "string";

        /// <summary>
        /// Leaves out Id and Boolean, so Search's memo keys add the boolean themselves.
        /// </summary>
        public override string ToString() => $"{Field}-{Op}-{Type}-{Value}";
        
        /// <summary>
        /// Id 3 gives arg3, and from that arg3string and arg3numeric.
        /// </summary>
        private string GetArgName() => string.Format("arg{0}", Id);

    }
}
