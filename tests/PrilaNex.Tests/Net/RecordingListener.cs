using System;
using System.Collections.Generic;
using MimeKit;
using PrilaNex.AppModel;

namespace PrilaNex.Tests.Net
{
    /// <summary>The runner's side of a workbook or procedure run: it keeps the statuses reported, the outputs and the diagnostics file.</summary>
    class RecordingListener : IProgressListener
    {
        public List<(string Sheet, int Row, int Col, int Code, string Message)> Statuses { get; } = new List<(string, int, int, int, string)>();
        public List<ActivityOutputValue> Outputs { get; } = new List<ActivityOutputValue>();
        public string Diagnostics { get; private set; }

        public void ReportStatus(string sheetName, int row, int col, int statusCode, StatusCategory category, string firstMsg, int numOccurrences) => Statuses.Add((sheetName, row, col, statusCode, firstMsg));
        public void ReportProgress(string sheetName, int row, int col, int active, int complete) { }
        public void ClearPreviousStatus() { }
        public int ShouldCancel() => 0;
        public void ProcessOutput(int index, ActivityOutputValue value, string[] filePaths) => Outputs.Add(value);
        public void CreateDiagnosticsFileEntry(string filePath) => Diagnostics = filePath;
        public void SendEmails(ref OverallRunStatus status) { }
        public int SendEmail(MimeMessage email, string configName, bool retain, double retryPeriod, (List<string>, List<string>, List<string>) invalid) => throw new NotSupportedException();
        public ActivityInput[] GetActivityInputInfos(Guid activityUniqueId, out object activityObj) => throw new NotSupportedException();
        public long StartActivity(object activityObj, string[] inputs, string condition, out string errorMessage) => throw new NotSupportedException();
        public string GetActivityRunStatus(long activityRunId, out ActivityRunOutput[] outputs, out string errorMessage) => throw new NotSupportedException();
        public string StoreFile(string filePath, string schemaName, string tableName, out string errorMessage) => throw new NotSupportedException();
        public string LoadFile(string fileId, out string errorMessage) => throw new NotSupportedException();
        public List<StoredFile> GetStoredFileDetails(List<string> fileIds) => throw new NotSupportedException();
        public User GetCurrentUser() => throw new NotSupportedException();
        public string WaitForInput(string message, string key, int timeout, string inputType) => throw new NotSupportedException();
        public string CreateDocumentLink(string type, string sourceName, string relativePath, string description) => throw new NotSupportedException();
        public void GrantRight(string rightName, List<long> userIds, List<string> roleNames, string keyColumnName, string keyColumnValue) => throw new NotSupportedException();
        public void SetSuggestedInputs(ActivityInputInfo[] infos, string[] inputValues) { }
        public void SetPickerValues(int inputIndex, DbCellPickerValue[][] values) => throw new NotSupportedException();
    }
}
