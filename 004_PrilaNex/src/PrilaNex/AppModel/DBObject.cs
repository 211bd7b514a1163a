/*
 * Describes database connections and table schema metadata, and supplies the JSON converters that
 * these schema objects use. DbConnectionConfig pairs a provider name with a connection string,
 * picks a SQL dialect, opens connections and compares by value. TableIndexInfo.FromRawInfo folds
 * index rows that each describe one column into index objects. TableColumnInfo and TableIndexInfo
 * offer ways to compare a live schema with an expected one. RawJsonConverter keeps a column's
 * picker as raw JSON text, and CSharpDiscUnionJsonConverter builds an object from a leading
 * discriminator property before filling in the rest.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PrilaNex.AppModel {
    // must be immutable
    public sealed class DbConnectionConfig : IEquatable<DbConnectionConfig> {
        public readonly string ConnectionString;
        public readonly string ProviderName;
        public DbConnectionConfig(string providerName, string connectionString) {
            // A null or empty provider falls back to the SQL Server invariant name, so
            // ProviderName is never null after construction.
            ProviderName = string.IsNullOrEmpty(providerName) ? DatabaseConnectorInfo.SqlServer.Invariant : providerName;
            ConnectionString = connectionString;
        }
        /// <summary>
        /// Provider matching here ignores case, and any provider other than PostgreSQL or SQL
        /// Server yields null, so callers must handle a missing dialect.
        /// </summary>
        public Sql.ISqlDialect Dialect {
            get {
                if (StringUtils.EqualsI(ProviderName, DatabaseConnectorInfo.PostgreSql.Invariant))
                    return Sql.PostgreSqlDialect.Instance;
                if (string.IsNullOrEmpty(ProviderName) || StringUtils.EqualsI(ProviderName, DatabaseConnectorInfo.SqlServer.Invariant))
                    return Sql.SqlServerDialect.Instance;
                return null;
            }
        }
        /// <summary>
        /// Forwards the stored provider and connection string and passes the open flag through
        /// unchanged.
        /// </summary>
        public Sql.ScopedDbConnection Create(bool open = false) {
            return DatabaseConnectorInfo.CreateConnection(null, ProviderName, ConnectionString, open);
        }
        public override bool Equals(object obj) {
            var other = obj as DbConnectionConfig;
            return !ReferenceEquals(other, null) && _Equals(this, other);
        }
        public bool Equals(DbConnectionConfig other) {
            if (ReferenceEquals(other, null))
                return false;
            if (ReferenceEquals(this, other))
                return true;

            return _Equals(this, other);
        }
        /// <summary>
        /// Compares both strings exactly and case-sensitively, unlike the case-insensitive match in
        /// Dialect, so two configs whose provider names differ only in case are unequal.
        /// </summary>
        static bool _Equals(DbConnectionConfig a, DbConnectionConfig b) {
            return a.ProviderName == b.ProviderName && a.ConnectionString == b.ConnectionString;
        }
        /// <summary>
        /// Two nulls are equal, and one null against a non-null is unequal.
        /// </summary>
        public static bool operator ==(DbConnectionConfig a, DbConnectionConfig b) {
            if (ReferenceEquals(a, b))
                return true;
            if (ReferenceEquals(a, null) || ReferenceEquals(b, null))
                return false;
            return _Equals(a, b);
        }
        public static bool operator !=(DbConnectionConfig a, DbConnectionConfig b) {
            return !(a == b);
        }
        /// <summary>
        /// XOR of the two string hashes; equal configs hold the same two strings, so they hash
        /// alike.
        /// </summary>
        public override int GetHashCode() {
            return ProviderName.GetHashCode() ^ ConnectionString.GetHashCode();
        }
    }

    /// <summary>
    /// Lets a string property hold arbitrary JSON. On read, any token (object, array, number) is
    /// stored as its compact text, and on write the stored text is emitted verbatim, with null or
    /// empty written as JSON null. For example, {"a": 1} is stored as {"a":1}.
    /// </summary>
    public class RawJsonConverter : JsonConverter {
        public override bool CanConvert(Type objectType) {
            return objectType == typeof(string);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) {
            return JToken.Load(reader).ToString(Formatting.None);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) {
            var str = (string)value;
            if (string.IsNullOrEmpty(str))
                writer.WriteRawValue("null");
            else
                writer.WriteRawValue(str);
        }
    }
    /// <summary>
    /// Reads an object whose construction depends on a discriminator. The first JSON property is
    /// read as TDisc and handed to a static factory on T to build the instance, and the rest of the
    /// object is then populated into it. Writing falls back to the default serializer because
    /// CanWrite is false.
    /// </summary>
    public class CSharpDiscUnionJsonConverter<T, TDisc> : JsonConverter<T> {
        public CSharpDiscUnionJsonConverter(string discName) : this(discName, "Create") { }
        public CSharpDiscUnionJsonConverter(string discName, string create) {
            this.discName = discName;
            // Binds the public static method named by create (Create by default) as Func<TDisc,
            // T>; it must exist with exactly that signature or construction fails.
            var factoryMethod = typeof(T).GetMethod(create, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
            this.factory = (Func<TDisc, T>)factoryMethod.CreateDelegate(typeof(Func<TDisc, T>));
        }
        public override bool CanWrite => false;
        public override void WriteJson(JsonWriter writer, T value, JsonSerializer serializer) {
            throw new NotSupportedException();
        }
        public override T ReadJson(JsonReader reader, Type objectType, T existingValue, bool hasExistingValue, JsonSerializer serializer) {
            // Only an object whose first token is a property is accepted. Null gives default(T),
            // and anything else, including an empty object, throws ArgumentException.
            if (reader.TokenType == JsonToken.StartObject) {
                reader.Read();
                if (reader.TokenType == JsonToken.PropertyName) {
                    var propertyName = reader.Value as string;
                    if (propertyName != discName) throw new InvalidOperationException("First property in the json must be the disriminator. Use JsonProperty attribute with Order = int.MinValue on the discriminator property");
                    // Moves onto the discriminator's value, which Deserialize then consumes.
                    reader.Read();
                    var result = factory(serializer.Deserialize<TDisc>(reader));
                    // Populate must start at an object, so the wrapper replays the already
                    // consumed StartObject and discriminator name before continuing from the real
                    // reader.
                    serializer.Populate(new WrappedJsonReader(reader, propertyName), result);
                    return result;
                }
            } else if (reader.TokenType == JsonToken.Null) {
                return default(T);
            }
            throw new ArgumentException();
        }
        private readonly string discName;
        private readonly Func<TDisc, T> factory;

        /// <summary>
        /// Replays two tokens the real reader has already passed. skipCalls counts down from 2
        /// (StartObject) to 1 (PropertyName carrying discName), and at 0 every call goes straight
        /// to the wrapped reader. Read returns true during the replay without advancing the real
        /// reader.
        /// </summary>
        public class WrappedJsonReader : JsonReader {
            JsonReader actual;
            int skipCalls = 0;
            string discName;
            public WrappedJsonReader(JsonReader actual, string discName) {
                this.actual = actual;
                this.discName = discName;
                this.skipCalls = 2;
            }
            public override bool Read() {
                if (skipCalls > 0) {
                    skipCalls--;
                    return true;
                } else return actual.Read();
            }
            public override JsonToken TokenType {
                get {
                    switch (skipCalls) {
                        case 1: return JsonToken.PropertyName;
                        case 2: return JsonToken.StartObject;
                        default: return actual.TokenType;
                    }
                }
            }
            public override object Value {
                get {
                    switch (skipCalls) {
                        case 1: return discName;
                        case 2: return null;
                        default: return actual.Value;
                    }
                }
            }
        }

    }

    public class TableColumnInfo {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string UniqueName { get; set; }
        public bool IsKey { get; set; }
        public string DbType { get; set; }
        public string Description { get; set; }
        public bool? IsAscii { get; set; }
        public bool? CaseSensitive { get; set; }
        public int? Length { get; set; }
        public bool Nullable { get; set; }
        public string DefaultValue { get; set; }
        public string DefConstraintName { get; set; }
        public string Collation { get; set; }
        public TableColumnType Usage { get; set; }
        public bool DbGenerated { get; set; }
        public string DisplayFormat { get; set; }

        /// <summary>
        /// Stored as raw JSON text through RawJsonConverter, so any JSON shape round-trips.
        /// </summary>
        [JsonConverter(typeof(RawJsonConverter))]
        public string Picker { get; set; }

        public string DisplayUsing { get; set; }
        public PickerDefinitionType PickerType { get; set; }

        /// <summary>
        /// Checks only DbType, CaseSensitive, Nullable and DefaultValue; Length, Collation and the
        /// other properties are ignored, and a null CaseSensitive counts as different from false.
        /// On a mismatch it appends a header with the expected name, then one indented current
        /// -&gt; expected line per difference, and returns false; a match appends nothing. Example:
        /// DbType int against expected bigint writes "Id -&gt; change" and "Column Type: int -&gt;
        /// bigint".
        /// </summary>
        public bool CompareDbPropsWith(TableColumnInfo expected, StringBuilder sb) {
            if (DbType != expected.DbType || CaseSensitive != expected.CaseSensitive || Nullable != expected.Nullable || DefaultValue != expected.DefaultValue) {
                sb.AppendLine($"{expected.Name} -> change");
                if (DbType != expected.DbType)
                    sb.AppendLine($"    Column Type: {DbType} -> {expected.DbType}");
                if (CaseSensitive != expected.CaseSensitive)
                    sb.AppendLine($"    Case Sensitivity: {CaseSensitive} -> {expected.CaseSensitive}");
                if (Nullable != expected.Nullable)
                    sb.AppendLine($"    Nullability: {Nullable} -> {expected.Nullable}");
                if (DefaultValue != expected.DefaultValue)
                    sb.AppendLine($"    Default Value: {DefaultValue} -> {expected.DefaultValue}");
                return false;
            }
            return true;
        }
    }

    public class TableIndexColumnInfo {
        public string Name { get; set; }
        public TableIndexColumnOrder Order { get; set; }
    }

    public class TableIndexInfo {
        public string Name { get; set; }
        public TableIndexType Type { get; set; }
        public bool Clustered { get; set; }
        public TableIndexColumnInfo[] Columns { get; set; }
        public object Condition { get; set; }

        /// <summary>
        /// Clears the name on a shallow copy, leaving this instance unchanged, then serializes the
        /// copy, so indexes that differ only in name give identical strings.
        /// </summary>
        public string InfoWithoutName() {
            var copy = (TableIndexInfo)MemberwiseClone();
            copy.Name = "";
            return JsonConvert.SerializeObject(copy);
        }
        /// <summary>
        /// Each input row describes one column of one index. Rows are grouped by index name, and
        /// the index kind and clustering come from the group's first row, with primary key taking
        /// precedence over unique. Columns keep their input order. Only the exact text ASC maps to
        /// ascending, and any other value becomes descending. Condition is left null.
        /// </summary>
        public static TableIndexInfo[] FromRawInfo(IEnumerable<Sql.DbIndexInformation> indexes) {
            return indexes.GroupBy(c => c.index_name).Select(g => {
                var first = g.First();
                return new TableIndexInfo() {
                    Name = g.Key,
                    Type = first.is_primary_key ? TableIndexType.PrimaryKey
                                    : first.is_unique ? TableIndexType.Unique : TableIndexType.Regular,
                    Clustered = first.is_clustered,
                    Columns = g.Select(c => new TableIndexColumnInfo {
                        Name = c.column_name,
                        Order = c.order == "ASC" ? TableIndexColumnOrder.Asc : TableIndexColumnOrder.Desc
                    }).ToArray()
                };
            }).ToArray();

        }
    }

    public class DbTableInfo {
        public string Schema { get; set; }
        public string Table { get; set; }
        public string Description { get; set; }
        public TableColumnInfo[] BaseColumns { get; set; }
        public TableIndexInfo[] Indexes { get; set; }
    }
}
