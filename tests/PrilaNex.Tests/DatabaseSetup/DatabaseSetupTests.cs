using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Npgsql;
using PrilaNex.Tests.Database;
using Xunit;

namespace PrilaNex.Tests.DatabaseSetup
{
    public class DatabaseSetupTests
    {
        static T Field<T>(object form, string name) => (T)form.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);

        // Fills MainForm as a user would and clicks Create Database; the message boxes it shows are closed as they open.
        static (string script, string derived) CreateDatabase(string name, string password, string adminConnection)
        {
            var form = new global::DatabaseSetup.MainForm();
            Field<TextBox>(form, "TxtDatabaseName").Text = name;
            Field<TextBox>(form, "PassPrilanex").Text = password;
            Field<RadioButton>(form, "postgreSql").Checked = true;
            Field<TextBox>(form, "TxtConnectionString").Text = adminConnection;
            Assert.Equal("Create Database", Field<Button>(form, "BtnCreateDb").Text);
            Click(form, "createSQL_Click");
            var result = (Field<TextBox>(form, "TxtSql").Text, Field<TextBox>(form, "txtReadWriteConn").Text);
            form.Dispose();
            return result;
        }

        static void Click(Form form, string handler)
        {
            using (var timer = new Timer { Interval = 100 })
            {
                timer.Tick += (s, e) =>
                {
                    foreach (Form open in Application.OpenForms)
                        if (open != form) { open.Close(); break; }
                };
                timer.Start();
                form.GetType().GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { null, EventArgs.Empty });
            }
        }

        // Init gives the database its SchedulerID; Setup Scheduler reads it back and adds the web account's rule to the folder PrilaNex-<id>.
        [Fact]
        public void SetupSchedulerUsesTheFolderOfTheDatabasesSchedulerId()
        {
            var root = Path.Combine(Path.GetTempPath(), "ts-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("TASKSCHEDULER_ROOT", root);
            using (var fresh = new FreshDatabase())
            {
                string folder;
                using (var conn = fresh.Open())
                    folder = Directory.CreateDirectory(Path.Combine(root, "PrilaNex-" + fresh.Context(conn).GetConfiguration("SchedulerID"))).FullName;
                using (var form = new global::DatabaseSetup.MainForm())
                {
                    Field<RadioButton>(form, "postgreSql").Checked = true;
                    Field<TextBox>(form, "txtReadWriteConn").Text = TestDb.ConnectionStringFor(fresh.Name);
                    Field<TextBox>(form, "webAccountBox").Text = "prilanex-web";
                    Click(form, "setupScheduler_Click");
                }
                Assert.StartsWith("prilanex-web\t", File.ReadAllText(Path.Combine(folder, "security")));
            }
            Directory.Delete(root, true);
        }

        [Fact]
        public void ApplicationFolderReadsWebConfigConnection()
        {
            var dir = Path.Combine(Path.GetTempPath(), "ds-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "Web.config"), "<configuration><connectionStrings>" +
                "<add name=\"PrilaNex\" providerName=\"Npgsql\" connectionString=\"Host=h;Database=appdb;Username=u;Password=p\" />" +
                "</connectionStrings></configuration>");
            using (var form = new global::DatabaseSetup.MainForm())
            {
                Field<TextBox>(form, "appFolderBox").Text = dir;
                Assert.Equal("appdb", Field<TextBox>(form, "TxtDatabaseName").Text);
                Assert.True(Field<RadioButton>(form, "postgreSql").Checked);
                Assert.Equal("Host=h;Database=appdb;Username=u;Password=p", Field<TextBox>(form, "TxtConnectionString").Text);
            }
            Directory.Delete(dir, true);
        }

        // Each keystroke in the folder box gives a partial path; it is marked beside the box, no message box opens.
        [Fact]
        public void ApplicationFolderWithoutWebConfigOpensNoMessageBox()
        {
            using (var form = new global::DatabaseSetup.MainForm())
            using (var timer = new Timer { Interval = 100 })
            {
                int boxes = 0;
                timer.Tick += (s, e) =>
                {
                    foreach (Form open in Application.OpenForms)
                        if (open != form) { open.Close(); boxes++; break; }
                };
                timer.Start();
                var box = Field<TextBox>(form, "appFolderBox");
                box.Text = Path.Combine(Path.GetTempPath(), "ds-" + Guid.NewGuid().ToString("N"));
                Assert.Equal(0, boxes);
                Assert.NotEqual("", Field<ErrorProvider>(form, "err").GetError(box));
            }
        }

        [Fact]
        public void CreateDatabaseOnPostgreSqlMakesDatabaseLoginAndExtension()
        {
            var name = "prilanex_setup_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var (script, derived) = CreateDatabase(name, "Pass#'123", TestDb.ServerConnectionString);
            try
            {
                Assert.Contains("CREATE DATABASE \"" + name + "\"", script);
                using (var conn = new NpgsqlConnection(derived))
                {
                    conn.Open();
                    Assert.Equal(name, conn.Database);
                    using (var cmd = new NpgsqlCommand("select current_user, (select count(*) from pg_extension where extname = 'citext'), (select pg_get_userbyid(datdba) from pg_database where datname = current_database())", conn))
                    using (var reader = cmd.ExecuteReader())
                    {
                        Assert.True(reader.Read());
                        Assert.Equal("prilanex", reader.GetString(0));
                        Assert.Equal(1L, reader.GetInt64(1));
                        Assert.Equal("prilanex", reader.GetString(2));
                    }
                }
            }
            finally
            {
                NpgsqlConnection.ClearAllPools();
                using (var admin = new NpgsqlConnection(TestDb.ServerConnectionString))
                {
                    admin.Open();
                    new NpgsqlCommand("DROP DATABASE IF EXISTS \"" + name + "\"", admin).ExecuteNonQuery();
                }
            }
        }
    }
}
