/*
 * Registers plugin modules and their procedures in the database. For each valid module it creates
 * the activity schema if it is missing. It then hashes each procedure's JSON serialization with
 * SHA-256 and creates a new procedure version only when that hash differs from the stored one;
 * otherwise it reuses the existing registration. The resulting registration id and version are
 * written back onto each ProcedureInfo. Finally, procedures of the same app that were not seen in
 * this pass are made inactive.
 */
using PrilaNex.AppModel;
using PrilaNex.Database;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Xml;
using System.Text;
using PrilaNex.net;
using Newtonsoft.Json;

namespace PrilaNex.Integration
{
    /// <summary>
    /// Holds configuration file paths and the main database connection; BlobStorageProvidersConfig
    /// starts as an empty instance and can only be replaced inside this class.
    /// </summary>
    public class ProcConfigSettings
    {
        public string NamedDbConnectionsFilePath { get; set; }

        public DbConnectionConfig PrilaNexDbConnectionString { get; set; }
        public string FtpConnectionsFilePath { get; set; }

        public string HttpSessionsFilePath { get; set; }

        public string ActiveDirectoriesFilePath { get; set; }

        public string AmazonS3BucketsFilePath { get; set; }
        public string AzureBlobStorageFilePath { get; set; }

        public string ConfigDirectoryPath { get; set; }
        public string ContentRootPath { get; set; }

        public BlobStorageProvidersConfig BlobStorageProvidersConfig { get; private set; } = new BlobStorageProvidersConfig();
    }

    public class ModuleInfo
    {
        public string name { get; set; }
        public string display_name { get; set; }
        public ProcedureInfo[] procedures { get; set; }
        public bool invalid { get; set; }

        public static void SaveMetadataInDatabase(DbContext db, IEnumerable<ModuleInfo> modules, ActivityType activityType, string appName)
        {
            // Schema names are matched ignoring case, so a module named "Sales" reuses an existing
            // "sales" schema instead of creating another.
            var existingSchemas = db.GetActivitySchemas()
                .ToDictionary(s => s.Name, StringComparer.InvariantCultureIgnoreCase);

            // Existing procedures of this activity type, keyed by UniqueId; the same map drives
            // the hash comparison and the final deactivation sweep.
            var definedProcedures = db.GetPluginProcedures(activityType.ToString())
                .ToDictionary(f => f.UniqueId);

            // Collects every unique_id seen, invalid procedures included, so the closing sweep
            // leaves those records alone.
            HashSet<Guid> encounteredUniqueIds = new HashSet<Guid>();


            using (SHA256 sha256Hash = SHA256.Create())
            {
                foreach (ModuleInfo module in modules)
                {
                    // Skipping an invalid module also skips adding its procedure ids, so its
                    // previously registered procedures of this app are deactivated by the sweep.
                    if (module.invalid)
                        continue;
                    if (!existingSchemas.TryGetValue(module.name, out var schema))
                    {
                        db.CreateActivitySchema(module.name, module.display_name);
                    }

                    foreach (ProcedureInfo proc in module.procedures)
                    {
                        encounteredUniqueIds.Add(proc.unique_id);
                        definedProcedures.TryGetValue(proc.unique_id, out ActivityFile existing);

                        // An invalid procedure gets no new version; an already registered one is
                        // only made inactive.
                        if (proc.invalid)
                        {
                            if (existing != null)
                            {
                                db.MakeActivityInactive(existing.Id);
                            }
                            continue;
                        }
                        // The hash covers the whole serialized procedure, so any change to a
                        // serialized field produces a new version; the same bytes are stored as
                        // initProcInput.
                        var bytes = Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(proc));
                        string hash = BitConverter.ToString(sha256Hash.ComputeHash(bytes)).Replace("-", String.Empty).ToLower();
                        
                        // For a procedure with no record, existing?.Hash is null, so the hashes
                        // always differ and a first version is created.
                        if(hash != existing?.Hash)
                        {
                            var procVersion = db.CreatePluginProcedureVersion(
                                    appName: appName,
                                    doNotTransferAssociations: existing == null,
                                    name: proc.name,
                                    activityType: activityType,
                                    moduleName: module.name,
                                    group: proc.group, 
                                    hash: hash, 
                                    uniqueId: proc.unique_id, 
                                    activeByDefault: !proc.inactive,
                                    inputs: proc.inputs.Select(inp => inp.ToActivityInput(proc.inputs_require_initialization)).ToList(),
                                    outputs: proc.outputs.Select(outp => outp.ToActivityOutput()).ToList(),
                                    initProcInput: bytes);

                            proc.reg_id = procVersion.Id;
                            proc.reg_version = procVersion.Version;
                        }
                        else
                        {
                            proc.reg_id = existing.Id;
                            proc.reg_version = existing.Version;
                        }
                    }
                }

                // Deactivates procedures registered under this app name, compared with
                // StringUtils.EqualsI, that no module listed this time; records with an empty
                // AppName are never touched.
                foreach(var proc in definedProcedures.Values)
                {
                    if(!String.IsNullOrEmpty(proc.AppName) && 
                       StringUtils.EqualsI(proc.AppName, appName) && 
                       !encounteredUniqueIds.Contains(proc.UniqueId))
                    {
                        db.MakeActivityInactive(proc.Id);
                    }
                }
            }
        }
    }
}
