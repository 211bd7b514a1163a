/*
 * Serves HTTP endpoints under api/tableviews that list schemas, tables and views, return table
 * column information and save table descriptions. An empty connection name or "PrilaNex" (compared
 * with EqualsI) selects the application's own database through db, where access is checked per
 * schema with GetSchemaWithCreateActivityAccessAsync. Any other name selects an external
 * connection from dbConnections, and it is used only after HasAccessToConnectionAsync finds it in
 * the user's permitted list. External connections are opened inside a using block so they are
 * disposed at the end of each request. Open or query failures are rethrown as ApiException with
 * status 500, with the original exception attached.
 */
using System;
using System.Collections.Generic;
using System.Web.Http;
using PrilaNex.Database;
using PrilaNex.AppModel;
using System.Threading.Tasks;
using PrilaNex.AppModel.Sql;
using System.Linq;
using PrilaNex.net;
using PrilaNex.AppModel.Api;
using System.Net.Http.Formatting;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;
using System.Data;
using log4net.Core;
using System.Net;
using Newtonsoft.Json;
using System.Runtime.ExceptionServices;
using System.IO;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Owin;
using Microsoft.Owin.Security.OAuth;
using System.Security.Claims;
using Microsoft.AspNet.Identity;
using Microsoft.Owin.StaticFiles.ContentTypes;

namespace PrilaNex.Web.Controllers {
    /// <summary>
    /// Provides an API for Table Views (ie filtered tables/filtered database views)
    /// </summary>
    [RoutePrefix("api/tableviews")]
    [Authorize]
    public class TableViewsController : ControllerBase {
        /// <summary>
        /// Application database context, used for access checks, local schema and table listings,
        /// and metadata storage.
        /// </summary>
        private Database.DbContext db;
        /// <summary>
        /// Connection configs keyed by name; the indexer throws KeyNotFoundException for a name
        /// that is not a key.
        /// </summary>
        private Dictionary<String, DbConnectionConfig> dbConnections;
        /// <summary>
        /// Used only by SaveTableMetadata to screen submitted text before anything is written.
        /// </summary>
        private InputValidationConfig inputValidation;

        /// <summary>
        /// Keeps only the name-to-config dictionary from the connections config, not the config
        /// object itself.
        /// </summary>
        public TableViewsController(Database.DbContext db, DbConnectionsConfig dbConnectionConfig, InputValidationConfig inputValidation) {
            this.db = db;
            dbConnections = dbConnectionConfig.DbConnections;
            this.inputValidation = inputValidation;
        }

        /// <summary>
        /// Request body for SaveTableMetadata: the table's schema and name, its description and
        /// per-column details, all of which are screened before saving.
        /// </summary>
        public class TableAnnotations {
            public string Schema { get; set; }
            public string Table { get; set; }
            public string Description { get; set; }
            public TableColumnInfo[] Columns { get; set; }
        }

        [Route("")]
        [HttpGet]
        public void Get() {
            throw new ApiException(HttpStatusCode.Forbidden, "Table views not implemented")
            {
                MessageIsInternal = true
            };
        }

        [Route("create")]
        [HttpPost]
        public void Create(TableView tableView) {
            throw new ApiException(HttpStatusCode.Forbidden, "Table views not implemented")
            {
                MessageIsInternal = true
            };
        }

        [Route("update")]
        [HttpPost]
        public void Update(TableView tableView) {
            throw new ApiException(HttpStatusCode.Forbidden, "Table views not implemented")
            {
                MessageIsInternal = true
            };
        }

        /// <summary>
        /// Lists table names for a schema. The local path requires create-activity access to that
        /// schema, and the external path requires access to the connection.
        /// </summary>
        [Route("tables/{schema}/{connectionName?}")]
        [HttpGet]
        public async Task<ListItems<string>> Tables(string schema, string connectionName = "") {
            if (String.IsNullOrEmpty(connectionName) || connectionName.EqualsI("PrilaNex")) {
                // A null result means the user lacks create-activity access to this schema, or the
                // schema was not found; both cases get 403.
                ActivitySchema schemaInfo = await db.GetSchemaWithCreateActivityAccessAsync(GetUserId(), IsInternetRequest, schema);
                if (schemaInfo == null) {
                    throw new ApiException(HttpStatusCode.Forbidden, "Access check failed to list tables")
                    {
                        MessageIsInternal = true
                    };
                }
                return WrapInList(db.GetTables(schema));
            } else {
                if (!await HasAccessToConnectionAsync(connectionName)) {
                    throw new ApiException(HttpStatusCode.Forbidden, "Access check to database connection failed")
                    {
                        MessageIsInternal = true
                    };
                }

                // Opening and querying are wrapped separately, so the 500 message tells a
                // connection failure apart from a listing failure.
                using (ScopedDbConnection conn = dbConnections[connectionName].Create()) {
                    try {
                        conn.Open();
                    } catch (Exception x) {
                        throw new ApiException(HttpStatusCode.InternalServerError, "Failed to connect to the database", x);
                    }

                    try {
                        return WrapInList(conn.GetTableAndViewNames(schema, true));
                    } catch (Exception x) {
                        throw new ApiException(HttpStatusCode.InternalServerError, "Failed to get table and view names", x);
                    }
                }
            }
        }

