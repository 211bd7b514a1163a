/*
 * Adds small conversions used across the model: whether a run status is still pending, mapping
 * procedure value types to cell usages, short names for storage locations, and reordering hex GUID
 * text into a .NET Guid. Each switch throws NotImplementedException for any value it does not
 * list.
 */
using System;

namespace PrilaNex.AppModel
{
    public static class Extensions
    {
        /// <summary>
        /// Pending means one of four statuses: PickedUp, Queued, QueuedInSeq or Started. Every
        /// other status gives false.
        /// </summary>
        public static bool IsPending(this ActivityRunStatus runStatus)
        {
            return runStatus == ActivityRunStatus.PickedUp ||
                    runStatus == ActivityRunStatus.Queued ||
                    runStatus == ActivityRunStatus.QueuedInSeq ||
                    runStatus == ActivityRunStatus.Started;
        }

        /// <summary>
        /// Number, Integer and BigInteger all map to CellValueUsage.Number, so the integer
        /// distinction is lost in the result.
        /// </summary>
        public static CellValueUsage ToUsage(this ProcValueType type)
        {
            switch (type)
            {
                case ProcValueType.Text:
                    return CellValueUsage.Text;

                case ProcValueType.Number:
                case ProcValueType.Integer:
                case ProcValueType.BigInteger:
                    return CellValueUsage.Number;

                case ProcValueType.Boolean:
                    return CellValueUsage.Boolean;

                case ProcValueType.ExcelDate:
                    return CellValueUsage.Date;

                case ProcValueType.FilePath:
                    return CellValueUsage.FilePath;

                case ProcValueType.ExcelTime:
                    return CellValueUsage.Time;

                default:
                    throw new NotImplementedException();
            }
        }

        public static string ToShortName(this FileStorageLocation location)
        {
            switch (location)
            {
                case FileStorageLocation.Database:
                    return "";

                case FileStorageLocation.AmazonS3:
                    return "s3";

                case FileStorageLocation.AzureBlob:
                    return "azureblob";

                case FileStorageLocation.FileSystem:
                    return "fs";

                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Null or empty text gives Guid.Empty. Otherwise the two-character pairs in each of the
        /// first three groups are reversed and the rest is kept in order. For example,
        /// 00112233445566778899AABBCCDDEEFF becomes {33221100-5544-7766-8899-AABBCCDDEEFF}. Text
        /// shorter than 20 characters makes Substring throw, and text that Guid.Parse rejects
        /// throws FormatException.
        /// </summary>
        public static Guid OracleToDotNetGuid(string oracleGuidString)
        {
            if (String.IsNullOrEmpty(oracleGuidString))
            {
                return Guid.Empty;
            }

            return Guid.Parse("{" +
                oracleGuidString.Substring(6, 2) +
                oracleGuidString.Substring(4, 2) +
                oracleGuidString.Substring(2, 2) +
                oracleGuidString.Substring(0, 2) + "-" +
                oracleGuidString.Substring(10, 2) +
                oracleGuidString.Substring(8, 2) + "-" +
                oracleGuidString.Substring(14, 2) +
                oracleGuidString.Substring(12, 2) + "-" +
                oracleGuidString.Substring(16, 4) + "-" +
                oracleGuidString.Substring(20) + "}");
        }
    }
}
