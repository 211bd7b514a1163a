using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using PrilaNex.AppModel.Sql;


namespace PrilaNex.AppModel
{
    /// <summary>
    /// Describes a picker whose choices come from one column of a database table, or from a custom
    /// query template in the same brace-clause syntax.
    /// </summary>
    public class DbCellPickerInfo
    {
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string ConnectionName { get; set; }
        public string Schema { get; set; }
        public string Table { get; set; }
        public string Column { get; set; }
        public DbCellPickerMatchType MatchType { get; set; }
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool PreventOtherValues { get; set; }
        public string CustomQuery { get; set; }
        public string GroupColumn { get; set; }

        public PickerDefinitionType PickerType => PickerDefinitionType.Database;

        /// <summary>
        /// Builds the default template. Text in braces is an optional clause that the query builder
        /// keeps, rewrites or turns into "1 = 1" depending on paging mode and row count.
        /// </summary>
        public string GetQueryTemplate()
        {
            string alias = "Value".AsQuoted();
            string aliasGroup = "Group".AsQuoted();
            // With no group column the select list holds only the value column, so rows carry a
            // null Group.
            string groupExpression = string.IsNullOrEmpty(GroupColumn) ? "" : $", {GroupColumn.AsQuoted()} as {aliasGroup}"; 

            return
                // use distinct to deduplicate records - we should do it for records that have the same values in the selected columns
                "select distinct {top (@_count_)} " + Column.AsQuoted() + " as " + alias + groupExpression +
                    // select table identifier
                    " from " + Schema.AsQuoted() + "." + Table.AsQuoted() +
                    // and add WHERE {...} clause (if exists, empty clause is ignored) with constraints:
                    //     using startswith or contains operator for matching
                    //     greater than lastSeen
                    //     less than firstSeen
                    //     historical (hidden) variables with _ as first and last character are reserved for the application code for future use and are not supported in advanced queries
                    " where {" + Column.AsQuoted() + " " + (MatchType == DbCellPickerMatchType.Prefix ? "startswith" : MatchType == DbCellPickerMatchType.WordPrefix ? "wordstartswith" : "contains") + " @_input_} and " + 
                        "{" + Column.AsQuoted() + " > @_lastseen_} and " + 
                        "{" + Column.AsQuoted() + " < @_firstseen_} {order by " + Column.AsQuoted() + "} {limit @_count_}";
        }

        private static RegexOptions regexOptions = RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant;
        private static Regex variableSyntax = new Regex(@"@[a-z0-9_]+", regexOptions);
        private static Regex topClauseSyntax = new Regex(@"^\s*top\s*\(\s*@_count_\s*\)\s*$", regexOptions);
        private static Regex limitClauseSyntax = new Regex(@"^\s*limit\s+@_count_\s*$", regexOptions);
        /// <summary>
        /// The column name must be one token without spaces. A clause like "order by x desc" has
        /// whitespace after x and is classified as Other, not OrderBy.
        /// </summary>
        private static Regex ordeByClauseSyntax = new Regex(@"^\s*order\s+by\s+[^\s]+$", regexOptions);
        private static Regex startsWithClauseSyntax = new Regex(@"^\s*[^\s]+\s+startswith\s+@[a-z0-9_]+\s*$", regexOptions);
        private static Regex containsClauseSyntax = new Regex(@"^\s*[^\s]+\s+contains\s+@[a-z0-9_]+\s*$", regexOptions);
        private static Regex wordStartsWithClauseSyntax = new Regex(@"^\s*[^\s]+\s+wordstartswith\s+@[a-z0-9_]+\s*$", regexOptions);

        public List<TemplatePart> ParseQueryIntoParts()
        {
            // A blank or whitespace-only CustomQuery falls back to the generated template.
            return ParseQueryTemplateActual(string.IsNullOrWhiteSpace(CustomQuery) ? GetQueryTemplate() : CustomQuery);
        }

        public class TemplatePart
        {
            public TemplatePart(string value, PartType type)
            {
                Value = value;
                PartType = type;

                // syntax of all possible clauses:
                // "order by x" or "order by x desc"
                // "top (@_count_)" or "limit @_count_"
                // "x startswith @y" / "x contains @y"
                // "x wordstartswith @y"
                // anything else not supported
            }

