/*
 * Drives a migration run from a screen whose subclass names the source and target connection keys.
 * Construction loads the application's connection strings and resolves those keys. The copy
 * command checks the required inputs, and ApplyOperation opens the archive or a temporary export
 * folder plus both database connections before handing them to the per-table loop in Migrate.
 * After the loop an export packs the temporary folder and the current config XML into the chosen
 * zip, while an import only reports counts.
 */
using Dapper;
using Newtonsoft.Json;
using PrilaNex.AppModel;
using PrilaNex.AppModel.Sql;
using PrilaNex.net;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using PrilaNex.Database;
using System.IO;
using MessageBox = System.Windows.MessageBox;

namespace MigrateData
{
    public abstract class MigrateContextBase : PropertyChangedNotifier
    {
        protected Window window;
        public MigrateContextBase(Window window)
        {
            this.window = window;
            this.BackCommand = new DelegateCommand(OnBack);
            this.BrowseArchiveCommand = new DelegateCommand(OnBrowseArchive);
            this.CopyDataCommand = new DelegateCommand(OnCopyData);

            // ReadConnectionStrings reads the virtual dbSourceKey and dbTargetKey while the base
            // constructor is still running, so overrides must not rely on fields set by a derived
            // constructor; Config is built afterwards and holds a reference back to this context.
            ReadConnectionStrings();

            Config = new MigrationConfigContext(window, this);
        }

        private void ReadConnectionStrings()
        {
            // Names match ignoring case, and when a name appears twice the later entry wins.
            var dict = new Dictionary<string, DbConnectionConfig>(StringComparer.InvariantCultureIgnoreCase);
            try
            {
                foreach (ConnectionStringSettings connString in ConfigurationManager.ConnectionStrings)
                {
                    // Only entries whose element is present in the loaded configuration file are
                    // kept, which leaves out entries inherited from higher-level configuration.
                    if (connString.ElementInformation.IsPresent)
                    {
                        var provider = connString.ProviderName;
                        // An entry with no provider name is treated as a SQL Server connection.
                        if (String.IsNullOrEmpty(provider))
                        {
                            provider = DatabaseConnectorInfo.SqlServer.Invariant;
                        }
                        dict[connString.Name] = new DbConnectionConfig(provider, connString.ConnectionString);
                    }
                }
            }
            catch { }

            // Any configuration error is swallowed above, which can leave the dictionary partial
            // or empty; a key not found leaves its config null, and OnCopyData reports that.
            if (dbSourceKey != null)
            {
                dict.TryGetValue(dbSourceKey, out dbSourceConfig);
            }

            if (dbTargetKey != null)
            {
                dict.TryGetValue(dbTargetKey, out dbTargetConfig);
            }
        }

        /// <summary>
        /// Null means the screen has no database on that side: ApplyOperation opens no connection
        /// for it and OnCopyData skips its key check.
        /// </summary>
        protected virtual string dbSourceKey => null;
        protected virtual string dbTargetKey => null;

        protected DbConnectionConfig dbSourceConfig;
        protected DbConnectionConfig dbTargetConfig;
        public string SourceConnection => dbSourceConfig == null ? "Key " + dbSourceKey + " was not found in connections.config" : dbSourceConfig.ConnectionString;
        public string TargetConnection => dbTargetConfig == null ? "Key " + dbTargetKey + " was not found in connections.config" : dbTargetConfig.ConnectionString;

        public DelegateCommand BackCommand { get; }
        private void OnBack(DelegateCommand command)
        {
            window.DataContext = new ChooseOperationContext(window);
        }

        public DelegateCommand BrowseArchiveCommand { get; private set; }
        private void OnBrowseArchive(DelegateCommand command)
        {
            // Only archive screens have an archive path; the dialog asks for a file to save when
            // the archive is the output, and for a file to open when it is the input.
            if (!(this is ArchiveContext archiveContext)) return;
            FileDialog dialog;
            if (!archiveContext.ArchiveIsInput)
            {
                dialog = new SaveFileDialog();
            }
            else
            {
                dialog = new OpenFileDialog();
            }
            dialog.Filter = "ZIP files (.zip)|*.zip";
            dialog.FilterIndex = 1;

            // The dialog starts in the current path if it is a folder, else in its parent folder,
            // else in the application base folder; an empty path also falls back to the base
            // folder.
            var dir = archiveContext.ArchivePath;
            var assemblyDir = System.AppDomain.CurrentDomain.BaseDirectory;
            if (String.IsNullOrEmpty(dir))
            {
                dir = assemblyDir;
            }
            if (!Directory.Exists(dir))
            {
                dir = System.IO.Path.GetDirectoryName(dir);
            }
            if (!Directory.Exists(dir))
            {
                dir = assemblyDir;
            }
            dialog.InitialDirectory = dir;

            if (dialog.ShowDialog() == DialogResult.OK)
            {
                archiveContext.ArchivePath = dialog.FileName;
            }
        }

