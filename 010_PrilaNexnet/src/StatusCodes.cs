/*
 * Holds the catalog of numeric status codes and their message texts, grouped by spreadsheet
 * function name, and offers a flat code-to-text view and one translation between two function
 * blocks. ByFunction is the nested source table. ByCode is derived from it once, when the class is
 * first initialized, by flattening every inner table into one dictionary keyed by code.
 * MapStartActivityCodeToQueueActivityCode works on negated codes and turns a StartActivity.SK code
 * into the QueueActivity.SK code with the same message text. For a mapped result, flipping the
 * sign gives a ByCode key. The members share no state beyond the two static fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PrilaNex.net
{
    /// <summary>
    /// Only static members are declared, so nothing here depends on an instance. The class is not
    /// marked static, so new StatusCodes() still compiles, but the object gives access to nothing
    /// beyond the static fields and method. Both fields are public and not readonly, so any code
    /// can replace ByFunction or add entries to its inner dictionaries. ByCode is computed from
    /// ByFunction only once, during type initialization, and does not see such later changes.
    /// </summary>
    public class StatusCodes
    {
        /// <summary>
        /// Maps a function name to its own code-to-message table. Names are compared with
        /// InvariantCultureIgnoreCase, so "dataFromExcel.sk" finds the DataFromExcel.SK block
        /// whatever the current culture; inner tables use plain int keys. Entries are written
        /// through the indexer initializer, so a name given twice keeps only its last table instead
        /// of throwing as Add would. Many names map to an empty table: looking one up succeeds and
        /// yields zero codes, whereas the indexer throws KeyNotFoundException for a name not listed
        /// at all. Codes are stored positive, e.g. ByFunction["VLookup.SK"][35001] is "No match
        /// found".
        /// </summary>
        public static Dictionary<string, Dictionary<int, string>> ByFunction = 
            new Dictionary<string, Dictionary<int, string>>(StringComparer.InvariantCultureIgnoreCase)
        {
            [""] =
              new Dictionary<int, string>
              {
                [16001] = "Specified s3 bucket key was not found in amazonS3Buckets.config",
                [16002] = "Specified container name was not found in azureBlobStorage.config",
              },

            ["DataFromText.SK"] =
              new Dictionary<int, string>
              {
                [20001] = "Invalid path",
                [20002] = "File not found",
                [20003] = "Folder not found",
                [20005] = "Access denied",
                [20100] = "Generic read error",

                [20201] = "Invalid column header specification",
                [20202] = "Column mismatch",
                [20203] = "Value missing in file",
              },

            ["DataFromExcel.SK"] =
              new Dictionary<int, string>
              {
                [21001] = "Mismatch in number of Filenames and sheets",
                [21002] = "Invalid File location",
                [21003] = "Sheet not found",
                [21004] = "Invalid Range",
                [21005] = "File not found",
                [21006] = "File cannot be opened. It may be corrupt",
                [21007] = "Column to be imported not found",
                [21008] = "Pattern does not match the input data",
                [21009] = "No Data row",
                [21010] = "Hidden Sheet",
                [21011] = "Password encrypted workbook",
                [21012] = "Header based matching is not supported with RegionAcross",
                [21013] = "Sheet name or number must be provided",
                [21014] = "File could not be opened with the specified password",
                [21015] = "The starting row for the import was blank",
                [21016] = "Invalid column header specification",
              },

            ["DataFromDatabase.SK"] =
              new Dictionary<int, string>
              {
                [22001] = "Bad SqlTable format provided",
                [22002] = "Bad Report parameter provided",
                [22003] = "Filter criteria not supported in SQL",
                [22004] = "Syntax error",
                [22005] = "Syntax error",
                [22006] = "No columns to be imported",
                [22008] = "No rows found in database",
                [22009] = "Invalid connection string",
                [22010] = "Query could not be executed",
                [22011] = "No rows returned",
                [22012] = "No rows requested from database",
                [22013] = "No rows in database meet the filter criteria.",
                [22014] = "Unexpected error in sort order",
                [22015] = "Invalid binary operator value",
                [22016] = "Invalid function argument",
                [22017] = "SQL query is likely to produce unexpected results because an input cell is #N/A or blank",
                [22018] = "Specified connection string name was not found in the config file",
                [22019] = "Column(s) are missing",
                [22020] = "A query that requires a temporary table is not supported for this database",
                [22021] = "Some column names might be numerical. Convert them into text data-type",
              },

            ["DataFromWeb.SK"] =
              new Dictionary<int, string>
              {
              },

            ["DataFromXml.SK"] =
              new Dictionary<int, string>
              {
                [24001] = "Xml file path must be specified",
                [24002] = "File does not exist",
                [24003] = "File must be a valid xml file",
                [24004] = "Namespaces prefix mappings range/array must have exactly two columns",
                [24005] = "Namespace prefix mappings provided are invalid",
                [24006] = "Root node XPath is not valid",
                [24007] = "No nodes matching the root node XPath were found",
                [24008] = "Error processing XPath query",
                [24009] = "Input must be valid xml",
              },

            ["DataFromJson.SK"] =
              new Dictionary<int, string>
              {
                [25001] = "Json file path must be specified",
                [25002] = "File does not exist",
                [25003] = "File must be a valid json file",
                [25004] = "Input must be valid json",
                [25005] = "Root JsonPath is not valid",
                [25006] = "No nodes matching the root JsonPath were found",
                [25007] = "Error processing JsonPath query",
                [25008] = "Syntax error in pattern",
              },

            ["ExportToText.SK"] =
              new Dictionary<int, string>
              {
                [26001] = "The file name specified evaluated to an error value",
                [26002] = "The file name specified should not be empty",
                [26003] = "Invalid newlineType argument",
              },

            ["ExportToExcel.SK"] =
              new Dictionary<int, string>
              {
                [27001] = "The setup workbook is missing. The activity might not have been published correctly",
                [27002] = "The specified path is the path of a directory but a file path was expected",
                [27003] = "The file name specified evaluated to an error value",
                [27004] = "The file name specified should not be empty",
                [27005] = "Text in some cells exceeds Excel's limit of 32767 characters",
                [27006] = "Invalid combination of overwrite options",
                [27007] = "Could not create an Excel workbook at the specified path",
              },

            ["ExportToDatabase.SK"] =
              new Dictionary<int, string>
              {
                [28001] = "Invalid database type",
                [28002] = "Table name must be specified using SqlTable.SK function",
                [28003] = "Invalid table name",
                [28004] = "Invalid column information",
                [28005] = "Invalid operation",
                [28006] = "Invalid primary key",
                [28007] = "Invalid input columns",
                [28008] = "Invalid output columns",
                [28009] = "Key column names not specified",
                [28010] = "Invalid key columns",
                [28011] = "Invalid batch columns",
                [28012] = "Mismatch in number of report expressions",
                [28013] = "Invalid input range width",
                [28014] = "Batch columns not specified",
                [28015] = "Invalid batch range",
                [28016] = "Export to database exception",
                [28017] = "Export to database row errors",
                [28018] = "Export to database row duplicates",
                [28019] = "Invalid entries in input column(s)",
              },

            ["ExportToWord.SK"] =
              new Dictionary<int, string>
              {
                [29001] = "No repeat attribute found in template file.",
                [29003] = "Word template file not found.",
              },

            ["ExportToXml.SK"] =
              new Dictionary<int, string>
              {
                [30001] = "No repeat attribute found in template file.",
                [30003] = "XML template file not found.",
              },

            ["ExportToJson.SK"] =
              new Dictionary<int, string>
              {
              },

            ["ExportSheets.SK"] =
              new Dictionary<int, string>
              {
                [32001] = "No sheets were exported because the condition for exporting was not satisfied for any sheet.",
                [32002] = "More than one FormatAsTable functions applied to the same range",
                [32003] = "Sheet cannot be exported because it does not exist",
                [32004] = "Sheet cannot be renamed because specified name is not a valid sheet name",
                [32005] = "The ExportSheets formula should not be placed in a sheet being exported",
                [32006] = "All sheets should have unique names after renaming",
                [32007] = "Sheets can be exported only once",
                [32008] = "Sheet names must not depend on any other cells",
                [32009] = "Invalid color encountered",
                [32010] = "Text in some cells exceeds Excel's limit of 32767 characters",
                [32011] = "The file could not be created or opened. Password may be incorrect.",
              },

            ["SelectRows.SK"] =
              new Dictionary<int, string>
              {
                [33001] = "Sort order out of bounds",
                [33002] = "Sort order must be a number.",
                [33003] = "No rows meet the filter criteria.",
                [33004] = "Filter condition does not evaluate to TRUE or FALSE.",
              },

            ["PivotTable.SK"] =
              new Dictionary<int, string>
              {
                [34001] = "No rows meet the filter criteria of Pivot Table.",
                [34002] = "Filter condition of Pivot Table not evaluated to TRUE or FALSE.",
              },

            ["VLookup.SK"] =
              new Dictionary<int, string>
              {
                [35001] = "No match found",
                [35002] = "An error value was encountered in a key",
                [35003] = "Invalid form of Multi-Match condition",
                [35004] = "Match only once must be 0 or 1",
                [35005] = "Match condition is unsuitable for fast lookup",
              },

            ["VLookup2D.SK"] =
              new Dictionary<int, string>
              {
                [36001] = "Row header not found in 2D lookup table",
                [36002] = "Column header not found in 2D lookup table",
              },

            ["RemoveDuplicates.SK"] =
              new Dictionary<int, string>
              {
              },

            ["StackRows.SK"] =
              new Dictionary<int, string>
              {
              },

            ["StackColumns.SK"] =
              new Dictionary<int, string>
              {
              },

            ["ReshapeRows.SK"] =
              new Dictionary<int, string>
              {
                [40001] = "Invalid output arraysize",
                [40002] = "At least one of rows or columns must be specified",
              },

            ["ReshapeColumns.SK"] =
              new Dictionary<int, string>
              {
              },

            ["Combinations.SK"] =
              new Dictionary<int, string>
              {
              },

            ["GetAllFiles.SK"] =
              new Dictionary<int, string>
              {
                [43001] = "Error enumerating specified directory",
              },

            ["RegexMatch.SK"] =
              new Dictionary<int, string>
              {
              },

            ["RegexSearch.SK"] =
              new Dictionary<int, string>
              {
              },

            ["RegexSearchAll.SK"] =
              new Dictionary<int, string>
              {
              },

            ["RegexReplace.SK"] =
              new Dictionary<int, string>
              {
              },

            ["RegexSplit.SK"] =
              new Dictionary<int, string>
              {
              },

            ["JoinText.SK"] =
              new Dictionary<int, string>
              {
              },

            ["FillDown.SK"] =
              new Dictionary<int, string>
              {
              },

            ["FillRight.SK"] =
              new Dictionary<int, string>
              {
              },

            ["FillDownWhile.SK"] =
              new Dictionary<int, string>
              {
              },

            ["FillRightWhile.SK"] =
              new Dictionary<int, string>
              {
              },

            ["FillAcross.SK"] =
              new Dictionary<int, string>
              {
              },

            ["DefineFunction.SK"] =
              new Dictionary<int, string>
              {
                [55001] = "Function cannot be defined correctly because outer function directly references an input of an inner function. This is currently not supported reliably. It should be possible to fix this by tweaking the setup",
                [55002] = "Define functions input should not intersect with captured ExportSheets sheetnames argument first column",
                [55003] = "Define functions input should not have precedents",
              },

            ["RegionDown.SK"] =
              new Dictionary<int, string>
              {
              },

            ["RegionRight.SK"] =
              new Dictionary<int, string>
              {
              },

            ["RegionAcross.SK"] =
              new Dictionary<int, string>
              {
              },

            ["CountDown.SK"] =
              new Dictionary<int, string>
              {
              },

            ["CountRight.SK"] =
              new Dictionary<int, string>
              {
              },

            ["RangeDown.SK"] =
              new Dictionary<int, string>
              {
              },

            ["RangeRight.SK"] =
              new Dictionary<int, string>
              {
              },

            ["RangeAcross.SK"] =
              new Dictionary<int, string>
              {
              },

            ["OffsetDown.SK"] =
              new Dictionary<int, string>
              {
              },

            ["OffsetRight.SK"] =
              new Dictionary<int, string>
              {
              },

            ["DateValueEx.SK"] =
              new Dictionary<int, string>
              {
                [66001] = "Date text cannot be converted to date serial number.",
                [66002] = "1st argument (Date_Text) not specified.",
                [66003] = "2nd argument (Format_Text) not specified.",
                [66004] = "1st argument (Date_Text) is empty.",
              },

            ["DownloadFiles.SK"] =
              new Dictionary<int, string>
              {
                [67001] = "The number of paths must be same as the number of urls",
                [67002] = "File could not be downloaded",
              },

            ["FinalSeed.SK"] =
              new Dictionary<int, string>
              {
              },

            ["FormatAsTable.SK"] =
              new Dictionary<int, string>
              {
                [69001] = "Style must be specified",
                [69002] = "Target range must be specified",
                [69003] = "Target must be a single area range",
              },

            ["FormatBorders.SK"] =
              new Dictionary<int, string>
              {
                [70001] = "Source range must be specified",
                [70002] = "Source must be a single area range",
                [70003] = "Target range must be specified",
                [70004] = "Target must be a single area range",
                [70005] = "Source and Target must not intersect",
              },

            ["FormatCellContents.SK"] =
              new Dictionary<int, string>
              {
                [71001] = "Source range must be specified",
                [71002] = "Source must be a single area range",
                [71003] = "Target range must be specified",
                [71004] = "Target must be a single area range",
                [71005] = "Source and Target must not intersect",
                [71006] = "The conditions argument should be a single column matching the height of the target range OR a single row matching the width of the target range OR an array matching both the height and width of the target",
              },
             ["FixRef.SK"] =
              new Dictionary<int, string>
              {
              },

             ["Index.SK"] =
              new Dictionary<int, string>
              {
              },

             ["NEQ.SK"] =
              new Dictionary<int, string>
              {
              },

             ["And.SK"] =
              new Dictionary<int, string>
              {
              },

             ["Or.SK"] =
              new Dictionary<int, string>
              {
              },

             ["RandomCauchy.SK"] =
              new Dictionary<int, string>
              {
              },

             ["RandomFisherF.SK"] =
              new Dictionary<int, string>
              {
              },

             ["RandomLogNormal.SK"] =
              new Dictionary<int, string>
              {
              },

             ["RandomNormal.SK"] =
              new Dictionary<int, string>
              {
              },

             ["RandomUniform.SK"] =
              new Dictionary<int, string>
              {
              },

             ["RandomUniformBetween.SK"] =
              new Dictionary<int, string>
              {
              },

             ["RelativePath.SK"] =
              new Dictionary<int, string>
              {
              },

             ["RunCommand.SK"] =
              new Dictionary<int, string>
              {
              },

             ["SheetNames.SK"] =
              new Dictionary<int, string>
              {
                [85001] = "The file does not contain any worksheets",
                [85002] = "File corrupted or password protected",
                [85003] = "File could not be opened with the specified password",
              },

             ["URLEncode.SK"] =
              new Dictionary<int, string>
              {
                [86001] = "Parameter names and values must have the same number of entries",
                [86002] = "Second argument of UrlEncode.SK must have exactly 2 columns if third argument is not provided",
              },

             ["Validate.SK"] =
              new Dictionary<int, string>
              {
              },

             ["WriteArray.SK"] =
              new Dictionary<int, string>
              {
              },

             ["SqlTable.SK"] =
              new Dictionary<int, string>
              {
              },

             ["Report.SK"] =
              new Dictionary<int, string>
              {
              },

            ["RegionDown.SK"] =
              new Dictionary<int, string>
              {
              },

             ["Columns.SK"] =
              new Dictionary<int, string>
              {
              },

             ["Headers.SK"] =
              new Dictionary<int, string>
              {
              },

             ["ExcelBlock.SK"] =
              new Dictionary<int, string>
              {
              },

             ["ExcelFiles.SK"] =
              new Dictionary<int, string>
              {
              },

             ["MATCH"] =
              new Dictionary<int, string>
              {
                [96001] = "Lookup value for MATCH function not found in lookup array",
              },

             ["StartActivity.SK"] =
              new Dictionary<int, string>
              {
                [97001] = "StartActivity has not been implemented in the addin",
                [97002] = "Activity Unique Id must be specified",
                [97003] = "No value was specified for a required activity input",
                [97005] = "There is no activity with the specified unique id",
                [97006] = "Invalid inputs for activity",
                [97007] = "The number of inputs of the activity is smaller than the number of values provided",
                [97008] = "#NULL! value encountered in activity input",
                [97009] = "An error value was encountered in activity input",
                [97010] = "Activity input should not be a blank cell",
                [97011] = "Simultaneous runs are not allowed for activity",
                [97012] = "Activity version was changed before it could be queued",
                [97013] = "Activity could not be queued",
                [97014] = "Activity info could not be obtained",
              },

             ["SendEmail.SK"] =
              new Dictionary<int, string>
              {
                [98000] = "Unable to create MailMessage (smtp error)",
                [98001] = "SendEmail() has not been implemented in the addin",
                [98002] = "The 'From' address is not valid",
                [98003] = "The 'To' addresses are not valid",
                [98004] = "The Email body is not valid",
                [98005] = "The 'CC' addresses are not valid",
                [98006] = "The 'BCC' addresses are not valid",
                [98007] = "The email attachments are not valid",
                [98008] = "Email attachments must be specified using the EmailAttachments.SK function",
                [98009] = "From address must be specified",
                [98010] = "At least one address must be specified in to, cc or bcc",
                [98011] = "Subject must be specified",
                [98012] = "Body must be specified",
                [98013] = "File path must be valid",
                [98014] = "Config name must be valid",
                [98015] = "File path must not be empty",
                [98016] = "Failed to send mail",
                [98017] = "Specified SMTP configuration is invalid or missing",
                [98018] = "Message Header Names are invalid",
                [98019] = "Message Header Values are invalid",
                [98020] = "Message Header Names and Values should have equal number of elements",
                [98021] = "msgHeader Name/value should be a string",
              },

             ["StoreFile.SK"] =
              new Dictionary<int, string>
              {
                [99001] = "StoreFile has not been implemented in the addin",
                [99002] = "Store File path must be specified",
                [99003] = "Schema Name must be specified",
                [99004] = "Table Name must be specified",
                [99005] = "Invalid Store file path",
                [99006] = "Empty Store file path",
                [99007] = "Invalid Schema Name",
                [99008] = "Empty Schema Name",
                [99009] = "Invalid Table Name",
                [99010] = "Empty Table Name",
                [99011] = "File cannot be uploaded",
              },

             ["LoadFile.SK"] =
              new Dictionary<int, string>
              {
                [100001] = "LoadFile has not been implemented in the addin",
                [100002] = "File Id must be specified",
                [100003] = "Invalid file Id",
                [100004] = "Empty file Id",
              },

            ["SerialNumber.SK"] =
              new Dictionary<int, string>
              {
                [101001] = "Start Number must be specified",
                [101002] = "Number of rows must be specified",
                [101003] = "Start Number must be a number",
                [101004] = "Number of rows must be a number",
                [101005] = "Number of rows must not be negative",
              },

            ["MergeCellsInColumn.SK"] =
              new Dictionary<int, string>
              {
                [102001] = "Target column must be specified in the first argument",
                [102002] = "Target column must be a single column range",
                [102003] = "Target range must have only one column",
                [102004] = "Criteria range must have only one column",
                [102005] = "Target and criteria range must have the same number of rows",
              },

            ["ExtractZip.SK"] =
              new Dictionary<int, string>
              {
                [103001] = "Argument must be a single cell",
                [103002] = "Zip file path must be specified",
                [103003] = "Parent directory does not exist",
                [103004] = "File could not be found or may be corrupt",
                [103005] = "No password provided for encrypted file",
                [103006] = "Invalid password provided",
                [103007] = "The program 7-zip\\7za.exe must be placed in the Tools folder",
                [103008] = "The gzip file does not contain a filename",
              },

             ["DataFromEmail.SK"] =
              new Dictionary<int, string>
              {
                [104001] = "Second argument must be specified with EmailDetails.SK()",
                [104002] = "Email path should not be a blank cell",
                [104003] = "Email paths must have only one column",
                [104004] = "Email does not exist",
                [104005] = "Email could not be read",
              },

            ["EmailDetails.SK"] =
              new Dictionary<int, string>
              {
                [105001] = "Invalid argument",
                [105002] = "Unsupported argument to EmailDetails.SK",
                [105003] = "Arguments to EmailDetails.SK must not be repeated",
                [105004] = "EmailDetails.SK must have at least 1 argument",
              },

            ["EmailAttachments.SK"] =
              new Dictionary<int, string>
              {
                [106001] = "Attachment filepaths should be specified in the first argument",
                [106002] = "Attachment filepath should be a string",
                [106003] = "Attachment file does not exist",
                [106004] = "Attachment content type should be a string",
                [106005] = "Attachment name should be a string",
              },

            ["EmailBody.SK"] =
              new Dictionary<int, string>
              {
                [107001] = "Email template path is not valid",
                [107002] = "Email template path should not be empty",
                [107003] = "Email template path does not exist",
                [107004] = "No repeat attribute found in template file.",
                [107005] = "Email template path must be valid xhtml.",
              },

             ["DeleteRowsFromTable.SK"] =
              new Dictionary<int, string>
              {
                [108001] = "Invalid database type",
                [108002] = "Table name must be specified using SqlTable.SK function",
                [108003] = "Column information must be provided in a range",
                [108004] = "Column information range must have 2 rows for name and type",
                [108005] = "First row of column information range must be a text value representing a column name",
                [108006] = "Second row of column information range must be a text value representing a SQL column type",
                [108007] = "Output column names must refer to the columns specified in the column information range",
                [108008] = "Key column names must be specified",
                [108009] = "Key column names must refer to columns specified in the column information range",
                [108010] = "Invalid entries in input column(s)",
                [108011] = "Specified connection string name was not found in the config file",
              },

            ["EmailFile.SK"] =
              new Dictionary<int, string>
              {
                [109001] = "Email file path is not valid",
                [109002] = "Email file path should not be empty",
                [109003] = "Email file path does not exist",
              },

            ["DataFromDBF.SK"] =
              new Dictionary<int, string>
              {
                [110001] = "DBF file does not exist",
                [110002] = "Column name must not contain square bracket(s)",
                [110003] = "Either Microsoft.ACE.OLEDB or Microsoft.Jet.OLEDB provider must be installed.",
                [110004] = "File may not be a dbf file or may be corrupt",
                [110005] = "Spec range contains invalid column name(s)",
                [110006] = "Error reading DBF File",
              },

            ["ExportToDbf.SK"] =
              new Dictionary<int, string>
              {
                [111001] = "Microsoft.ACE.OleDb provider is not installed.",
                [111002] = "Type Mismatch",
                [111003] = "Cell content exceeds maximum character limit",
              },

            ["DataFromHtml.SK"] =
              new Dictionary<int, string>
              {
                [112001] = "Root selector is invalid",
                [112002] = "Column selectors are invalid",
                [112003] = "Queried elements are not of same type",
                [112004] = "The specified file does not exist",
                [112005] = "File doesn't contain tables satisfying the given constraints",
                [112006] = "DataFromHtml only supports file or direct html input. Urls are not supported",
                [112007] = "The input to DataFromHtml is not valid html",
              },

             ["GetCurrentUser.SK"] =
              new Dictionary<int, string>
              {
                [113001] = "GetCurrentUser.SK must have at least 1 argument",
                [113002] = "Invalid argument",
                [113003] = "Unsupported argument to GetCurrentUser.SK",
                [113004] = "Arguments to GetCurrentUser.SK must not be repeated",
                [113005] = "Error in fetching the user details",
              },

             ["HttpStart.SK"] =
              new Dictionary<int, string>
              {
                [114001] = "The client certificate provided in the configuration does not exist",
                [114002] = "Error accessing the client certificate provided in the configuration"
              },

             ["HttpRequest.SK"] =
              new Dictionary<int, string>
              {
                [115001] = "SessionId must be a number",
                [115002] = "SessionId must be valid",
                [115003] = "Invalid content/query",
                [115004] = "Header names and header values must have the same number of entries",
                [115005] = "Response names must have exactly one row",
                [115006] = "Request failed",
                [115007] = "Request succeeded but did not return any content",
                [115008] = "Request failed because session is either terminated or not started",
                [115009] = "Request timed out",
              },

             ["UrlEncodedParams.SK"] =
              new Dictionary<int, string>
              {
                [116001] = "Content names and values must have the same number of entries",
              },

             ["TemplateCells.SK"] =
              new Dictionary<int, string>
              {
                [117001] = "Missing arguments to TemplateCells.SK",
                [117002] = "Arguments to TemplateCells.SK should be cell references",
                [117003] = "TemplateCell should belong to either header range or footer range of specification range",
              },

             ["RepeatedRanges.SK"] =
              new Dictionary<int, string>
              {
                [118001] = "Missing arguments to RepeatedRanges.SK",
                [118002] = "RepeatedRanges.SK argument should be a range",
              },

             ["Anchor.SK"] =
              new Dictionary<int, string>
              {
                [119001] = "First argument to Anchor.SK should be range",
                [119002] = "First argument to Anchor.SK should be range",
              },

             ["StaticPath.SK"] =
              new Dictionary<int, string>
              {
                [120001] = "Folder path must be specified",
                [120002] = "Invalid folder name",
                [120003] = "Invalid relative path",
                [120004] = "StaticPath.SK does not work with unsaved workbooks.",
                [120005] = "Specified static folder does not exist.",
              },

             ["WaitForActivity.SK"] =
              new Dictionary<int, string>
              {
                [121001] = "WaitForActivity has not been implemented in the addin",
              },

             ["FtpUpload.SK"] =
              new Dictionary<int, string>
              {
                [122001] = "Connection name must be specified",
                [122002] = "Only one of destination paths and destination folder must be specified",
                [122003] = "Neither destination paths nor destination folder was specified",
                [122004] = "Source paths cannot have more than one column",
                [122005] = "Destination paths cannot have more than one column",
                [122006] = "Number of destination paths must match number of source paths",
                [122007] = "Destination folder must not be empty",
                [122008] = "Overwrite must be convertible to a boolean value",
                [122009] = "Source path should not be empty",
                [122010] = "Destination path should not be empty",
                [122011] = "Source file could not be opened",
                [122012] = "Destination file could not be created",
                [122013] = "Destination file already exists",
                [122014] = "File transfer was initiated but could not complete",
                [122015] = "Connection config not found in ftpConnections.config",
                [122016] = "Connection to the FTP server failed",
              },

             ["FtpDownload.SK"] =
              new Dictionary<int, string>
              {
                [123001] = "Connection name must be specified",
                [123002] = "Only one of destination paths and destination folder must be specified",
                [123004] = "Source paths cannot have more than one column",
                [123005] = "Destination paths cannot have more than one column",
                [123006] = "Number of destination paths must match number of source paths",
                [123007] = "Destination folder must not be empty",
                [123008] = "Overwrite must be convertible to a boolean value",
                [123009] = "Source path should not be empty",
                [123011] = "Source file could not be opened",
                [123012] = "Destination file could not be created",
                [123013] = "Destination file already exists",
                [123014] = "File transfer was initiated but could not complete",
                [123015] = "Connection config not found in ftpConnections.config",
                [123016] = "Connection to the FTP server failed",
              },

            ["FtpListDirectory.SK"] =
              new Dictionary<int, string>
              {
                [124001] = "Connection name must be specified",
                [124002] = "Connection config not found in ftpConnections.config",
                [124003] = "Directory name must be specified",
                [124004] = "Recursive must be convertible to a boolean value",
                [124005] = "Failed to enumerate contents of directory",
                [124006] = "At least one field must be reported. Supported fields are 'file name', 'full path', 'modification time', and 'file size'",
                [124007] = "Connection to the SFTP server failed",
              },

            ["ResolveFilePath.SK"] =
              new Dictionary<int, string>
              {
                [125001] = "Mode argument must be either read, write or readwrite",
              },

            ["CommandLine.SK"] =
              new Dictionary<int, string>
              {
                [126001] = "Supported values of parser are blank or .net",
                [126002] = "Tools folder not found",
              },

            ["TableToText.SK"] =
              new Dictionary<int, string>
              {
                [127001] = "Format should be specified",
                [127002] = "Unsupported Format. Only CST(Comma Separated Table) is supported currently.",
                [127003] = "Invalid column name.",
              },

            ["TextToTable.SK"] =
              new Dictionary<int, string>
              {
                [128001] = "Format should be specified",
                [128002] = "Unsupported Format. Only CST(Comma Separated Table) is supported currently.",
                [128003] = "Text Value should be provided to convert.",
                [128004] = "Invalid version.",
                [128005] = "Invalid column name.",
                [128006] = "Invalid Value provided to convert.",
              },

            ["MergeCellsInRow.SK"] =
              new Dictionary<int, string>
              {
                [129001] = "Target Row must be specified in the first argument",
                [129002] = "Target Row must be a single row range",
                [129003] = "Target range must have only one row",
                [129004] = "Target and criteria range must have the same number of rows and columns",
              },

            ["VALUE"] =
              new Dictionary<int, string>
              {
                [130001] = "Value cannot be converted to a number.",
              },

             ["ROUND"] =
              new Dictionary<int, string>
              {
                [131001] = "First argument cannot be converted to a number.",
                [131002] = "Second argument cannot be converted to a number.",
              },

             ["ROUNDDOWN"] =
              new Dictionary<int, string>
              {
                [132001] = "First argument cannot be converted to a number.",
                [132002] = "Second argument cannot be converted to a number.",
              },

             ["ROUNDUP"] =
              new Dictionary<int, string>
              {
                [133001] = "First argument cannot be converted to a number.",
                [133002] = "Second argument cannot be converted to a number.",
              },

            ["UsingTemplate.SK"] = 
              new Dictionary<int, string>
              {
                [134011] = "TemplateCell is moving out of its parent templateArea during calculation.",
                [134013] = "repeatAreas in a templateArea are ambiguous to determine order.",
                [134020] = "Conditional Format with target range does not match with any allowed blocks present in a template area.",
              },

            ["RepeatDown.SK"] =
              new Dictionary<int, string>
              {
              },

            ["HashText.SK"] =
              new Dictionary<int, string>
              {
                [136001] = "Invalid Hash Algorithm",
                [136002] = "Input format type not supported",
                [136003] = "Output format type not supported",
                [136004] = "Input is not Base64",
                [136005] = "Input is not Hex",
              },

             ["MultiPartFormData.SK"] =
              new Dictionary<int, string>
              {
                [137001] = "Content names, values and types must have the same number of entries",
              },

             ["HttpContent.SK"] =
              new Dictionary<int, string>
              {
              },

             ["Base64Decode.SK"] =
              new Dictionary<int, string>
              {
                [139001] = "The input is not encoded in base 64"
              },

             ["MarkdownToHtml.SK"] =
              new Dictionary<int, string>
              {
                [140001] = "Substitution names and values must have the same number of entries",
              },

             ["ExportToHtml.SK"] =
              new Dictionary<int, string>
              {
                [141001] = "ToFile argument to ExportToHtml.SK should be convertible to a boolean",
                [141002] = "ResultPath argument to ExportToHtml.SK will be ignored since ToFile is false",
                [141003] = "TemplatePath does not exist",
                [141004] = "Number of repeat tags must match number of repeat ranges",
                [141005] = "File could not be saved",
              },

             ["QueueActivity.SK"] =
              new Dictionary<int, string>
              {
                [142001] = "QueueActivity has not been implemented in the addin",
                [142002] = "Activity Unique Id must be specified",
                [142003] = "No value was specified for a required activity input",
                [142004] = "Condition must be specified as success, failure, or always",
                [142005] = "There is no activity with the specified unique id",
                [142006] = "Invalid inputs for activity",
                [142007] = "The number of inputs of the activity is smaller than the number of values provided",
                [142008] = "#NULL! value encountered in activity input",
                [142009] = "An error value was encountered in activity input",
                [142010] = "Activity input should not be a blank cell",
                [142011] = "Simultaneous runs are not allowed for activity",
                [142012] = "Activity version was changed before it could be queued",
                [142013] = "Activity could not be queued",
                [142014] = "Activity info could not be obtained",
              },
           
             ["WaitForInput.SK"] =
              new Dictionary<int, string>
              {
                [143001] = "Message must be provided",
                [143002] = "Key must be provided",
                [143003] = "Timeout must be provided",
                [143004] = "Input Type must be provided",
                [143005] = "Input type must be text or password"
              },

             ["DataFromPDF.SK"] =
              new Dictionary<int, string>
              {
                [144001] = "File path is not valid",
                [144002] = "File path should not be empty",
                [144003] = "File path does not exist",
                [144004] = "Config folder path is not valid",
                [144005] = "Config folder path should not be empty",
                [144006] = "Password is not valid",
                [144007] = "File path must have only one column",
                [144008] = "Password must have only one column",
                [144009] = "File path and password must have the same number of rows",
                [144010] = "Error in reading the file",
              },
             ["UniqueIdentifier.SK"] =
              new Dictionary<int, string>
              {
                [145001] = "Invalid GUID format. Valid formats are 'N', 'D', 'B', 'P' and 'X'.",
                [145002] = "Second argument to UniqueIdentifier must be a non negative integer",
              },

             ["GetADUserInfo.SK"] =
              new Dictionary<int, string>
              {
                [146001] = "GetADUserInfo.SK must have at least 3 arguments",
                [146002] = "Invalid Identifier Type. Valid Identifier Types are 'SamAccountName', 'Name', 'UserPrincipalName', 'DistinguishedName', 'Sid' and 'Guid'.",
                [146003] = "Invalid argument",
                [146004] = "Unsupported argument to GetADUserInfo.SK",
                [146005] = "Arguments to GetADUserInfo.SK must not be repeated",
                [146006] = "Could not connect to AD",
                [146007] = "AD Credentials are invalid",
                [146008] = "AD config settings not found",
              },

            ["CreateDocumentLink.SK"] =
              new Dictionary<int, string>
              {
                [147001] = "Document link type must be File or Folder.",
                [147002] = "Static folder must be configured in staticFolders.config.",
                [147003] = "Failed to create a link.",
                [147004] = "CreateDocumentLink.SK has not been implemented in the addin.",
                [147005] = "Url missing in configuration table."
              },

            ["GrantRight.SK"] =
              new Dictionary<int, string>
              {
                [148001] = "Failed to grant rights.",
                [148002] = "GrantRight.SK has not been implemented in the addin.",
                [148003] = "UserId must be a number.",
              },

            ["Evaluate.SK"] =
              new Dictionary<int, string>
              {
                [149001] = "The formula specified is invalid",
                [149002] = "Name cannot be an array",
                [149003] = "Formula cannot contain references",
                [149004] = "Argument must be provided"
              },

             ["AmountToWords.SK"] =
              new Dictionary<int, string>
              {
                [150001] = "Amount must be a number",
                [150002] = "Amount must be specified",
                [150003] = "The amount is too big to be precise",
                [150004] = "Format options are not correctly specified",
                [150005] = "Amount should not be negative",
              }
        };

        /// <summary>
        /// Flattens every inner table into one code-to-message dictionary. SelectMany yields each
        /// KeyValuePair of each block. Distinct drops pairs equal in both code and text, and
        /// ToDictionary keys the rest by code. If one code appeared with two different texts,
        /// ToDictionary would throw ArgumentException, surfacing as TypeInitializationException on
        /// first use of the class. Codes stay unique because every code in a block shares code /
        /// 1000 (21001 to 21016 all give 21), and no two blocks share that value. Static fields
        /// initialize in textual order; placed above ByFunction, this would read null.
        /// </summary>
        public static Dictionary<int, string> ByCode =
            ByFunction.Values.SelectMany(p => p).Distinct().ToDictionary(p => p.Key, p => p.Value);

        /// <summary>
        /// Translates a negated StartActivity.SK code into the negated QueueActivity.SK code whose
        /// message text is identical. The labels are negative while table keys are positive, so
        /// callers pass codes in signed form. For each mapped case the result equals the input
        /// minus 45000: -97009 - 45000 = -142009, and both 97009 and 142009 read "An error value
        /// was encountered in activity input". Any other input, including a positive 97009, takes
        /// the default branch. The parameter doubles as the result variable; since int is passed by
        /// value, the caller's variable is unchanged.
        /// </summary>
        public static int MapStartActivityCodeToQueueActivityCode(int errorCode)
        {
            // Each label is an exact integer constant, so matching is a plain equality test with
            // no ranges. Eleven labels cover -97003 and -97005 through -97014. StartActivity.SK
            // also lists 97001 and 97002; they have no label and reach the default. 97004 is not a
            // code in either table. On the target side, 142001, 142002 and 142004 are never
            // produced here. A code of the QueueActivity.SK block can therefore only come from
            // elsewhere, or from this method for the eleven mapped values.
            switch (errorCode)
            {
                // -97003 becomes -142003. Both codes read "No value was specified for a required
                // activity input", so the message found after mapping is word for word the one for
                // the StartActivity.SK code; only the block it belongs to changes.
                case -97003:
                    // Worked: -97003 - 45000 = -142003. The last three digits, 003, carry over
                    // unchanged. The same offset of 45000 holds for every label below because both
                    // blocks number their shared messages with matching suffixes.
                    errorCode = -142003;
                    // C# forbids falling through from one non-empty case into the next, so every
                    // assignment ends with break. Removing one is a compile error, not a silent
                    // slide into the following mapping.
                    break;
                // -97005 becomes -142005, both "There is no activity with the specified unique
                // id". No label exists for -97004, matching the gap between 97003 and 97005 in
                // StartActivity.SK's own numbering. -97004 would therefore take the default.
                case -97005:
                    errorCode = -142005;
                    break;
                // -97006 becomes -142006, both "Invalid inputs for activity". From here to -97014
                // the labels run without gaps, one per remaining StartActivity.SK code.
                case -97006:
                    errorCode = -142006;
                    break;
                // -97007 becomes -142007. Both texts say the activity has fewer inputs than the
                // number of values provided.
                case -97007:
                    errorCode = -142007;
                    break;
                // -97008 becomes -142008, both "#NULL! value encountered in activity input". This
                // is kept separate from the next label, which covers other error values in an
                // input, so the two conditions stay distinguishable after mapping.
                case -97008:
                    errorCode = -142008;
                    break;
                // -97009 becomes -142009, both "An error value was encountered in activity input".
                // Worked: ByCode[142009] after flipping the sign returns the same text as
                // ByCode[97009].
                case -97009:
                    errorCode = -142009;
                    break;
                // -97010 becomes -142010. Both say an activity input should not be a blank cell.
                case -97010:
                    errorCode = -142010;
                    break;
                // -97011 becomes -142011. Both say simultaneous runs are not allowed for the
                // activity.
                case -97011:
                    errorCode = -142011;
                    break;
                // -97012 becomes -142012. Both say the activity version changed before it could be
                // queued, even though the source block is StartActivity.SK.
                case -97012:
                    errorCode = -142012;
                    break;
                // -97013 becomes -142013, both "Activity could not be queued".
                case -97013:
                    errorCode = -142013;
                    break;
                // -97014 becomes -142014, both "Activity info could not be obtained". This is the
                // highest label, so -97015 or any larger StartActivity-style number falls to the
                // default.
                case -97014:
                    errorCode = -142014;
                    break;
                // Every value without a label lands here. That includes -97001 and -97002, any
                // positive code such as 97003, codes of other functions such as -21003, and values
                // already in QueueActivity.SK form such as -142003, which are not passed through
                // unchanged.
                default:
                    // Neither ByFunction nor ByCode holds 999999 as a key, so flipping the sign of
                    // this result and indexing ByCode throws KeyNotFoundException. Code that looks
                    // up a message after calling this method has to handle this value separately,
                    // for example with TryGetValue.
                    errorCode = -999999;
                    break;
            }
            // The result is always one of the eleven -142xxx values above or -999999. With the
            // sign flipped, each mapped value is a key in ByCode; for example, ByCode[142013]
            // gives "Activity could not be queued".
            return errorCode;
        }
    }
}
