/*
 * Prepares a database for the application on SQL Server, PostgreSQL or Oracle, and sets up a Task
 * Scheduler folder for it. The radio buttons pick the dialect. Every handler rereads that choice
 * when it runs. createSQL_Click builds the scripts from Scripts and shows them in TxtSql. It runs
 * them through TryExecuteSQL only when CheckConnectionString can parse the admin connection
 * string. CheckConnectionString also writes the derived application connection string into
 * txtReadWriteConn. GetSchedulerID later reads that box to fetch the ID that names the scheduler
 * folder. Picking an application folder reads its Web.config to prefill the connection string,
 * database name and dialect.
 */
namespace DatabaseSetup
{
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Data;
	using System.Data.SqlClient;
	using System.Diagnostics;
	using System.Drawing;
	using System.IO;
	using System.Security.AccessControl;
	using System.Security.Principal;
	using System.Windows.Forms;
	using Microsoft.Win32.TaskScheduler;
	using Npgsql;
	using Oracle.DataAccess.Client;
	using IBM.Data.DB2;
	using PrilaNex.AppModel;
	using PrilaNex.AppModel.Sql;
    using PrilaNex.net;
	using PrilaNex.Sql;
    using Task = Microsoft.Win32.TaskScheduler.Task;
	using Dapper;
	using System.Configuration;

	public class MainForm : Form
	{
		private IContainer components;
		/// <summary>
		/// Shows the missing-Web.config error beside appFolderBox; TxtConnectionString_Leave clears
		/// all errors at once, including that one.
		/// </summary>
		private ErrorProvider err = new ErrorProvider();
		private TextBox TxtSql;
		private TextBox TxtConnectionString;
		private Label label4;
		private TextBox PassPrilanex;
		private Label LabelDbName;
		private TextBox TxtDatabaseName;
		private Label label1;
		private Label label8;
		private TextBox txtReadWriteConn;
		private Button DropDatabase;
		private Panel panel1;
		private TabControl tabs;
		private TabPage tabPage1;
		private TabPage tabPage2;
		private Button setupScheduler;
		private TextBox webAccountBox;
		private Label label11;
		private Label label12;
		private TextBox appFolderBox;
		private Button button1;
		private Button BtnCreateDb;
		private Label label15;
		private Label label2;
		private RadioButton postgreSql;
		private RadioButton sqlServer;
		private Label label3;
		private RadioButton oracle;

		public MainForm()
		{
			this.InitializeComponent();
			// The drop button starts hidden; only DefaultValues shows it again.
			this.DropDatabase.Visible = false;
		}

		/// <summary>
		/// Conditional("DEBUG") makes the compiler drop every call to this method from builds
		/// without the DEBUG symbol.
		/// </summary>
		[Conditional("DEBUG")]
		private void DefaultValues()
		{
			this.DropDatabase.Visible = true;
			TxtDatabaseName.Text = "testdb1";
			PassPrilanex.Text = "Pass#123";
		}

		private void createSQL_Click(object sender, EventArgs e)
		{
			var name = this.TxtDatabaseName.Text;
			if (string.IsNullOrEmpty(name))
			{
				MessageBox.Show("Please enter database name.", "Error...", MessageBoxButtons.OK, MessageBoxIcon.Hand);
				return;
			}
			var pass = this.PassPrilanex.Text;

			string[] sqls;
			// Index of the script before which the connection switches to the new database; -1
			// means it never switches.
			int switchDbIndex = -1;
			if (this.sqlServer.Checked)
			{
				var dialect = SqlServerDialect.Instance;

				// The login script runs inside the new database through "use [name]". A "]" is
				// doubled so the bracketed name stays one identifier, e.g. a]b becomes [a]]b].
				var loginScript = "\r\nuse [" + name.Replace("]", "]]") + "] \r\n\r\n" +  Scripts.CreateLogins(dialect, pass) + "\r\n\r\n" +
					Scripts.AssociateLoginsToUsers(dialect) + "\r\n";
				sqls = new[]
				{
					Scripts.CreateDatabase(dialect, name),
					loginScript
				};
			}
			else if(this.postgreSql.Checked)
			{
				var dialect = PostgreSqlDialect.Instance;
				sqls = new[]
				{
					Scripts.CreateLogins(dialect, pass),
					Scripts.CreateDatabase(dialect, name),
					Scripts.CreateExtensions(dialect)
				};
				// Logins and CREATE DATABASE run in the admin connection's database; the switch
				// before script 2 makes the extensions land in the new database.
				switchDbIndex = 2;
			}
				else
			{
				// Oracle gets one script, given both the name and the password.
				var dialect = OracleDialect.Instance;
				sqls = new[]
				{
					Scripts.CreateLogins(dialect, name, pass)
				};
			}
			// GO is a client-side batch separator, so it only goes into the displayed text;
			// execution uses the separate array entries instead.
			var goSplitter = this.sqlServer.Checked?" GO ":"";
			this.TxtSql.Text = string.Join("\r\n "+goSplitter+" \r\n", sqls);

			// A blank connection string returns false here, so the script is only shown, not run.
			if (this.CheckConnectionString())
			{
				this.TryExecuteSQL(sqls, switchDbIndex);
			}
		}