        private string _Error;
        public string Error
        {
            get => _Error;
            private set
            {
                _Error = value;
                RaisePropertyChanged("Error");
            }
        }

        public MigrationConfigContext Config { get; }

        public DelegateCommand CopyDataCommand { get; private set; }

        private void OnCopyData(DelegateCommand command)
        {
            // Checks run in this order, and the first failure sets Error and stops; the import
            // archive path is checked later, in ApplyOperation.
            if (dbSourceKey != null && dbSourceConfig == null)
            {
                Error = "Key " + dbSourceKey + " was not found in connections.config";
                return;
            }
            if (dbTargetKey != null && dbTargetConfig == null)
            {
                Error = "Key " + dbTargetKey + " was not found in connections.config";
                return;
            }
            if (this is ExportToArchiveContext exportContext && String.IsNullOrEmpty(exportContext.ArchivePath))
            {
                Error = "Please specify Archive Path";
                return;
            }

            if (String.IsNullOrEmpty(Config.Path))
            {
                Error = "Please specify Config XML Path";
                return;
            }

            Migrate();
        }

        /// <summary>
        /// Opens what the run needs, builds a MigrationInfo from it and the configured parameters,
        /// and calls operation with that and the temporary export folder. Any failure to open sets
        /// Error and returns without calling operation. Error is cleared only after operation
        /// returns, so an exception from it leaves the earlier Error in place.
        /// </summary>
        internal void ApplyOperation(Action<MigrationInfo, TempDir> operation)
        {
            ZipArchive archive = null;
            TempDir tempDir = null;

            // Archive import opens the zip read-only up front, while export creates a temporary
            // folder for the copy output; screens that are not archive screens get neither.
            if (this is ArchiveContext archiveContext)
            {
                if (archiveContext.ArchiveIsInput)
                {
                    if (String.IsNullOrEmpty(archiveContext.ArchivePath))
                    {
                        Error = "Please specify archive path";
                        return;
                    }
                    if (!File.Exists(archiveContext.ArchivePath))
                    {
                        Error = "Specified archive path does not exist";
                        return;
                    }
                    try
                    {
                        archive = ZipFile.OpenRead(archiveContext.ArchivePath);
                    }
                    catch
                    {
                        Error = "Specified source archive could not be opened";
                        return;
                    }
                }
                else
                {
                    tempDir = new TempDir();
                }
            }

            // A using statement skips disposal of a null resource, so anything never created is
            // ignored. The temporary folder is disposed when this block ends, so the callback must
            // finish with it, packing the archive included, before it returns.
            using (tempDir)
            using (archive)
            using (var source = dbSourceConfig == null ? null : DatabaseConnectorInfo.CreateConnection(null, dbSourceConfig.ProviderName, dbSourceConfig.ConnectionString, false))
            using (var target = dbTargetConfig == null ? null : DatabaseConnectorInfo.CreateConnection(null, dbTargetConfig.ProviderName, dbTargetConfig.ConnectionString, false))
            {
                if (source != null)
                {
                    try
                    {
                        source.Open();
                    }
                    catch
                    {
                        Error = "Could not connect to the source database";
                        return;
                    }
                }
                if (target != null)
                {
                    try
                    {
                        target.Open();
                    }
                    catch
                    {
                        Error = "Could not connect to the target database";
                        return;
                    }
                }

                MigrationInfo migrationInfo;
                // Export writes into the temporary folder and gets no target connection; other
                // screens get the archive and the target connection instead.
                if (this is ExportToArchiveContext)
                {
                    migrationInfo = new MigrationInfo() { Source = source, TargetDirectory = tempDir };
                }
                else
                {
                    migrationInfo = new MigrationInfo() { Source = source, SourceArchive = archive, Target = target };
                }
                foreach (var parameter in this.Config.Parameters)
                {
                    migrationInfo.AddParameter(parameter.Name, parameter.Type, parameter.Value);
                }

                operation(migrationInfo, tempDir);

                Error = "";
                return;
            }
        }

