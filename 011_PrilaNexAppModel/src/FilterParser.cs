/*
 * Holds the values of a filter expression: operands rebuilt from JSON objects and written back as
 * filter text, and comparison operators looked up by their symbol. Operands and operators stay
 * separate; nothing here ties an operator to its operands.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PrilaNex.AppModel
{
    public class Operand
    {
        public virtual bool IsNull { get => false; }

        /// <summary>
        /// The "T" field picks the operand kind and "V" carries its value. A number whose "V" is
        /// missing or null becomes NaN, which IsNull then reports. An unknown kind throws.
        /// </summary>
        public static Operand Deserialize(JObject jobj)
        {
            switch (jobj.Value<string>("T"))
            {
                case "number":
                    return new NumberValue()
                    {
                        Value = jobj.Value<double?>("V") ?? double.NaN
                    };
                case "text":
                    return new TextValue()
                    {
                        Value = jobj.Value<string>("V")
                    };
                case "identifier":
                    return new Identifier()
                    {
                        Value = jobj.Value<string>("V")
                    };
                default:
                    throw new NotImplementedException();
            }
        }
    }

    public class NumberValue : Operand
    {
        public double Value { get; set; }
        public override bool IsNull => double.IsNaN(this.Value);
        /// <summary>
        /// "R" with the invariant culture gives text that parses back to the same double and always
        /// uses a dot, so 1.5 is never written as "1,5".
        /// </summary>
        public override string ToString() => this.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
    }
    public class TextValue : Operand
    {
        public string Value { get; set; }
        public override bool IsNull => this.Value == null;
        /// <summary>
        /// Single quotes inside the value are doubled, so O'Brien is written as 'O''Brien'.
        /// </summary>
        public override string ToString() => ("'" + this.Value.Replace("'", "''") + "'");
    }
    public class Identifier : Operand
    {
        public string Value { get; set; }
        public override string ToString() => FilterExp.EscapeIdentifier(this.Value);
    }

    public abstract class BinOps
    {
        public string Op { get; protected set; }
        /// <summary>
        /// The default values declared here apply to calls made through a BinOps reference; the
        /// overrides below omit them.
        /// </summary>
        public abstract bool Solve(string v1, string v2 = "");
        public abstract bool Solve(double? v1, double? v2 = 0);

        /// <summary>
        /// Matching is exact and case-sensitive; any other text, such as "is null" or "!=", yields
        /// OpError, whose Solve always returns false.
        /// </summary>
        public static BinOps GetOp(string op)
        {
            return op switch
            {
                "<" => new LessThan() as BinOps,
                "<=" => new LessThanEquals(),
                ">" => new GreaterThan(),
                ">=" => new GreaterThanEquals(),
                "=" => new Equals(),
                "<>" => new NotEquals(),
                "IS NULL" => new IsNULL(),
                "IS NOT NULL" => new IsNOTNULL(),
                _ => new OpError(),
            };
        }
    }
    public class OpError : BinOps
    {
        public OpError()
        {
            this.Op = "Err";
        }

        public override bool Solve(string v1, string v2)
        {
            return false;
        }

        public override bool Solve(double? v1, double? v2)
        {
            return false;
        }
    }
    public class LessThan : BinOps
    {
        public LessThan()
        {
            this.Op = "<";
        }

        public override bool Solve(string v1, string v2)
        {
            // Text operands never compare as less-than.
            return false;
        }
        public override bool Solve(double? v1, double? v2)
        {
            // True only when both values are present and v1 is smaller: Solve(1, 2) is true and
            // Solve(null, 2) is false.
            return v1 < v2 && v1 != null && v2 != null;
        }
    }
}
