using System;
using System.Linq;

namespace PrilaNex.AppModel.Sql
{
    /// <summary>
    /// A table of the app database as the query classes name it: schema, name, alias and dialect.
    /// With an alias the table prints as "schema.name alias" and its columns as "alias.column";
    /// after _NoAlias_ it prints as "schema.name" and its columns bare.
    /// </summary>
    public abstract class TableBase<T> : ITable where T : TableBase<T>
    {
        readonly string _aliasName;
        bool _useAlias = true;

        protected TableBase(string schema, string name, string alias, ISqlDialect dialect, TableType type)
        {
            _Schema_ = schema;
            _Name_ = name;
            _aliasName = alias;
            _Dialect_ = dialect;
            _Type_ = type;
        }

        public string _Schema_ { get; }
        public string _Name_ { get; }
        public ISqlDialect _Dialect_ { get; }
        public TableType _Type_ { get; }

        /// <summary>The alias, or null once _NoAlias_ has been called.</summary>
        public string _Alias_ => _useAlias ? _aliasName : null;

        /// <summary>The schema-qualified table name, without the alias.</summary>
        public string _FullName_ => _Dialect_.TableName(_Schema_, _Name_, TableType.Normal);

        protected TableColumn _Column_(string name) => new TableColumn(this, name);

        /// <summary>A copy that prints without alias, for statements that name the table directly.</summary>
        public T _NoAlias_()
        {
            var copy = (T)MemberwiseClone();
            copy._useAlias = false;
            return copy;
        }

        /// <summary>A copy that prints with its alias.</summary>
        public T _WithAlias_()
        {
            var copy = (T)MemberwiseClone();
            copy._useAlias = true;
            return copy;
        }

        ITable ITable._WithAlias_() => _WithAlias_();

        public string _PrimaryKey_(params TableColumn[] columns)
        {
            return $"constraint {_Dialect_.QuoteIdentifier($"PK_{_Schema_}_{_Name_}")} primary key ({string.Join(", ", columns.Select(c => _Dialect_.QuoteIdentifier(c.Name)))})";
        }

        public TableColumnGroup _ForeignKey_(params TableColumn[] columns) => new TableColumnGroup(columns);

        /// <summary>One insert of several rows; each row is SQL text of the values in column order.</summary>
        public string _InsertMultiple_(string columns, params string[] rows)
        {
            return $"insert into {_FullName_} ({columns}) values {string.Join(", ", rows.Select(r => "(" + r + ")"))};";
        }

        /// <summary>An insert that yields the inserted row, in the dialect's output form.</summary>
        public string _InsertWithOutput_(params (TableColumn Col, object value)[] pairs)
        {
            return _Dialect_.Insert(this, true, pairs);
        }

        public override string ToString()
        {
            var name = _Dialect_.TableName(_Schema_, _Name_, _Type_);
            return _Alias_ == null ? name : name + _Dialect_.AliasSyntax + _Alias_;
        }
    }
}
