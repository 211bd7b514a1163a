namespace DatabaseSetup
{
	using System;
	using PrilaNex.AppModel.Sql;
	using PrilaNex.Sql;

	/// <summary>
	/// The setup scripts MainForm shows and runs: the database, the application's login (PrilaNex on
	/// SQL Server, prilanex on PostgreSQL, the named user on Oracle), its user in the new database and
	/// the PostgreSQL extensions the schema needs. A script that has no meaning for a dialect is empty,
	/// and MainForm skips empty batches.
	/// </summary>
	public static class Scripts
	{
		public const string SqlServerLogin = "PrilaNex";
		public const string PostgreSqlLogin = "prilanex";

		public static string CreateDatabase(ISqlDialect dialect, string name)
		{
			if (dialect is SqlServerDialect)
				return $"CREATE DATABASE {dialect.QuoteIdentifier(name)}";
			if (dialect is PostgreSqlDialect)
				// The login owns the database, so the application can create its schemas in it.
				return $"CREATE DATABASE {dialect.QuoteIdentifier(name)} WITH OWNER = {PostgreSqlLogin} ENCODING = 'UTF8';";
			// On Oracle the database is a user: CreateLogins(dialect, name, password) makes it.
			return "";
		}

		public static string CreateLogins(ISqlDialect dialect, string password)
		{
			if (dialect is SqlServerDialect)
				return $"IF NOT EXISTS (SELECT name FROM sys.server_principals WHERE name = {SqlHelpers.Value(SqlServerLogin)})\r\n" +
					$"CREATE LOGIN {dialect.QuoteIdentifier(SqlServerLogin)} WITH PASSWORD = {SqlHelpers.Value(password)}, DEFAULT_DATABASE = [master]";
			if (dialect is PostgreSqlDialect)
				// The role is shared by the server's databases: an existing one gets the new password.
				return $"DO $$\r\nBEGIN\r\n" +
					$"  IF EXISTS (SELECT FROM pg_roles WHERE rolname = {SqlHelpers.Value(PostgreSqlLogin)}) THEN\r\n" +
					$"    ALTER ROLE {PostgreSqlLogin} WITH LOGIN PASSWORD {SqlHelpers.Value(password)};\r\n" +
					$"  ELSE\r\n" +
					$"    CREATE ROLE {PostgreSqlLogin} WITH LOGIN PASSWORD {SqlHelpers.Value(password)};\r\n" +
					$"  END IF;\r\nEND\r\n$$;";
			throw new ArgumentException("An Oracle login is a user: give its name.", nameof(dialect));
		}

		/// <summary>Oracle: the user that stands for the database, with the rights to hold the application's tables.</summary>
		public static string CreateLogins(ISqlDialect dialect, string name, string password)
		{
			if (!(dialect is OracleDialect))
				return CreateLogins(dialect, password);
			var user = dialect.QuoteIdentifier(name.ToUpperInvariant());
			// One command runs one statement on Oracle, so the statements run inside one block.
			return "BEGIN\r\n" +
				$"  EXECUTE IMMEDIATE {SqlHelpers.Value($"CREATE USER {user} IDENTIFIED BY \"{password.Replace("\"", "")}\"")};\r\n" +
				$"  EXECUTE IMMEDIATE {SqlHelpers.Value($"GRANT CREATE SESSION, CREATE TABLE, CREATE VIEW, CREATE SEQUENCE, CREATE PROCEDURE, CREATE TYPE, CREATE TRIGGER TO {user}")};\r\n" +
				$"  EXECUTE IMMEDIATE {SqlHelpers.Value($"ALTER USER {user} QUOTA UNLIMITED ON USERS")};\r\n" +
				"END;";
		}

		/// <summary>SQL Server: the login's user in the current (new) database, owning it.</summary>
		public static string AssociateLoginsToUsers(ISqlDialect dialect)
		{
			if (!(dialect is SqlServerDialect))
				return "";
			var login = dialect.QuoteIdentifier(SqlServerLogin);
			return $"IF NOT EXISTS (SELECT name FROM sys.database_principals WHERE name = {SqlHelpers.Value(SqlServerLogin)})\r\n" +
				$"CREATE USER {login} FOR LOGIN {login}\r\n" +
				$"EXEC sp_addrolemember 'db_owner', {SqlHelpers.Value(SqlServerLogin)}";
		}

		/// <summary>PostgreSQL: the extensions the schema uses (citext columns), run inside the new database.</summary>
		public static string CreateExtensions(ISqlDialect dialect)
		{
			if (!(dialect is PostgreSqlDialect))
				return "";
			return "CREATE EXTENSION IF NOT EXISTS citext;";
		}
	}
}
