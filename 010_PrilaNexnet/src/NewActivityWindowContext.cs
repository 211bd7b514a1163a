/*
 * Collects a name and schema for a new local Excel activity and builds it on disk: a folder
 * BasePath\schema\name with Inputs and Outputs, an empty workbook SK_name.xlsx saved through
 * Excel, its LocalActivityInfo, and a hidden ignore.json. Schema choices combine server schemas,
 * when logged in, with the existing schema folders under BasePath.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using Excel = Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using PrilaNex.AppModel;

namespace PrilaNex.net
{
    class NewActivityWindowContext : WindowContext
    {
        public NewActivityWindowContext()
        {
            CreateCommand = new DelegateCommand(OnCreateCommandExecuted);
            CreateSchemaCommand = new DelegateCommand(OnCreateSchemaCommandExecuted);
        }

        public string ActivityName { get; set; } = "";
        public string SelectedSchema { get; set; }

        public List<string> SchemaList
        {
            get
            {
                // GetSchemas may still be awaiting the server when this returns null; the list
                // then arrives through the SchemaList change notification. When offline, the local
                // scan finishes before the return.
                if (_SchemaList == null)
                    GetSchemas();
                return _SchemaList;
            }
        }
        List<string> _SchemaList;

        public DelegateCommand CreateSchemaCommand { get; }

        void OnCreateSchemaCommandExecuted(DelegateCommand command)
        {
            WebApiClient.LoginPromptReqired(() =>
            {
                // Login state is checked again after the prompt. The list is reloaded after the
                // modal window closes so a new schema can be picked.
                if (WebApiClient.IsLoggedIn)
                {
                    new NewSchemaWindow().ShowDialog();
                    GetSchemas();
                }
            }, force: true);
        }

        /// <summary>
        /// Server names replace the list only when a result arrives. Local folders other than
        /// ".HashHistories" are then appended, and Distinct drops repeats, so reloading does not
        /// double them. For example, server Sales plus folders Sales and HR gives Sales, HR.
        /// </summary>
        async void GetSchemas()
        {
            if (WebApiClient.IsLoggedIn)
            {
                InProgress = true;
                var list = await WebApiClient.GetActivitySchemasAsync();
                InProgress = false;
                if (list.Result != null)
                    _SchemaList = list.Result.Items.Select(i => i.Name).ToList();
            }
            if (_SchemaList == null)
                _SchemaList = new List<string>();
            if (Directory.Exists(ActivitiesContext.BasePath))
            {
                try
                {
                    _SchemaList.AddRange(Directory.GetDirectories(ActivitiesContext.BasePath).Select(elem => Path.GetFileName(elem)).Where(s => !s.EqualsI(".HashHistories")));
                }
                catch { }
            }
            _SchemaList = _SchemaList.Distinct().ToList();
            RaisePropertyChanged("SchemaList");
        }

        public DelegateCommand CreateCommand { get; }

        void OnCreateCommandExecuted(DelegateCommand command)
        {
            if (string.IsNullOrWhiteSpace(ActivityName))
            {
                PrilaNexRibbon.ShowErrorMessage("Please enter a name for the activity");
                return;
            }
            // GetInvalidFileNameChars includes path separators, so the name cannot add extra
            // folder levels.
            if (ActivityName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                PrilaNexRibbon.ShowErrorMessage("Activity name must not contain special characters");
                return;
            }
            if (string.IsNullOrEmpty(SelectedSchema))
            {
                PrilaNexRibbon.ShowErrorMessage("Please choose a schema");
                return;
            }
            // Runs only after all three checks pass and before anything is written.
            RaiseCanceled();
            // For example, name Q1 with schema Sales gives BasePath\Sales\Q1 holding SK_Q1.xlsx.
            // CreateDirectory leaves existing folders as they are.
            var workbookDir = Path.Combine(ActivitiesContext.BasePath, SelectedSchema, ActivityName);
            Directory.CreateDirectory(workbookDir);
            Directory.CreateDirectory(Path.Combine(workbookDir, "Inputs"));
            Directory.CreateDirectory(Path.Combine(workbookDir, "Outputs"));
            var newActivityName = $"SK_{ActivityName}.xlsx";
            var newActivityFullName = Path.Combine(workbookDir, newActivityName);
            var excel = (Excel.Application)ExcelDnaUtil.Application;
            var workbook = (Excel._Workbook)excel.Workbooks.Add();
            workbook.SaveAs(newActivityFullName);
            var createInfo = new LocalActivityInfo
            {
                DirectoryPath = workbookDir,
                MainFileName = newActivityName,
                Description = "",
                IsActive = true,
                SingleRun = true,
                Group = "",
                Function = "",
                Type = ActivityType.LocalExcel,
                UniqueId = Guid.NewGuid(),
                Schema = SelectedSchema
            };
            createInfo.WriteToFile();
            var ignore = Path.Combine(workbookDir, "ignore.json");
            // The file holds the JSON array ["Outputs"]. Hidden is OR-ed onto its existing
            // attributes.
            File.WriteAllText(ignore, JsonConvert.SerializeObject(new[] { "Outputs" }));
            File.SetAttributes(ignore, File.GetAttributes(ignore) | FileAttributes.Hidden);
        }

        public bool InProgress
        {
            get { return _InProgress; }
            set
            {
                _InProgress = value;
                RaisePropertyChanged("InProgress");
            }
        }
        bool _InProgress;
    }
}