            /// <summary>
            /// Classifies a brace clause by matching the joined text of its parts. A clause that
            /// matches no pattern stays Other and is emitted as written, apart from the seen-value
            /// handling.
            /// </summary>
            public TemplatePart(List<TemplatePart> clauseParts)
            {
                ClauseParts = new List<TemplatePart>(clauseParts);
                Value = string.Join("", ClauseParts.Select(p => p.Value));
                PartType = PartType.Clause;
                ClauseType = ClauseType.Other;
                ClauseVariableNames = ClauseParts.Where(p => p.PartType == PartType.Variable).Select(p => p.Value).ToList();

                // Top and Limit are recognized only when @_count_ is present. A clause that names
                // @_count_ in any other form stays Other.
                if (ClauseVariableNames.Contains("@_count_"))
                {
                    if (topClauseSyntax.IsMatch(Value))
                    {
                        ClauseType = ClauseType.Top;
                        return;
                    }
                    if (limitClauseSyntax.IsMatch(Value))
                    {
                        ClauseType = ClauseType.Limit;
                        return;
                    }
                }
                else
                {
                    // Order by is recognized only when the clause has no variables.
                    if (ClauseVariableNames.Count == 0 && ordeByClauseSyntax.IsMatch(Value))
                    {
                        ClauseType = ClauseType.OrderBy;
                        return;
                    }

                    string matchKeyword = "";
                    
                    if (startsWithClauseSyntax.IsMatch(Value))
                    {
                        ClauseType = ClauseType.StartsWith;
                        matchKeyword = "startswith";
                    }
                    else if (containsClauseSyntax.IsMatch(Value))
                    {
                        ClauseType = ClauseType.Contains;
                        matchKeyword = "contains";
                    }
                    else if (wordStartsWithClauseSyntax.IsMatch(Value))
                    {
                        ClauseType = ClauseType.WordStartsWith;
                        matchKeyword = "wordstartswith";
                    }

                    // in our internal handling of the queries at runtime, "like x" must be in its own template point
                    // that's why we fix the parsed parts to fine-tune the type of split into parts
                    if (matchKeyword.Length > 0)
                    {
                        // Iterates backwards so that inserting parts does not shift the indexes
                        // still to be visited. After inserting the prefix, i++ points back at the
                        // original part.
                        for (int i = ClauseParts.Count - 1; i >= 0; i--)
                        {
                            TemplatePart part = ClauseParts[i];
                            if (part.PartType == PartType.Plain)
                            {
                                int indexOf = part.Value.IndexOf(matchKeyword, StringComparison.InvariantCultureIgnoreCase);
                                if (indexOf >= 0)
                                {
                                    if (indexOf > 0)
                                    {
                                        ClauseParts.Insert(i, new TemplatePart(part.Value.Substring(0, indexOf), PartType.Plain));
                                        i++;
                                    }
                                    ClauseParts[i] = new TemplatePart(matchKeyword, PartType.Plain);
                                    if (part.Value.Length > indexOf + matchKeyword.Length)
                                    {
                                        ClauseParts.Insert(i + 1, new TemplatePart(part.Value.Substring(indexOf + matchKeyword.Length), PartType.Plain));
                                    }
                                }
                            }
                        }
                    }
                }
            }

            public string Value { get; }
            public PartType PartType { get; }
            public List<TemplatePart> ClauseParts { get; }
            public ClauseType ClauseType { get; }
            public List<string> ClauseVariableNames { get; }

            public bool HasPlainValue(string value)
            {
                // Comparison uses EqualsI. The query builder compares against the enum name, e.g.
                // "StartsWith", which must equal the keyword "startswith" when case is ignored.
                return PartType == PartType.Plain && Value.EqualsI(value);
            }

            public override string ToString()
            {
                return Value;
            }
        }

        public enum PartType
        {
            Plain = 0,
            SingleQuoted = 1,
            DoubleQuoted = 2,
            Variable = 3,
            Clause = 4
        }

        public enum ClauseType
        {
            Other = 0,
            Top = 1,
            Limit = 2,
            OrderBy = 3,
            StartsWith = 4,
            Contains = 5,
            WordStartsWith = 6
        }