		/// <summary>
		/// Lets a single script, as from DropDatabase_Click, be passed without building an array;
		/// it forwards to the array overload with no database switch.
		/// </summary>
		private void TryExecuteSQL(params string[] sqls)
		{
			this.TryExecuteSQL(sqls, -1);
		}

		/// <summary>
		/// Opens one admin connection for the chosen dialect and runs the scripts on it in array
		/// order. No transaction is used, so a failing script stops the loop and leaves the earlier
		/// ones applied. The error is shown in a message box.
		/// </summary>
		private void TryExecuteSQL(string[] sqls, int switchDbIndex = -1)
		{
			// Checks the connection string again, which also refreshes txtReadWriteConn from the
			// current fields.
			if (this.CheckConnectionString())
			{
				System.Data.IDbConnection connection = null;
				try
				{
					if (this.sqlServer.Checked) {
						connection = new SqlConnection(this.TxtConnectionString.Text);
					} else if (this.postgreSql.Checked) {
						connection = new NpgsqlConnection(this.TxtConnectionString.Text);
					} else {
						// Oracle connections come from a provider factory, so the connection
						// string is set after the connection is created.
						connection = DatabaseConnectorInfo.GetFactory(DatabaseConnectorInfo.Oracle.Invariant).CreateConnection();
						connection.ConnectionString = TxtConnectionString.Text;
					}

					connection.Open();
					var index = 0;
					foreach (var sql in sqls)
					{
						// The switch happens before the script at that index runs. With the three
						// PostgreSQL scripts and index 2, scripts 0 and 1 run on the admin
						// database and script 2 on the new one.
						if(switchDbIndex == index)
						{
							connection.ChangeDatabase(TxtDatabaseName.Text);
						}
						// The if guards only the Execute line, so index still advances for an
						// empty script and the switch position stays aligned.
						if(!String.IsNullOrEmpty(sql))
						connection.Execute(sql);
						index++;
					}
					MessageBox.Show("Query Executed.", "Success", MessageBoxButtons.OK,
						MessageBoxIcon.Asterisk);
				}
				catch (Exception exception)
				{
					MessageBox.Show(exception.Message, "Critical Warning",
						MessageBoxButtons.OK, MessageBoxIcon.Warning);
				}
				finally
				{
					if (connection != null)
					{
						connection.Dispose();
					}
				}
			}
		}

		/// <summary>
		/// Regenerates the derived connection string each time focus leaves the admin box; a parse
		/// error appears then, not only on create.
		/// </summary>
		private void TxtConnectionString_Leave(object sender, EventArgs e)
		{
			this.err.Clear();
			this.CheckConnectionString();
		}