        private void Migrate()
        {
            // Tables come from TablesView, so only checked tables that also pass the current
            // search and view filters are copied.
            this.ApplyOperation((migrationInfo, exportDir) =>
            {
                int countFailed = 0;
                int countSucceeded = 0;
                foreach (var table in Config.TablesView.Cast<CopyTableItem>().Where(t => t.IsChecked))
                {
                    table.Message = "";
                    table.Error = "";
                    var copyTable = table.CreateCopyTable(migrationInfo);
                    try
                    {
                        // changesRequired is stored on the row whenever validation returns; a
                        // non-empty error counts the table as failed and skips its copy.
                        var (changesRequired, validateError) = copyTable.InitAndValidate();
                        table.ChangesRequired = changesRequired;
                        if (!String.IsNullOrEmpty(validateError))
                        {
                            ++countFailed;
                            table.Error = validateError;
                            continue;
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception during validation counts the table as failed and skips it.
                        ++countFailed;
                        table.Error = "Validation failed: " + ex.Message;
                        continue;
                    }

                    try
                    {
                        string message = "";
                        using (LongOperationWindow.Show("Copying rows for " + table.Schema + "." + table.Table, false, window))
                        {
                            var start = DateTime.Now;
                            var (countRows, copyActions) = copyTable.Copy();
                            var end = DateTime.Now;
                            // Each copy action becomes a line "Action: Count", so actions A with 5
                            // and B with 2 give "A: 5\nB: 2\n", and a null list gives no lines;
                            // the message adds the source row count, the elapsed time and the
                            // finish time.
                            var actionString = (copyActions == null) ? "" : String.Join("", copyActions.Select(c => String.Format("{0}: {1}\n", c.Action, c.Count)));
                            message = String.Format("{0} rows found in source\n{1}Completed in {2} at {3}", countRows, actionString, end - start, end);
                        }
                        table.Message = message;
                        ++countSucceeded;
                    }
                    catch (Exception ex)
                    {
                        // A copy failure is counted and recorded on its row, and the loop goes on
                        // with the next table.
                        ++countFailed;
                        table.Error = "Copy failed: " + ex.Message;
                    }
                }

                // ToXElement writes only checked tables with no Error, so tables that failed here
                // are left out of the config saved in the archive.
                if (this is ExportToArchiveContext exportContext)
                {
                    // With failures the user may still save the partial archive; Cancel returns
                    // without writing it.
                    if (countFailed > 0)
                    {
                        var answer = MessageBox.Show($"Export failed for {countFailed} tables, succeeded for {countSucceeded} tables. Do you still want to save the archive?", "Error...", MessageBoxButton.OKCancel, MessageBoxImage.Hand);
                        if (answer != MessageBoxResult.OK) return;
                    }
                    // Saving repeats for as long as the user answers OK to the retry prompt;
                    // Cancel leaves without an archive.
                    while (true)
                    {
                        try
                        {
                            exportDir.Archive(exportContext.ArchivePath, Config.ToXElement());
                            MessageBox.Show("Archive saved successfully at " + exportContext.ArchivePath);
                            break;
                        }
                        catch
                        {
                            var answer = MessageBox.Show("Saving the archive to the specified path failed. Do you want to retry?", "Error...", MessageBoxButton.OKCancel, MessageBoxImage.Hand);
                            if (answer != MessageBoxResult.OK) return;
                        }
                    }
                }
                else
                {
                    if (countFailed > 0)
                    {
                        MessageBox.Show($"Import failed for {countFailed} tables, succeeded for {countSucceeded} tables", "Error...", MessageBoxButton.OK, MessageBoxImage.Hand);
                    }
                    else
                    {
                        MessageBox.Show($"Import succeeded for all {countSucceeded} selected tables");
                    }
                }
            });
        }

        /// <summary>
        /// Lists each schema of the source database with its table and view names for the config
        /// editor, using a connection of its own; with no source config the list is empty.
        /// </summary>
        internal List<DbSchema> GetAllTables()
        {
            var schemas = new List<DbSchema>();
            if (dbSourceConfig != null)
            {
                using (var source = dbSourceConfig.Create(true))
                {
                    foreach (var schema in source.GetSchemaNames())
                    {
                        var tables = source.GetTableAndViewNames(schema, false).ToList();
                        schemas.Add(new DbSchema(Config, schema, tables));
                    }
                }
            }
            return schemas;
        }
    }
}