        private static List<TemplatePart> ParseQueryTemplateActual(string template)
        {
            StringBuilder buffer = new StringBuilder();
            List<TemplatePart> parts = new List<TemplatePart>();
            List<TemplatePart> clauseParts = new List<TemplatePart>();

            bool inClause = false;
            int i = 0;

            void ReadQuoted(char quote)
            {
                // goes through quoted strings and all characters inside them
                // quoting style is ' or " as in SQL

                bool nextIsEscapedQuote = false;

                // Starts with i on the opening quote. On return, i is on the closing quote, and
                // the main loop's i++ moves past it.
                buffer.Append(template[i]);

                for (i++; i < template.Length; i++)
                {
                    char c = template[i];
                    buffer.Append(c);

                    // a doubled quote inside the string stands for one quote, e.g. 'John''s car'
                    if (nextIsEscapedQuote)
                    {
                        nextIsEscapedQuote = false;
                    }
                    else if (c == quote)
                    {
                        // handle nested quotes
                        if (template.ElementAtOrDefault(i+1) == quote)
                        {
                            // The flag makes the next character, the second quote of a doubled
                            // pair, be copied without ending the string.
                            nextIsEscapedQuote = true;
                        }
                        else
                        {
                            return;
                        }
                    }
                }

                // Reached when the template ends inside a quoted string.
                throw new ArgumentException("Quote was started but not closed");
            }

            void EndReadPlain()
            {
                // split bound variables from this plain value only (anything else in the string is plain) - needed for _count_, _input_, etc
                // @[a-z0-9_] is all possible characters that can be in those variable's names

                if (buffer.Length == 0)
                {
                    return;
                }
                string bufferString = buffer.ToString();
                buffer.Clear();

                int plainPartStart = 0;
                foreach (Match matchVar in variableSyntax.Matches(bufferString))
                {
                    if (matchVar.Index > plainPartStart)
                    {
                        AddPart(new TemplatePart(bufferString.Substring(plainPartStart, matchVar.Index - plainPartStart), PartType.Plain));
                    }
                    AddPart(new TemplatePart(matchVar.Value, PartType.Variable));
                    plainPartStart = matchVar.Index + matchVar.Length;
                }
                if (plainPartStart < bufferString.Length)
                {
                    AddPart(new TemplatePart(bufferString.Substring(plainPartStart), PartType.Plain));
                }
            }

            void AddPart(TemplatePart part) // handles computation of the collections - either "outer part" or one of the parts in the clause
            {
                (inClause ? clauseParts : parts).Add(part);
            }

            // algorithm:
            // while not at the end
            //   try to read a plain part (stop at }, { or quote) - this includes all plain non-clause parts
            //   if encountered a clause start, start reading the clause
            //   if encountered a quote, read it ("inside clause" or "outside clause" doesn't matter - everything between quotes is verbatim)
            // do the final part read (plain)

            while (i < template.Length)
            {
                char c = template[i];

                switch (c) {
                    case '{':
                        EndReadPlain();
                        if (inClause)
                        {
                            throw new ArgumentException("{ cannot be nested at position " + i);
                        }
                        inClause = true;
                        break;
                    case '}':
                        EndReadPlain();
                        if (!inClause)
                        {
                            throw new ArgumentException("} cannot appear without a previous { at position " + i);
                        }
                        inClause = false;
                        // A copy of clauseParts is taken by the constructor, so clearing the
                        // shared list afterwards does not affect the stored clause.
                        parts.Add(new TemplatePart(clauseParts));
                        clauseParts.Clear();
                        break;
                    case '"':
                        EndReadPlain();
                        ReadQuoted('"');
                        AddPart(new TemplatePart(buffer.ToString(), PartType.DoubleQuoted));
                        buffer.Clear();
                        break;
                    case '\'':
                        EndReadPlain();
                        ReadQuoted('\'');
                        // Single-quoted literals are also tagged DoubleQuoted. The query builder
                        // treats both kinds the same way.
                        AddPart(new TemplatePart(buffer.ToString(), PartType.DoubleQuoted));
                        buffer.Clear();
                        break;
                    default:
                        buffer.Append(c);
                        break;
                }

                i++;
            }

            // Flushes trailing plain text. An unclosed { is not reported, and any parts collected
            // after it are dropped.
            EndReadPlain();

            return parts;
        }