        /// <summary>
        /// For the local database this returns only the schemas the user may create activities in.
        /// An external connection, once the connection check passes, returns every schema name it
        /// reports.
        /// </summary>
        [Route("schemas/{connectionName?}")]
        [HttpGet]
        public async Task<ListItems<string>> GetSchemas(string connectionName = "") {
            if (String.IsNullOrEmpty(connectionName) || connectionName.EqualsI("PrilaNex")) {
                return WrapInList((await db.GetSchemasWithCreateActivityAccessAsync(this.GetUserId(), IsInternetRequest)).Select(s => s.Name));
            } else {
                if (!await HasAccessToConnectionAsync(connectionName)) {
                    throw new ApiException(HttpStatusCode.Forbidden, "Access check to database connection failed")
                    {
                        MessageIsInternal = true
                    };
                }

                using (ScopedDbConnection conn = dbConnections[connectionName].Create()) {
                    try {
                        conn.Open();
                    } catch (Exception x) {
                        throw new ApiException(HttpStatusCode.InternalServerError, "Failed to connect to the database", x);
                    }

                    try {
                        return WrapInList(conn.GetSchemaNames());
                    } catch (Exception x) {
                        throw new ApiException(HttpStatusCode.InternalServerError, "Failed to get schema names from database", x);
                    }
                }
            }
        }

        [Route("details/{id}")]
        [HttpGet]
        public void Details(long id) {
            throw new ApiException(HttpStatusCode.Forbidden, "Table views not implemented")
            {
                MessageIsInternal = true
            };
        }

        /// <summary>
        /// Maps both local aliases (empty or "PrilaNex") to null before delegating, so
        /// db.GetTableViewInfo always receives null for the application database. Being static and
        /// taking its dependencies as arguments, it needs no controller instance.
        /// </summary>
        internal static async Task<TableViewInfo> GetTableViewInfo(Database.DbContext db, string schema, string tableName, string connectionName, Dictionary<string, DbConnectionConfig> dbConnections) {
            if (String.IsNullOrEmpty(connectionName) || connectionName.EqualsI("PrilaNex")) {
                connectionName = null;
            }
            return await db.GetTableViewInfo(schema, tableName, connectionName, dbConnections);
        }

        [Route("table/{schema}/{tableName}/{connectionName?}")]
        [HttpGet]
        public async Task<TableViewInfo> TableInfo(string schema, string tableName, string connectionName = "") {
            if (String.IsNullOrEmpty(connectionName) || connectionName.EqualsI("PrilaNex")) {
                // Set to "PrilaNex" here, but GetTableViewInfo converts it to null again before
                // the lookup.
                connectionName = "PrilaNex";

                if (await db.GetSchemaWithCreateActivityAccessAsync(GetUserId(), IsInternetRequest, schema) == null) {
                    throw new ApiException(HttpStatusCode.Forbidden, "Access check to get table information failed")
                    {
                        MessageIsInternal = true
                    };
                }
            } else {
                if (!await HasAccessToConnectionAsync(connectionName)) {
                    throw new ApiException(HttpStatusCode.Forbidden, "Access check to database failed")
                    {
                        MessageIsInternal = true
                    };
                }
            }
            return await GetTableViewInfo(db, schema, tableName, connectionName, dbConnections);
        }

        /// <summary>
        /// Screens the inputs first, then checks schema access, then saves. Disallowed input is
        /// therefore rejected with 400 even when the user would also fail the access check.
        /// </summary>
        [Route("savemetadata")]
        [HttpPost]
        public async Task SaveTableMetadata(TableAnnotations annotations) {
            var inputs = new List<string>() { annotations.Schema, annotations.Table, annotations.Description };
            // Every text field of every column is gathered into the list, so one check covers the
            // whole request.
            inputs.AddRange(annotations.Columns.SelectMany(c => new string[] { c.Name, c.DisplayName, c.UniqueName, c.DbType, c.Description, c.DefaultValue, c.DefConstraintName, c.Collation, c.DisplayFormat, c.Picker, c.DisplayUsing }));
            // All inputs are joined into a single string with no separator, and String.Concat
            // treats null entries as empty. For example, "dbo", "Orders" and a null description
            // become "dboOrders".
            if (inputValidation.DetectMaliciousInputs(new string[] { String.Concat(inputs) })) {
                throw new ApiException(HttpStatusCode.BadRequest, "The inputs provided are disallowed by security policy");
            }

            ActivitySchema schemaInfo = await db.GetSchemaWithCreateActivityAccessAsync(GetUserId(), IsInternetRequest, annotations.Schema);
            if (schemaInfo == null) {
                throw new ApiException(HttpStatusCode.Forbidden, "Access check failed to save table metadata")
                {
                    MessageIsInternal = true
                };
            }

            await db.SaveTableMetadataAsync(annotations.Schema, annotations.Table, annotations.Description, annotations.Columns);
        }

        /// <summary>
        /// Fetches the connection names the user may use under the "sk.ViewExternalConnections"
        /// permission and tests membership of the requested name. TableViewsController calls it
        /// before every external connection is opened.
        /// </summary>
        private async Task<Boolean> HasAccessToConnectionAsync(String connectionName) {
            return (await db.GetDbConnectionsWithAccessCheckAsync(GetUserId(), IsInternetRequest, "sk.ViewExternalConnections")).Contains(connectionName);
        }

        [Route("values/{id}")]
        [HttpPost]
        public void Values(long id, TableFilter filter) {
            throw new ApiException(HttpStatusCode.Forbidden, "Table views not implemented")
            {
                MessageIsInternal = true
            };
        }

        /// <summary>
        /// Returns the same permitted list that HasAccessToConnectionAsync checks against, so every
        /// name returned here passes that check.
        /// </summary>
        [Route("dbConnections")]
        [HttpGet]
        public async Task<ListItems<string>> GetDbConnections() {
            return WrapInList((await db.GetDbConnectionsWithAccessCheckAsync(GetUserId(), IsInternetRequest, "sk.ViewExternalConnections")).ToList());
        }
    }
}
