/*
 * Wraps a provider connection with the SQL dialect chosen for it and the current transaction, so
 * each command it creates joins that transaction. One constructor builds a connection from a
 * factory and opens it by default. The other wraps an existing connection and transaction and
 * always uses the PostgreSQL dialect. Disposing the handle from BeginTransaction ends only the
 * transaction; disposing the wrapper ends both.
 */
using System.Data;
using System.Collections.Generic;
using System.Data.Common;
using System;
using System.Reflection.Emit;

namespace PrilaNex.AppModel.Sql
{
	public class ScopedDbConnection : IDisposable
	{
		public readonly DbProviderFactory Factory;

		public List<String> teradataTemptablesList = new List<String>();

		public ScopedDbConnection(DbProviderFactory factory, string connectionString, DatabaseType type, bool open = true)
		{
			Factory = factory;
			// A factory that returns null makes construction throw at once.
			Connection = factory.CreateConnection()
				?? throw new InvalidOperationException(string.Format("Could not get a connection from the factory: {0}", factory));
			Connection.ConnectionString = connectionString;
			Type = type;
			switch (type)
			{
				case DatabaseType.SqlServer:
					Dialect = SqlServerDialect.Instance;
					break;
				case DatabaseType.PostgreSQL:
					Dialect = PostgreSqlDialect.Instance;
					break;
				case DatabaseType.Oracle:
					Dialect = OracleDialect.Instance;
					break;
				default:
					// Database types other than these three leave Dialect null.
					Dialect = null;
					break;
			}
			if (open) Open();
		}

		public DatabaseType Type { get; private set; }
		public ISqlDialect Dialect { get; }


		public DbConnection Connection { get; private set; }


		public void Open()
		{
			// A call on an already open connection does nothing.
			if (Connection.State == ConnectionState.Closed)
				Connection.Open();
		}

		public ScopedDbConnection(IDbConnection connection, IDbTransaction transaction)
		{
			// This path sets neither Factory nor Type, so they keep their default values.
			Dialect = PostgreSqlDialect.Instance;
			Connection = (DbConnection)connection;
			Transaction = (DbTransaction)transaction;
		}

		public DbCommand CreateCommand()
		{
			var command = Connection.CreateCommand();
			// Transaction is null when none has been begun, leaving the command outside any
			// transaction.
			command.Transaction = Transaction;
			return command;
		}

		public DbTransaction Transaction { get; private set; }

		public IDisposable BeginTransaction(IsolationLevel isolationLevel = IsolationLevel.ReadCommitted)
		{
			if (Connection.State != ConnectionState.Open)
				Connection.Open();
			Transaction = Connection.BeginTransaction(isolationLevel);
			return new ScopedTransaction(this);
		}

		void DisposeTransaction()
		{
			Transaction?.Dispose();
			Transaction = null;
		}

		public void Dispose()
		{
			DisposeTransaction();
			if (Connection != null)
			{
				Connection.Dispose();
				// Setting the field to null makes a second Dispose skip the connection.
				Connection = null;
			}
		}

		class ScopedTransaction : IDisposable
		{
			ScopedDbConnection parent;
			public ScopedTransaction(ScopedDbConnection parent)
			{
				this.parent = parent;
			}
			public void Dispose()
			{
				this.parent.DisposeTransaction();
			}
		}

	}
}
