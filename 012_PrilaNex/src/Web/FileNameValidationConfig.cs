/*
 * File-name validation settings: a switch for checking extensions and a case-insensitive
 * allowed-name regex, which stays null until SetAllowedFileNameRegex runs.
 */
using PrilaNex.Utils;
using System.Text.RegularExpressions;

namespace PrilaNex.Web
{
    public class FileNameValidationConfig
    {
        public bool ValidateFileExtensions { get; set; }

        public void SetAllowedFileNameRegex(string regex)
        {
            AllowedFileNameRegex = Utilities.CreateFullCaseInsensitiveRegex(regex, @"^\w[-+.&)('#\w\s]*$");
        }

        public Regex AllowedFileNameRegex { get; private set; }
    }
}
