/*
 * Classifies path strings as a rooted file-system path, an absolute URI or a RelativePath.SK
 * formula. It also rewrites an absolute path relative to a folder and maps file-read exceptions to
 * messages for the user. The methods are independent and share no state.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;

namespace PrilaNex.net
{
    static class PathHelper
    {
        /// <summary>
        /// Returns true only for a non-null rooted path; any exception thrown by Path.IsPathRooted
        /// is swallowed and reported as false.
        /// </summary>
        public static bool IsFileSystemPath(string path)
        {
            if (path == null)
            {
                return false;
            }
            try
            {
                return Path.IsPathRooted(path);
            }
            catch
            {
                return false;
            }
        }

        public static bool IsRelativePath(string formula)
        {
            // Matches the whole formula, e.g. =RelativePath.SK( "data.csv" ), with optional
            // whitespace around the parenthesised argument; the quoted text must be non-empty and
            // contain no quote.
            return Regex.IsMatch(formula, "^=\\s*RelativePath\\.SK\\(\\s*\"[^\"]+\"\\s*\\)$");
        }

        public static bool IsUri(string path)
        {
            if (path == null)
            {
                return false;
            }
            Uri uriResult;
            return Uri.TryCreate(path, UriKind.Absolute, out uriResult);
        }

        /// <summary>
        /// Splits both strings on the platform separator and counts the leading segments they
        /// share, compared case-insensitively. Worked example: path C:\a\b\c.txt with folder
        /// C:\a\d\ shares two segments, so one "..\" is emitted for d, followed by b\c.txt, giving
        /// ..\b\c.txt.
        /// </summary>
        public static string RelativePath(this string path, string folder)
        {
            string[] folderParts = folder.TrimEnd(Path.DirectorySeparatorChar).Split(Path.DirectorySeparatorChar);
            string[] pathParts = path.Split(Path.DirectorySeparatorChar);
            int level = 0;
            for (; level < Math.Min(folderParts.Length, pathParts.Length); level++)
            {
                if (!string.Equals(folderParts[level], pathParts[level], StringComparison.InvariantCultureIgnoreCase))
                {
                    break;
                }
            }
            var sb = new StringBuilder();
            var pathLevel = level;
            for (; level < folderParts.Length; level++)
            {
                // One "..\" per remaining folder segment; a trailing separator on folder is trimmed
                // beforehand, so it adds no extra "..\".
                sb.Append("..\\");
            }
            for (; pathLevel < pathParts.Length; pathLevel++)
            {
                sb.Append(pathParts[pathLevel]);
                if (pathLevel < pathParts.Length - 1)
                {
                    sb.Append("\\");
                }
            }
            return sb.ToString();
        }

        public static string GetFileReadExceptionMessage(this Exception ex)
        {
            // The order of checks matters: FileNotFoundException derives from IOException, so
            // testing IOException first would hide the missing-file message.
            if (ex is FileNotFoundException)
            {
                return "Specified file does not exist";
            }
            if (ex is UnauthorizedAccessException)
            {
                return "You do not have permissions to read the specified file";
            }
            if (ex is IOException)
            {
                return "The specified file cannot be read because it is already open. Please close and try again";
            }

            return ex.Message;
        }

    }
}
