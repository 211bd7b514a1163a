/*
 * Holds the name, full name, kind, last write time and length of one listed entry. Directory and
 * regular-file kinds are two separate public fields.
 */
using System;

namespace PrilaNex.AppModel
{
    /// <summary>
    /// Simplified FileInfo structure for FtpClient
    /// </summary>
    public class FtpFileInfo
    {
        public string Name { get; set; }
        public string FullName { get; set; }
        public bool IsDirectory;
        public bool IsRegularFile;
        public DateTime LastWriteTime { get; set; }
        public long Length { get; set; }
    }
}