        /// <summary>
        /// Builds a query that returns one page of values before and/or after the given value. Each
        /// row carries Direction -1 for before and 1 for after. Mode is "all", "both", "prev" or
        /// "next". Any other mode yields only the trailing order by.
        /// </summary>
        public static (string query, ParameterDictionary parameters) ConstructQuery(
            DbCellPickerInfo picker, ISqlDialect dialect,
            int count,
            string value, string filter, string mode, long userId, Dictionary<string, string> otherInputValues)
        {
            List<TemplatePart> queryParts = picker.ParseQueryIntoParts();
            ParameterDictionary otherInputs = new ParameterDictionary();
            
            string inputValue = !string.IsNullOrEmpty(filter) ? filter : "";
            // First seen bounds the previous page from above, and last seen bounds the next page
            // from below. Both get the current value in "both" mode.
            string firstSeen = (mode == "prev" || mode == "both") ? value : "";
            string lastSeen = (mode == "next" || mode == "both") ? value : "";

            // A null query tells the caller that some referenced input has no value yet.
            if (!AddVariables(dialect, queryParts, otherInputValues, inputValue, firstSeen, lastSeen, otherInputs))
            {
                // stop query generation because it values for required inputs are not available at query-time yet
                return (null, otherInputs);
            }

            string queryPrev = "";
            string queryNext = "";

            switch (mode)
            {
                case "all":
                    // A count of -1 removes top, limit and order by, so all rows are returned.
                    queryNext = CombinePartsIntoQuery(dialect, queryParts, -1, QueryMode.Initial, otherInputs);
                    break;
                case "both":
                    if (value.Length > 0)
                    {
                        queryPrev = CombinePartsIntoQuery(dialect, queryParts, count, QueryMode.Less, otherInputs);
                        // The next half uses >= so the current value itself is included once, in
                        // the Direction 1 rows.
                        queryNext = CombinePartsIntoQuery(dialect, queryParts, count, QueryMode.GreaterEqual, otherInputs);
                    }
                    else
                    {
                        queryNext = CombinePartsIntoQuery(dialect, queryParts, count, QueryMode.Initial, otherInputs);
                    }
                    break;
                case "prev":
                    queryPrev = CombinePartsIntoQuery(dialect, queryParts, count, QueryMode.Less, otherInputs);
                    break;
                case "next":
                    queryNext = CombinePartsIntoQuery(dialect, queryParts, count, QueryMode.Greater, otherInputs);
                    break;
            }

            if (queryPrev.Length > 0)
            {
                // Each half is wrapped in a subquery so that its own top/limit and order apply
                // before the union. The outer order by Value then merges both halves.
                queryPrev = "select *, -1 as " + dialect.QuoteIdentifier("Direction") + " from (" + queryPrev + ") as p";
            }

            if (queryNext.Length > 0)
            {
                queryNext = "select *, 1 as " + dialect.QuoteIdentifier("Direction") + " from (" + queryNext + ") as n";
                if (queryPrev.Length > 0)
                {
                    queryNext = " union all " + queryNext;
                }
            }

            string query = queryPrev + queryNext + " order by " + dialect.QuoteIdentifier("Value");
            var parameters = new ParameterDictionary(otherInputs)
                .Add("_input_", inputValue)
                .Add("_firstseen_", firstSeen)
                .Add("_lastseen_", lastSeen)
                .Add("_userid_", userId);

            return (query, parameters);
        }