		/// <summary>
		/// Derives the application's connection string from the admin one. It keeps the server and
		/// swaps in the database, the login (fixed, or on Oracle the database's user) and the
		/// entered password. A blank string returns false silently. A string that fails to parse is
		/// reported and returns false.
		/// </summary>
		private bool CheckConnectionString()
		{
			var connStr = TxtConnectionString.Text;
			if (string.IsNullOrWhiteSpace(connStr))
				return false;

			try
			{
				if (this.sqlServer.Checked)
				{
					var builder = new SqlConnectionStringBuilder(connStr);
					builder.InitialCatalog = TxtDatabaseName.Text;
					// The application logs in with the fixed login and the entered password, so
					// Windows authentication from the admin string must not carry over.
					builder.Remove("Integrated Security");
					builder.UserID = Scripts.SqlServerLogin;
					builder.Password = PassPrilanex.Text;
					this.txtReadWriteConn.Text = builder.ToString();
				} else if (this.postgreSql.Checked) {
					var builder = new NpgsqlConnectionStringBuilder(connStr);
					builder.Database = TxtDatabaseName.Text;
					builder.Username = Scripts.PostgreSqlLogin;
					builder.Password = PassPrilanex.Text;
					this.txtReadWriteConn.Text = builder.ToString();
				} else {
					// On Oracle the database name maps to a user rather than a catalog, so the
					// name is written as the user.
					var builder = DatabaseConnectorInfo.Oracle.CreateConnectionStringBuilder(connStr);
					
					builder["User ID"] = TxtDatabaseName.Text;
					builder["Password"] = PassPrilanex.Text;
					
					this.txtReadWriteConn.Text = builder.ToString();
				}
				return true;
			}
			catch (ArgumentException exception)
			{
				MessageBox.Show(exception.Message, "Critical Warning", MessageBoxButtons.OK,
					MessageBoxIcon.Warning);
				return false;
			}
			catch (FormatException exception)
			{
				MessageBox.Show(exception.Message, "Critical Warning", MessageBoxButtons.OK,
					MessageBoxIcon.Warning);
				return false;
			}
			catch (KeyNotFoundException exception)
			{
				MessageBox.Show(exception.Message, "Critical Warning", MessageBoxButtons.OK,
					MessageBoxIcon.Warning);
				return false;
			}

		}

