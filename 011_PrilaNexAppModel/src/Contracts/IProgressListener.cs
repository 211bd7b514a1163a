// The listener an activity run gives the engine (006 Workbook.Run, ProcedureCalculator.Calculate);
// the runner implements it (001 ActivityRunner.cs Helper).
using System;
using System.Collections.Generic;
using MimeKit;

namespace PrilaNex.AppModel
{
    public interface IProgressListener
    {
        void ReportStatus(string sheetName, int row, int col, int statusCode, StatusCategory category, string firstMsg, int numOccurrences);
        void ReportProgress(string sheetName, int row, int col, int active, int complete);
        void ClearPreviousStatus();
        /// <summary>Non-zero asks the engine to stop.</summary>
        int ShouldCancel();
        void ProcessOutput(int index, ActivityOutputValue value, string[] filePaths);
        void CreateDiagnosticsFileEntry(string filePath);
        void SendEmails(ref OverallRunStatus status);
        int SendEmail(MimeMessage email, string configName, bool retain, double retryPeriod, (List<string>, List<string>, List<string>) invalid);
        ActivityInput[] GetActivityInputInfos(Guid activityUniqueId, out object activityObj);
        long StartActivity(object activityObj, string[] inputs, string condition, out string errorMessage);
        string GetActivityRunStatus(long activityRunId, out ActivityRunOutput[] outputs, out string errorMessage);
        string StoreFile(string filePath, string schemaName, string tableName, out string errorMessage);
        string LoadFile(string fileId, out string errorMessage);
        List<StoredFile> GetStoredFileDetails(List<string> fileIds);
        User GetCurrentUser();
        /// <summary>Blocks until the prompt is answered or times out (null).</summary>
        string WaitForInput(string message, string key, int timeout, string inputType);
        string CreateDocumentLink(string type, string sourceName, string relativePath, string description);
        void GrantRight(string rightName, List<long> userIds, List<string> roleNames, string keyColumnName, string keyColumnValue);
        void SetSuggestedInputs(ActivityInputInfo[] infos, string[] inputValues);
        void SetPickerValues(int inputIndex, DbCellPickerValue[][] values);
    }
}