        /// <summary>
        /// Collects values for non-reserved variables into otherInputs, and adds an escaped
        /// "&lt;name&gt;esc_" copy for each variable used by a match clause. Returns false as soon
        /// as any needed input is missing or null.
        /// </summary>
        private static bool AddVariables(ISqlDialect dialect, List<TemplatePart> queryParts, Dictionary<string, string> otherInputValues, string value, string first, string last, ParameterDictionary otherInputs)
        {
            // all other inputs (referenced by name; reserved @_..._ variables are set by the caller)
            bool AddVariable(TemplatePart part)
            {
                if (part.PartType == PartType.Variable)
                {
                    // Names of the form @_..._ are reserved. They are bound by ConstructQuery and
                    // not looked up here.
                    if (!part.Value.StartsWith("@_") || !part.Value.EndsWith("_"))
                    {
                        if (otherInputValues == null || !otherInputValues.TryGetValue(part.Value, out string otherInputValueJs) || otherInputValueJs == null)
                        {
                            // this query is queried at activity run-time, so it will re-try later when the input includes all required values
                            // for example a picker of Country that has a cascading connection to Territory
                            return false;
                        }

                        // Input values arrive as JSON text and are bound as their deserialized
                        // objects.
                        object deserializedValue = JsonConvert.DeserializeObject(otherInputValueJs);

                        string valueName = part.Value.Substring(1);
                        // make sure that if we have both a value and something like value_esc_ it doesn't override some value it just computed itself
                        if (!otherInputs.Pairs.ContainsKey(valueName))
                        {
                            otherInputs.Add(valueName, deserializedValue);
                        }
                    }
                }

                // if we're inside a clause, parse internal variables recursively
                if (part.PartType == PartType.Clause)
                {
                    foreach (TemplatePart subPart in part.ClauseParts)
                    {
                        if (!AddVariable(subPart))
                        {
                            return false;
                        }
                    }
                }

                return true;
            }


            foreach (TemplatePart part in queryParts)
            {
                if (!AddVariable(part))
                {
                    return false;
                }

                if (part.PartType == PartType.Clause)
                {
                    // if we have a LIKE clause <input> STARTSWITH <variable> or <input> CONTAINS <variable>, add additionally computed escaped variables 
                    if (part.ClauseType == ClauseType.Contains || part.ClauseType == ClauseType.StartsWith || part.ClauseType == ClauseType.WordStartsWith)
                    {
                        // The compared value is the last variable in the clause, e.g. @_input_ in
                        // "x startswith @_input_". The stored name drops the leading @.
                        string variable = part.ClauseParts.Last(p => p.PartType == PartType.Variable).Value.Substring(1);
                        string variableValue = null;

                        switch (variable)
                        {
                            case "_input_":
                                variableValue = value;
                                break;
                            case "_firstseen_":
                                variableValue = first;
                                break;
                            case "_lastseen_":
                                variableValue = last;
                                break;
                            default:
                                // it was not one of the reserved variables, so try reading it from the others
                                if (otherInputValues == null || !otherInputValues.TryGetValue("@" + variable, out string otherInputValueJs) || otherInputValueJs == null)
                                {
                                    // this query is queried at activity run-time, so it will re-try later when the input includes all required values
                                    // for example a picker of Country that has a cascading connection to Territory
                                    return false;
                                }
                                // A non-string JSON value gives null here, so no escaped variable
                                // is added for it.
                                variableValue = JsonConvert.DeserializeObject(otherInputValueJs) as string;
                                break;
                        }

                        if (variableValue != null)
                        {
                            // Example: _input_ becomes parameter "_input_esc_", which is the name
                            // the query builder uses for the LIKE pattern.
                            otherInputs.Add(variable + "esc_", dialect.EscapeLikePatternValue(variableValue));
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Less builds the page before the value, Greater and GreaterEqual the page after, and
        /// Initial has no bound. The ordering of the numbers is used by the &lt;= and &gt;= tests
        /// below.
        /// </summary>
        private enum QueryMode
        {
            Less = -1,
            Initial = 0,
            GreaterEqual = 1,
            Greater = 2
        }

        private static string CombinePartsIntoQuery(ISqlDialect dialect, List<TemplatePart> queryParts, int count, QueryMode mode, ParameterDictionary otherInputs)
        {
            bool prevWithSpace = false;
            StringBuilder query = new StringBuilder();

            void AppendResult(string value, bool withSpace = false)
            {
                // A spaced part also forces a space before the next part, so text that follows
                // "desc" or "1 = 1" cannot fuse with it.
                withSpace |= prevWithSpace;

                // add a space between some parts of query to ensure that tokens are never merged, e.g. ')' + '{order by x}' + 'asc' and ')' + 'order' are both fine,
                // but if we didn't have that space ')' + 'orderby' is invalid, but ')' + 'order' + 'by' is also invalid
                // ...so put spaces before "order", "top", "( SELECT" and "from"
                if (withSpace && query.Length > 0 && value.Length > 0 && !char.IsWhiteSpace(query[query.Length-1]) && !char.IsWhiteSpace(value[0]))
                {
                    // query contains stuff already and we're not continuing a write on same string - add space
                    query.Append(" ");
                }

                query.Append(value);

                prevWithSpace = withSpace;
            }


            foreach (TemplatePart part in queryParts)
            {
                switch (part.PartType)
                {
                    case PartType.Plain:
                    case PartType.SingleQuoted:
                    case PartType.DoubleQuoted:
                        AppendResult(part.Value);
                        break;
                    case PartType.Variable:
                        AppendResult(new Parameter<object>(part.Value.Substring(1), dialect).ToString());
                        break;
                    case PartType.Clause:
                        switch (part.ClauseType)
                        {
                            case ClauseType.Top:
                                AppendResult(count < 0 ? "" : dialect.Top(count));
                                break;
                            case ClauseType.Limit:
                                AppendResult(count < 0 ? "" : dialect.Limit(count));
                                break;
                            case ClauseType.OrderBy:
                                // Without a count the order by is dropped, because the outer query
                                // sorts anyway.
                                if (count >= 0)
                                {
                                    AppendResult(part.Value);
                                    if (mode == QueryMode.Less)
                                    {
                                        // The previous page is read descending so that top/limit
                                        // keeps the rows nearest the value. The outer order by
                                        // restores ascending order.
                                        AppendResult("desc", true);
                                    }
                                    else
                                    {
                                        AppendResult("asc ", true);
                                    }
                                }
                                break;
                            case ClauseType.StartsWith:
                            case ClauseType.Contains:
                                string keyWord = part.ClauseType.ToString();
                                bool replaced = false;
                                foreach (TemplatePart p in part.ClauseParts)
                                {
                                    if (p.HasPlainValue(keyWord))
                                    {
                                        // startswith -> like
                                        // contains -> like with '%' + value
                                        // both cases need '%' at the end for this to work

                                        replaced = true;
                                        AppendResult("like");
                                    }
                                    else if (replaced && p.PartType == PartType.Variable)
                                    {
                                        // this first variable should be escaped before read as verbatim LIKE clause
                                        Parameter<object> variableParam = new Parameter<object>(p.Value.Substring(1) + "esc_", dialect);
                                        // Startswith becomes "like value%". Contains adds a
                                        // leading % as well. Example: input a%b gives pattern
                                        // a\%b%.
                                        string result = dialect.Concat(variableParam, @"'%'");
                                        if (part.ClauseType == ClauseType.Contains)
                                        {
                                            result = dialect.Concat(@"'%'", result);
                                        }
                                        AppendResult(result + @" escape '\'");
                                    }
                                    else
                                    {
                                        AppendResult(p.Value);
                                    }
                                }

                                break;

                            case ClauseType.WordStartsWith:
                                string keyWord2 = part.ClauseType.ToString();
                                bool replaced2 = false;
                                // Also matches the value at the start of any later word: "x like
                                // 'v%' or x like '% v%'".
                                StringBuilder extraSearch = new StringBuilder(" or ");
                                AppendResult("(");
                                foreach (TemplatePart p in part.ClauseParts)
                                {
                                    if (p.HasPlainValue(keyWord2))
                                    {
                                        replaced2 = true;
                                        AppendResult("like");
                                        extraSearch.Append("like");
                                    }
                                    else if (replaced2 && p.PartType == PartType.Variable)
                                    {
                                        Parameter<object> variableParam = new Parameter<object>(p.Value.Substring(1) + "esc_", dialect);
                                        string result = dialect.Concat(variableParam, @"'%'");
                                        AppendResult(result + @" escape '\'");
                                        result = dialect.Concat(@"'% '", result);
                                        extraSearch.Append(result + @" escape '\'");
                                    }
                                    else
                                    {
                                        AppendResult(p.Value);
                                        extraSearch.Append(p.Value);
                                    }
                                }

                                AppendResult(extraSearch.ToString());
                                AppendResult(")");
                                break;

                            case ClauseType.Other: // other than top, order by, startswith, contains clauses
                                // A seen bound that does not apply to this mode becomes "1 = 1".
                                // This keeps surrounding "and" connectors valid.
                                if (part.ClauseVariableNames.Contains("@_firstseen_") && mode >= QueryMode.Initial ||
                                    part.ClauseVariableNames.Contains("@_lastseen_") && mode <= QueryMode.Initial)
                                {
                                    AppendResult("1 = 1", true);
                                }
                                else
                                {
                                    bool hasLastSeen = part.ClauseVariableNames.Contains("@_lastseen_");
                                    foreach (TemplatePart p in part.ClauseParts)
                                    {
                                        string pValue = p.Value;
                                        // Only a > that stands alone as a part, ignoring
                                        // surrounding spaces, is widened to >=.
                                        if (hasLastSeen && mode == QueryMode.GreaterEqual && pValue.Trim() == ">")
                                        {
                                            // >= version of last seen - so when last seen is empty, this query returns the same as select...1...select...-1 union all between them
                                            // for < search, we'll need to reverse this final result anyway (by sorting descending), so this is only needed for >= search - when last seen is empty
                                            pValue = pValue.Replace(">", ">=");
                                        }

                                        switch (p.PartType)
                                        {
                                            case PartType.Plain:
                                            case PartType.SingleQuoted:
                                            case PartType.DoubleQuoted:
                                                AppendResult(pValue);
                                                break;
                                            case PartType.Variable:
                                                AppendResult(new Parameter<object>(pValue.Substring(1), dialect).ToString());
                                                break;
                                            default:
                                                throw new NotImplementedException();
                                        }
                                    }
                                }
                                break;
                        }
                        break;
                    default:
                        throw new NotImplementedException();
                }
            }

            return query.ToString();
        }

    }
}