		/// <summary>
		/// Builds a dialect-specific drop script, shows it, and runs it on the admin connection.
		/// SqlHelpers.Value supplies the name as a literal for the lookups, while the drop
		/// statement embeds it as an identifier.
		/// </summary>
		private void DropDatabase_Click(object sender, EventArgs e)
		{
			string sql;
			var name = this.TxtDatabaseName.Text;
			var value = SqlHelpers.Value(name);
			if (sqlServer.Checked)
			{
				sql =
				$"\r\nIF  EXISTS (SELECT name FROM sys.databases WHERE name = {value})\r\nDROP DATABASE [{name.Replace("]", "]]")}]\r\n";
				// "GO" and, further down, ";" are added only to the shown text, not to the
				// executed sql.
				this.TxtSql.Text = sql + "GO";
			} else if (postgreSql.Checked){
				// Kill existing connections
				sql =
				 $"\r\nUPDATE pg_database SET datallowconn=false WHERE datname={value};\r\n"+
				 $"SELECT pg_terminate_backend(pg_stat_activity.pid) FROM pg_stat_activity WHERE pg_stat_activity.datname = {value} AND pid <> pg_backend_pid();\r\n"+
				 $"DROP DATABASE if exists {name};\r\n";
				 this.TxtSql.Text = sql;
			} else {
				sql = $"\r\nDROP USER {name} CASCADE\r\n";
				this.TxtSql.Text = sql + ";";
			}
  
			this.TryExecuteSQL(sql);

		}

		/// <summary>
		/// Reads the scheduler ID from the application database and uses the folder "PrilaNex-"
		/// plus that ID under the Task Scheduler root. If the folder exists, it adds rights for the
		/// entered account, or only reports the folder when no account is entered. Otherwise it
		/// creates the folder, giving the current user full control plus the account's rights.
		/// </summary>
		private void setupScheduler_Click(object sender, EventArgs e)
		{
			string id, folderName;

			try
			{
				ISqlDialect dialect;
				if (sqlServer.Checked) {
					dialect = SqlServerDialect.Instance;
				} else if (postgreSql.Checked) {
					dialect = PostgreSqlDialect.Instance;
				} else
					dialect = OracleDialect.Instance;
				// GetSchedulerID connects with txtReadWriteConn, so that box must already hold a
				// derived string from a Leave or a create click.
				id = GetSchedulerID(dialect);
			} catch (Exception exception) {
				MessageBox.Show("Failed to get scheduler id from database: " + exception.Message,
					"Error...", MessageBoxButtons.OK, MessageBoxIcon.Hand);
				return;
			}
			
			folderName = "PrilaNex-" + id;

			try {
				// Rights are added to the folder's existing access list. Reading, building and
				// writing it fail separately, each with its own message and an early return.
				if (TaskService.Instance.RootFolder.SubFolders.Exists(folderName)) {
					if (!String.IsNullOrEmpty(this.webAccountBox.Text)) {
						TaskFolder folder = TaskService.Instance.RootFolder.SubFolders[folderName];

						TaskSecurity security;
						try {
							 security = folder.GetAccessControl(AccessControlSections.Access);
						} catch (Exception exception) {
							MessageBox.Show("Failed to retrieve permissions. " + exception.Message,
								"Error...", MessageBoxButtons.OK, MessageBoxIcon.Hand);
							return;
						}
						try {
							var accessRule = new TaskAccessRule(this.webAccountBox.Text,
								TaskRights.Read | TaskRights.Write | TaskRights.Execute |
								TaskRights.DeleteChild | TaskRights.Synchronize,
								AccessControlType.Allow);
							// Add the rule
							security.AddAccessRule(accessRule);
						} catch (Exception exception) {
							MessageBox.Show("Failed to create permissions for " + this.webAccountBox.Text + ". " + exception.Message,
								"Error...", MessageBoxButtons.OK, MessageBoxIcon.Hand);
							return;
						}

						try {
							// Set the new security settings
							folder.SetAccessControl(security);
						} catch (Exception exception) {
							MessageBox.Show("Failed to set permissions for " + this.webAccountBox.Text + ". " + exception.Message,
								"Error...", MessageBoxButtons.OK, MessageBoxIcon.Hand);
							return;
						}
						MessageBox.Show("Successfully set permissions for " + this.webAccountBox.Text + " on existing folder.",
							"Success", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);

					} else {
						MessageBox.Show("Scheduled tasks folder for PrilaNex already exists.",
							"Success", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
					}
				} else {
					// The new folder's security is built first and passed to CreateFolder, so the
					// folder never exists without these rules.
					var security = new TaskSecurity();
					var accessRule = new TaskAccessRule(WindowsIdentity.GetCurrent().User, 
						TaskRights.FullControl, 
						AccessControlType.Allow);
					security.AddAccessRule(accessRule);

					if (!String.IsNullOrEmpty(this.webAccountBox.Text))
					{
						try {
							accessRule = new TaskAccessRule(this.webAccountBox.Text, 
								TaskRights.Read | TaskRights.Write | TaskRights.Execute | 
								TaskRights.DeleteChild | TaskRights.Synchronize, 
								AccessControlType.Allow);
							security.AddAccessRule(accessRule);
						} catch (Exception exception) {
							MessageBox.Show("Failed to create permissions for " + this.webAccountBox.Text + ". " + exception.Message,
								"Error...", MessageBoxButtons.OK, MessageBoxIcon.Hand);
							return;
						}
					}
					
					try {
						TaskService.Instance.RootFolder.CreateFolder(folderName, security);
					} catch (Exception exception) {
						MessageBox.Show("Failed to create folder. " + exception.Message,
							"Error...", MessageBoxButtons.OK, MessageBoxIcon.Hand);

						return;
					}
					MessageBox.Show("Created scheduled tasks folder for PrilaNex.",
						"Success", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
				}
			} catch (Exception exception) {
				MessageBox.Show("Operation failed. " + exception.Message,
					"Error...", MessageBoxButtons.OK, MessageBoxIcon.Hand);

			}
			

        }

		/// <summary>
		/// Reads the Value column of the SchedulerID row in the sk schema's Configuration table,
		/// quoting identifiers for the dialect. If there is no row, ExecuteScalar returns null and
		/// ToString throws, which setupScheduler_Click reports.
		/// </summary>
		private string GetSchedulerID(ISqlDialect dialect)
		{
			var config = $"sk.{dialect.QuoteIdentifier("Configuration")}";
			var key= dialect.QuoteIdentifier("Key");
			var sql = $@"
select {dialect.QuoteIdentifier("Value")}
from {config}
where {key} = 'SchedulerID'
";
			System.Data.IDbConnection conn;
			if(dialect is SqlServerDialect)
			{
				conn = new SqlConnection(txtReadWriteConn.Text);
			} else if(dialect is PostgreSqlDialect)
			{
				conn = new NpgsqlConnection(txtReadWriteConn.Text);
			} else
			{
				conn = DatabaseConnectorInfo.GetFactory(DatabaseConnectorInfo.Oracle.Invariant).CreateConnection();
				conn.ConnectionString = txtReadWriteConn.Text;
			}


			// The using block disposes the connection after the read, also when Open or the query
			// throws.
			using (conn)
			{
				conn.Open();
				return conn.ExecuteScalar(sql).ToString();
			}
		}

		private void BrowseAppFolder_Click(object sender, EventArgs e)
        {
            FolderSelectDialog dialog = new FolderSelectDialog();
            if(dialog.ShowDialog()) {
                this.appFolderBox.Text = dialog.FileName;
            }
        }

        /// <summary>
        /// Runs on every text change, so each keystroke looks for Web.config again. The "PrilaNex"
        /// connection string fills the admin box, the database name and the dialect. A blank
        /// provider counts as SqlClient. An unknown provider copies the string but leaves the name
        /// and dialect unchanged.
        /// </summary>
        private void appFolderBox_TextChanged(object sender, EventArgs e)
        {
			this.err.SetError(appFolderBox, "");
			var filename = Path.Combine(appFolderBox.Text, "Web.config");
			if (File.Exists(filename))
			{
				try
				{
					var fileMap = new ExeConfigurationFileMap { ExeConfigFilename = filename };
					var configFile = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
					// If there is no "PrilaNex" entry this is null, and the next line throws into
					// the catch below.
					var settings = configFile.ConnectionStrings.ConnectionStrings["PrilaNex"];

					// Setting this text fires TxtConnectionString_TextChanged, which relabels the
					// create button. txtReadWriteConn is not updated until the box loses focus or
					// create is clicked.
					TxtConnectionString.Text = settings.ConnectionString;

					var provider = String.IsNullOrEmpty(settings.ProviderName) ? "System.Data.SqlClient" : settings.ProviderName;
					if(provider == "System.Data.SqlClient")
                    {
						var builder = new SqlConnectionStringBuilder(settings.ConnectionString);
						TxtDatabaseName.Text = builder.InitialCatalog;
						this.sqlServer.Checked = true;
					}
                    else if (StringUtils.EqualsI(provider, DatabaseConnectorInfo.PostgreSql.Invariant))
					{
						var builder = new NpgsqlConnectionStringBuilder(settings.ConnectionString);
						TxtDatabaseName.Text = builder.Database;
						this.postgreSql.Checked = true;
					}
                    else if(StringUtils.EqualsI(provider, DatabaseConnectorInfo.Oracle.Invariant))
                    {
						var builder = DatabaseConnectorInfo.Oracle.CreateConnectionStringBuilder(settings.ConnectionString);
						// Reads the name back from the Oracle user, matching how
						// CheckConnectionString writes the name as the user; "as string" gives
						// null if the key holds no string.
						TxtDatabaseName.Text = builder["User Id"] as string;
						this.oracle.Checked = true;
					}
				} catch(Exception exception)
				{
					MessageBox.Show("Connection string could not be read from the Web.config file in the specified folder. Details: " + exception.Message,
						"Error...", MessageBoxButtons.OK, MessageBoxIcon.Hand);
				}
				
			} else if(!String.IsNullOrEmpty(appFolderBox.Text))
            {
				// An empty folder box sets no error; only a non-empty path without Web.config
				// does.
				this.err.SetError(appFolderBox, "Specified folder is incorrect as it does not contain a web.config file");

			}
			
        }

        private void appFolderBox_Validated(object sender, EventArgs e)
        {
        }

        private void tabPage1_Click(object sender, EventArgs e)
        {

		}

        /// <summary>
        /// The label tells the user whether clicking will only show the script or also run it.
        /// </summary>
        private void TxtConnectionString_TextChanged(object sender, EventArgs e)
        {
			if (String.IsNullOrEmpty(this.TxtConnectionString.Text))
            {
				this.BtnCreateDb.Text = "Generate Script";
			} else
            {
				this.BtnCreateDb.Text = "Create Database";

			}
        }

		protected override void Dispose(bool disposing)
		{
			if (disposing && (this.components != null))
			{
				this.components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Lays out the controls and wires the handlers. The dialect radio buttons have no
		/// handlers, so the choice is read only when an action runs. The folder box, its browse
		/// button and label sit on the form above the tabs, so one folder serves both tabs.
		/// </summary>
		private void InitializeComponent()
		{
			ComponentResourceManager resources = new ComponentResourceManager(typeof(MainForm));
			this.TxtSql = new TextBox();
			this.TxtConnectionString = new TextBox();
			this.label4 = new Label();
			this.PassPrilanex = new TextBox();
			this.LabelDbName = new Label();
			this.TxtDatabaseName = new TextBox();
			this.label1 = new Label();
			this.label8 = new Label();
			this.txtReadWriteConn = new TextBox();
			this.DropDatabase = new Button();
			this.panel1 = new Panel();
			this.label2 = new Label();
			this.tabs = new TabControl();
			this.tabPage1 = new TabPage();
			this.postgreSql = new RadioButton();
			this.sqlServer = new RadioButton();
			this.label3 = new Label();
			this.label15 = new Label();
			this.BtnCreateDb = new Button();
			this.tabPage2 = new TabPage();
			this.webAccountBox = new TextBox();
			this.label11 = new Label();
			this.setupScheduler = new Button();
			this.label12 = new Label();
			this.appFolderBox = new TextBox();
			this.button1 = new Button();
			this.oracle = new RadioButton();
			this.panel1.SuspendLayout();
			this.tabs.SuspendLayout();
			this.tabPage1.SuspendLayout();
			this.tabPage2.SuspendLayout();
			this.SuspendLayout();
			// 
			// TxtSql
			// 
			this.TxtSql.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom) | AnchorStyles.Left) | AnchorStyles.Right)));
			this.TxtSql.Location = new Point(16, 160);
			this.TxtSql.Multiline = true;
			this.TxtSql.Name = "TxtSql";
			this.TxtSql.ScrollBars = ScrollBars.Vertical;
			this.TxtSql.Size = new Size(558, 361);
			this.TxtSql.TabIndex = 22;
			// 
			// TxtConnectionString
			// 
			this.TxtConnectionString.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right)));
			this.TxtConnectionString.Location = new Point(16, 96);
			this.TxtConnectionString.Name = "TxtConnectionString";
			this.TxtConnectionString.Size = new Size(558, 22);
			this.TxtConnectionString.TabIndex = 4;
			this.TxtConnectionString.TextChanged += new EventHandler(this.TxtConnectionString_TextChanged);
			this.TxtConnectionString.Leave += new EventHandler(this.TxtConnectionString_Leave);
			// 
			// label4
			// 
			this.label4.AutoSize = true;
			this.label4.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
			this.label4.Location = new Point(13, 80);
			this.label4.Name = "label4";
			this.label4.Size = new Size(137, 17);
			this.label4.TabIndex = 3;
			this.label4.Text = "Connection String";
			// 
			// PassPrilanex
			// 
			this.PassPrilanex.Location = new Point(118, 126);
			this.PassPrilanex.Name = "PassPrilanex";
			this.PassPrilanex.Size = new Size(144, 22);
			this.PassPrilanex.TabIndex = 18;
			this.PassPrilanex.UseSystemPasswordChar = true;
			// 
			// LabelDbName
			// 
			this.LabelDbName.AutoSize = true;
			this.LabelDbName.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
			this.LabelDbName.Location = new Point(13, 21);
			this.LabelDbName.Name = "LabelDbName";
			this.LabelDbName.Size = new Size(123, 17);
			this.LabelDbName.TabIndex = 0;
			this.LabelDbName.Text = "Database Name";
			// 
			// TxtDatabaseName
			// 
			this.TxtDatabaseName.Location = new Point(118, 18);
			this.TxtDatabaseName.Name = "TxtDatabaseName";
			this.TxtDatabaseName.Size = new Size(144, 22);
			this.TxtDatabaseName.TabIndex = 1;
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
			this.label1.Location = new Point(13, 129);
			this.label1.Name = "label1";
			this.label1.Size = new Size(77, 17);
			this.label1.TabIndex = 16;
			this.label1.Text = "Password";
			// 
			// label8
			// 
			this.label8.AutoSize = true;
			this.label8.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
			this.label8.Location = new Point(13, 13);
			this.label8.Name = "label8";
			this.label8.Size = new Size(219, 17);
			this.label8.TabIndex = 0;
			this.label8.Text = "PrilaNex Connection String";
			// 
			// txtReadWriteConn
			// 
			this.txtReadWriteConn.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right)));
			this.txtReadWriteConn.Location = new Point(16, 35);
			this.txtReadWriteConn.Name = "txtReadWriteConn";
			this.txtReadWriteConn.Size = new Size(558, 22);
			this.txtReadWriteConn.TabIndex = 2;
			// 
			// DropDatabase
			// 
			this.DropDatabase.Location = new Point(294, 16);
			this.DropDatabase.Name = "DropDatabase";
			this.DropDatabase.Size = new Size(160, 23);
			this.DropDatabase.TabIndex = 2;
			this.DropDatabase.Text = "Drop Existing";
			this.DropDatabase.UseVisualStyleBackColor = true;
			this.DropDatabase.Click += new EventHandler(this.DropDatabase_Click);
			// 
			// panel1
			// 
			this.panel1.Anchor = ((AnchorStyles)(((AnchorStyles.Bottom | AnchorStyles.Left) | AnchorStyles.Right)));
			this.panel1.Controls.Add(this.label2);
			this.panel1.Controls.Add(this.label8);
			this.panel1.Controls.Add(this.txtReadWriteConn);
			this.panel1.Location = new Point(0, 527);
			this.panel1.Name = "panel1";
			this.panel1.Size = new Size(592, 75);
			this.panel1.TabIndex = 23;
			// 
			// label2
			// 
			this.label2.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
			this.label2.AutoSize = true;
			this.label2.ForeColor = Color.Firebrick;
			this.label2.Location = new Point(201, 13);
			this.label2.Name = "label2";
			this.label2.Size = new Size(418, 17);
			this.label2.TabIndex = 27;
			this.label2.Text = "This connection string should be placed in connections.config file";
			// 
			// tabs
			// 
			this.tabs.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom) | AnchorStyles.Left) | AnchorStyles.Right)));
			this.tabs.Controls.Add(this.tabPage1);
			this.tabs.Controls.Add(this.tabPage2);
			this.tabs.Location = new Point(0, 37);
			this.tabs.Name = "tabs";
			this.tabs.SelectedIndex = 0;
			this.tabs.Size = new Size(600, 634);
			this.tabs.TabIndex = 24;
			// 
			// tabPage1
			// 
			this.tabPage1.Controls.Add(this.oracle);
			this.tabPage1.Controls.Add(this.postgreSql);
			this.tabPage1.Controls.Add(this.sqlServer);
			this.tabPage1.Controls.Add(this.label3);
			this.tabPage1.Controls.Add(this.label15);
			this.tabPage1.Controls.Add(this.LabelDbName);
			this.tabPage1.Controls.Add(this.panel1);
			this.tabPage1.Controls.Add(this.TxtSql);
			this.tabPage1.Controls.Add(this.DropDatabase);
			this.tabPage1.Controls.Add(this.BtnCreateDb);
			this.tabPage1.Controls.Add(this.TxtDatabaseName);
			this.tabPage1.Controls.Add(this.label1);
			this.tabPage1.Controls.Add(this.PassPrilanex);
			this.tabPage1.Controls.Add(this.TxtConnectionString);
			this.tabPage1.Controls.Add(this.label4);
			this.tabPage1.Location = new Point(4, 25);
			this.tabPage1.Name = "tabPage1";
			this.tabPage1.Padding = new Padding(3);
			this.tabPage1.Size = new Size(592, 605);
			this.tabPage1.TabIndex = 0;
			this.tabPage1.Text = "Database";
			this.tabPage1.UseVisualStyleBackColor = true;
			this.tabPage1.Click += new EventHandler(this.tabPage1_Click);
			// 
			// postgreSql
			// 
			this.postgreSql.AutoSize = true;
			this.postgreSql.Location = new Point(204, 50);
			this.postgreSql.Name = "postgreSql";
			this.postgreSql.Size = new Size(106, 21);
			this.postgreSql.TabIndex = 29;
			this.postgreSql.Text = "PostgreSQL";
			this.postgreSql.UseVisualStyleBackColor = true;
			// 
			// sqlServer
			// 
			this.sqlServer.AutoSize = true;
			this.sqlServer.Checked = true;
			this.sqlServer.Location = new Point(118, 50);
			this.sqlServer.Name = "sqlServer";
			this.sqlServer.Size = new Size(103, 21);
			this.sqlServer.TabIndex = 28;
			this.sqlServer.TabStop = true;
			this.sqlServer.Text = "SQL Server";
			this.sqlServer.UseVisualStyleBackColor = true;
			// 
			// label3
			// 
			this.label3.AutoSize = true;
			this.label3.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
			this.label3.Location = new Point(13, 50);
			this.label3.Name = "label3";
			this.label3.Size = new Size(77, 17);
			this.label3.TabIndex = 27;
			this.label3.Text = "Database";
			// 
			// label15
			// 
			this.label15.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
			this.label15.AutoSize = true;
			this.label15.ForeColor = Color.Firebrick;
			this.label15.Location = new Point(201, 80);
			this.label15.Name = "label15";
			this.label15.Size = new Size(497, 17);
			this.label15.TabIndex = 26;
			this.label15.Text = "Keep connection string blank to just generate the script instead of executing it";
			// 
			// BtnCreateDb
			// 
			this.BtnCreateDb.Location = new Point(294, 124);
			this.BtnCreateDb.Name = "BtnCreateDb";
			this.BtnCreateDb.Size = new Size(160, 23);
			this.BtnCreateDb.TabIndex = 21;
			this.BtnCreateDb.Text = "Generate Script";
			this.BtnCreateDb.UseVisualStyleBackColor = true;
			this.BtnCreateDb.Click += new EventHandler(this.createSQL_Click);
			// 
			// tabPage2
			// 
			this.tabPage2.Controls.Add(this.webAccountBox);
			this.tabPage2.Controls.Add(this.label11);
			this.tabPage2.Controls.Add(this.setupScheduler);
			this.tabPage2.Location = new Point(4, 25);
			this.tabPage2.Name = "tabPage2";
			this.tabPage2.Padding = new Padding(3);
			this.tabPage2.Size = new Size(592, 605);
			this.tabPage2.TabIndex = 1;
			this.tabPage2.Text = "Scheduler";
			this.tabPage2.UseVisualStyleBackColor = true;
			// 
			// webAccountBox
			// 
			this.webAccountBox.Location = new Point(61, 15);
			this.webAccountBox.Name = "webAccountBox";
			this.webAccountBox.Size = new Size(149, 22);
			this.webAccountBox.TabIndex = 2;
			// 
			// label11
			// 
			this.label11.AutoSize = true;
			this.label11.Location = new Point(8, 18);
			this.label11.Name = "label11";
			this.label11.Size = new Size(59, 17);
			this.label11.TabIndex = 1;
			this.label11.Text = "Account";
			// 
			// setupScheduler
			// 
			this.setupScheduler.Location = new Point(8, 60);
			this.setupScheduler.Name = "setupScheduler";
			this.setupScheduler.Size = new Size(112, 23);
			this.setupScheduler.TabIndex = 0;
			this.setupScheduler.Text = "Setup Scheduler";
			this.setupScheduler.UseVisualStyleBackColor = true;
			this.setupScheduler.Click += new EventHandler(this.setupScheduler_Click);
			// 
			// label12
			// 
			this.label12.AutoSize = true;
			this.label12.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
			this.label12.Location = new Point(1, 9);
			this.label12.Name = "label12";
			this.label12.Size = new Size(139, 17);
			this.label12.TabIndex = 25;
			this.label12.Text = "Application Folder";
			// 
			// appFolderBox
			// 
			this.appFolderBox.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right)));
			this.appFolderBox.Location = new Point(116, 6);
			this.appFolderBox.Name = "appFolderBox";
			this.appFolderBox.Size = new Size(432, 22);
			this.appFolderBox.TabIndex = 24;
			this.appFolderBox.TextChanged += new EventHandler(this.appFolderBox_TextChanged);
			this.appFolderBox.Validated += new EventHandler(this.appFolderBox_Validated);
			// 
			// button1
			// 
			this.button1.Location = new Point(549, 5);
			this.button1.Name = "button1";
			this.button1.Size = new Size(26, 22);
			this.button1.TabIndex = 26;
			this.button1.Text = "...";
			this.button1.UseVisualStyleBackColor = true;
			this.button1.Click += new EventHandler(this.BrowseAppFolder_Click);
			// 
			// oracle
			// 
			this.oracle.AutoSize = true;
			this.oracle.Location = new Point(294, 50);
			this.oracle.Name = "oracle";
			this.oracle.Size = new Size(71, 21);
			this.oracle.TabIndex = 30;
			this.oracle.Text = "Oracle";
			this.oracle.UseVisualStyleBackColor = true;
			// 
			// MainForm
			// 
			this.AutoScroll = true;
			this.ClientSize = new Size(600, 675);
			this.Controls.Add(this.button1);
			this.Controls.Add(this.appFolderBox);
			this.Controls.Add(this.label12);
			this.Controls.Add(this.tabs);
			this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
			this.MinimumSize = new Size(400, 650);
			this.Name = "MainForm";
			this.Text = "Database Setup";
			this.panel1.ResumeLayout(false);
			this.panel1.PerformLayout();
			this.tabs.ResumeLayout(false);
			this.tabPage1.ResumeLayout(false);
			this.tabPage1.PerformLayout();
			this.tabPage2.ResumeLayout(false);
			this.tabPage2.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();
		}
    }
}
