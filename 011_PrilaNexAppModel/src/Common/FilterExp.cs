using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PrilaNex.AppModel
{
    /// <summary>What a filter needs from the query it is part of (PivotCalculator).</summary>
    public interface ICalculator
    {
        /// <summary>Binds the named request parameter, typed like the column, and returns its SQL placeholder.</summary>
        string AddParameter(string parameterName, string columnUniqueName);
    }

    /// <summary>Problems found while filtering rows, e.g. a column the rows do not have.</summary>
    public class ErrorList : List<string>
    {
    }

    /// <summary>
    /// A filter condition tree, read from JSON of the same shape as Operand's:
    /// {"T":"and"|"or","V":[filters]}, {"T":"not","V":filter}, and
    /// {"T":"condition","Op":"&lt;"|"&lt;="|"&gt;"|"&gt;="|"="|"&lt;&gt;"|"IS NULL"|"IS NOT NULL","L":operand,"R":operand}
    /// where R may be replaced by "P": the name of a request parameter compared with the column L.
    /// It becomes a SQL where clause (ToSql) or is applied to rows held in memory (FilterRow).
    /// </summary>
    public abstract class FilterExp
    {
        public static FilterExp Deserialize(JObject jobj)
        {
            switch (jobj.Value<string>("T"))
            {
                case "and":
                case "or":
                    return new LogicalFilter(jobj.Value<string>("T"), jobj["V"].Select(c => Deserialize((JObject)c)).ToList());
                case "not":
                    return new NotFilter(Deserialize((JObject)jobj["V"]));
                case "condition":
                    return new ConditionFilter(
                        BinOps.GetOp(jobj.Value<string>("Op")),
                        Operand.Deserialize((JObject)jobj["L"]),
                        jobj["R"] is JObject r ? Operand.Deserialize(r) : null,
                        jobj.Value<string>("P"));
                default:
                    throw new NotImplementedException();
            }
        }

        public static string EscapeIdentifier(string identifier) => '"' + identifier.Replace("\"", "\"\"") + '"';

        /// <summary>Adds the names of the columns the filter refers to.</summary>
        public abstract void GetIdentifiers(ICollection<string> identifiers);

        public abstract string ToSql(ICalculator calculator);

        /// <summary>Whether a row passes; nameMap gives each column's index in data.</summary>
        public abstract bool FilterRow(Dictionary<string, int> nameMap, object[] data, ErrorList errors);

        class LogicalFilter : FilterExp
        {
            readonly string op;
            readonly List<FilterExp> children;
            public LogicalFilter(string op, List<FilterExp> children) { this.op = op; this.children = children; }

            public override void GetIdentifiers(ICollection<string> identifiers) => children.ForEach(c => c.GetIdentifiers(identifiers));

            public override string ToSql(ICalculator calculator)
            {
                // An empty list is true for "and" and false for "or", as All and Any are.
                if (children.Count == 0)
                    return op == "and" ? "1 = 1" : "1 = 0";
                return "(" + string.Join(" " + op + " ", children.Select(c => c.ToSql(calculator))) + ")";
            }

            public override bool FilterRow(Dictionary<string, int> nameMap, object[] data, ErrorList errors)
                => op == "and" ? children.All(c => c.FilterRow(nameMap, data, errors)) : children.Any(c => c.FilterRow(nameMap, data, errors));
        }

        class NotFilter : FilterExp
        {
            readonly FilterExp child;
            public NotFilter(FilterExp child) { this.child = child; }
            public override void GetIdentifiers(ICollection<string> identifiers) => child.GetIdentifiers(identifiers);
            public override string ToSql(ICalculator calculator) => "not (" + child.ToSql(calculator) + ")";
            public override bool FilterRow(Dictionary<string, int> nameMap, object[] data, ErrorList errors) => !child.FilterRow(nameMap, data, errors);
        }

        class ConditionFilter : FilterExp
        {
            readonly BinOps op;
            readonly Operand left, right;
            readonly string parameter;

            public ConditionFilter(BinOps op, Operand left, Operand right, string parameter)
            {
                if (op is OpError)
                    throw new ArgumentException("Unknown filter operator");
                this.op = op;
                this.left = left;
                this.right = right;
                this.parameter = parameter;
            }

            public override void GetIdentifiers(ICollection<string> identifiers)
            {
                foreach (var o in new[] { left, right }.OfType<Identifier>())
                    if (!identifiers.Contains(o.Value))
                        identifiers.Add(o.Value);
            }

            public override string ToSql(ICalculator calculator)
            {
                if (op is IsNULL || op is IsNOTNULL)
                    return $"{left} {op.Op.ToLowerInvariant()}";
                string rightSql = parameter != null
                    ? calculator.AddParameter(parameter, (left as Identifier)?.Value ?? throw new ArgumentException("A parameter is compared with a column"))
                    : right.IsNull ? "null" : right.ToString();
                return $"{left} {op.Op} {rightSql}";
            }

            public override bool FilterRow(Dictionary<string, int> nameMap, object[] data, ErrorList errors)
            {
                var leftValue = Value(left, nameMap, data, errors);
                var rightValue = right == null ? null : Value(right, nameMap, data, errors);
                // Numbers compare as numbers; anything else compares as text.
                if (AsNumber(leftValue, out var leftNumber) && (right == null || AsNumber(rightValue, out var rightNumber)))
                    return op.Solve(leftNumber, right == null ? null : AsNumber(rightValue, out rightNumber) ? rightNumber : null);
                return op.Solve(leftValue == null ? null : Convert.ToString(leftValue, CultureInfo.InvariantCulture), rightValue == null ? null : Convert.ToString(rightValue, CultureInfo.InvariantCulture));
            }

            static object Value(Operand o, Dictionary<string, int> nameMap, object[] data, ErrorList errors)
            {
                switch (o)
                {
                    case Identifier id:
                        if (nameMap.TryGetValue(id.Value, out int i))
                            return JsonValue(data[i]);
                        errors.Add("Unknown column " + id.Value);
                        return null;
                    case NumberValue n:
                        return n.IsNull ? (object)null : n.Value;
                    case TextValue t:
                        return t.Value;
                    default:
                        return null;
                }
            }

            /// <summary>
            /// A run's parameter value is JSON: a string compares as the text it holds, and an
            /// output's value of one cell ({"Raw":[[cell]],...}) as that cell. Other values stay as they are.
            /// </summary>
            static object JsonValue(object v)
            {
                if (!(v is string s) || !(s.StartsWith("\"") || s.StartsWith("{")))
                    return v;
                try
                {
                    var value = JsonConvert.DeserializeObject(s, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
                    if (value is JObject o && o["Raw"] is JArray rows && rows.Count == 1 && rows[0] is JArray row && row.Count == 1)
                        value = (row[0] as JValue)?.Value;
                    return value is JToken ? v : value;
                }
                catch (JsonReaderException)
                {
                    return v;
                }
            }

            static bool AsNumber(object v, out double? d)
            {
                d = null;
                switch (v)
                {
                    case null: return true;
                    case string s:
                        if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var p)) { d = p; return true; }
                        return false;
                    case bool _: return false;
                    case IConvertible c when !(v is DateTime):
                        d = c.ToDouble(CultureInfo.InvariantCulture); return true;
                    default: return false;
                }
            }
        }
    }

    public class LessThanEquals : BinOps
    {
        public LessThanEquals() { this.Op = "<="; }
        public override bool Solve(string v1, string v2) => false;
        public override bool Solve(double? v1, double? v2) => v1 <= v2 && v1 != null && v2 != null;
    }

    public class GreaterThan : BinOps
    {
        public GreaterThan() { this.Op = ">"; }
        public override bool Solve(string v1, string v2) => false;
        public override bool Solve(double? v1, double? v2) => v1 > v2 && v1 != null && v2 != null;
    }

    public class GreaterThanEquals : BinOps
    {
        public GreaterThanEquals() { this.Op = ">="; }
        public override bool Solve(string v1, string v2) => false;
        public override bool Solve(double? v1, double? v2) => v1 >= v2 && v1 != null && v2 != null;
    }

    public class Equals : BinOps
    {
        public Equals() { this.Op = "="; }
        public override bool Solve(string v1, string v2) => v1 != null && v2 != null && v1 == v2;
        public override bool Solve(double? v1, double? v2) => v1 != null && v2 != null && v1 == v2;
    }

    public class NotEquals : BinOps
    {
        public NotEquals() { this.Op = "<>"; }
        public override bool Solve(string v1, string v2) => v1 != null && v2 != null && v1 != v2;
        public override bool Solve(double? v1, double? v2) => v1 != null && v2 != null && v1 != v2;
    }

    public class IsNULL : BinOps
    {
        public IsNULL() { this.Op = "IS NULL"; }
        public override bool Solve(string v1, string v2) => string.IsNullOrEmpty(v1);
        public override bool Solve(double? v1, double? v2) => v1 == null;
    }

    public class IsNOTNULL : BinOps
    {
        public IsNOTNULL() { this.Op = "IS NOT NULL"; }
        public override bool Solve(string v1, string v2) => !string.IsNullOrEmpty(v1);
        public override bool Solve(double? v1, double? v2) => v1 != null;
    }
}
