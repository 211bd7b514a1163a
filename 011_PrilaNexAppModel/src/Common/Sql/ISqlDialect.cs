using System;
using System.Collections.Generic;

#nullable enable

namespace PrilaNex.AppModel.Sql
{
   /// <summary>
   /// What differs between the databases the app runs on: quoting, literals, types, and the shape
   /// of statements. The members are those SqlServerDialect offers.
   /// </summary>
   public interface ISqlDialect
   {
      string Name { get; }
      string DatabaseNameKey { get; }
      string MasterDatabaseName { get; }
      bool SupportsUtf8 { get; }
      string TableName(string schema, string tableName, TableType type);
      string QuoteIdentifier(string identifier);
      string LiteralValue(object? value);
      string PlaceHolder(string name);
      string TableExists(ITable _table);
      string TableDoesNotExist(ITable _table);
      string ColumnDoesNotExist(ITable _table, TableColumn column);
      string ColumnExists(ITable _table, TableColumn column);
      string RowDoesNotExists(ITable _table, string condition);
      string ColumnType<T>(int length = 0);
      Type DbType(DbColumnInformation info);
      string ColumnTypeAutoIncrement();
      string DefaultConstraint(string constraintName, string expression);
      string DropDefaultConstraint(TableColumn column);
      string DropIndexIfExists(ITable _table, string indexName);
      string CreateIndexIfNotExists(ITable _table, string? indexType, string indexName, string? condition, params object[] columns);
      string If(string condition, string body, string? elseBody = null);
      string AddColumn();
      string NewGuid();
      string UtcNow();
      string AliasSyntax { get; }
      string Empty { get; }
      string TRUE { get; }
      string FALSE { get; }
      string Top(object o);
      string Limit(object o);
      string Length(object o);
      string Concat(params object[] values);
      string ArrayContainsValue<T>(Parameter<IList<T>> parameter, object value);
      string EscapeLikePatternValue(string value);
      string CaseSensitiveCollation { get; }
      string CaseInsensitiveCollation { get; }
      string Insert(ITable? _table, bool output, (TableColumn Col, object value)[] pairs);
      string Upsert(ITable _table, (TableColumn Col, object value)[] keys, (TableColumn Col, object value)[] insert, bool updateAll, (TableColumn Col, object value)[] update);
      string DeleteWithJoin(ITable table, JoinDefn join, string? condition);
      string UpdateWithJoin(ITable table, string setValues, string src, string condition);
      Q GetQueryStore<Q>() where Q : class, IQueryStore, new();
      SqlErrorType ClassifyException(Exception ex);
      TableColumnInfo GetTableColumnInfo(DbColumnInformation col);
      string SchemasNamesQuery();
      string TableNamesQuery(string schemaName, bool viewsAlso);
      string ColumnInformationQuery(string schemaName, string tableName);
      string IndexInformationQuery(string schemaName, string tableName, string reportAll);
      string TriggerInformationQuery(string schemaName);
      string DefaultConstraintNamesQuery(string schemaName, string tableName);
   }
}
