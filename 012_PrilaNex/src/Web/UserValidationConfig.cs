using PrilaNex.Utils;
using System.Text.RegularExpressions;

namespace PrilaNex.Web
{
    /// <summary>
    /// Allowed forms of user names, names and emails (appSettings Allowed*Regex, each with a
    /// built-in fallback) and how many earlier passwords a new one may not repeat.
    /// </summary>
    public class UserValidationConfig
    {
        public void SetAllowedLocalUserNameRegex(string regex)
        {
            AllowedLocalUserNameRegex = Utilities.CreateFullCaseInsensitiveRegex(regex, @"^[a-z0-9][-a-z0-9_.@]{0,255}$");
        }

        public void SetAllowedADUserNameRegex(string regex)
        {
            AllowedADUserNameRegex = Utilities.CreateFullCaseInsensitiveRegex(regex, @"^[a-z0-9][-a-z0-9_.@\\]{0,255}$");
        }

        public void SetAllowedNameRegex(string regex)
        {
            AllowedNameRegex = Utilities.CreateFullCaseInsensitiveRegex(regex, @"^[\w][-\w\s.']{0,127}$|^$");
        }

        public void SetAllowedEmailRegex(string regex)
        {
            AllowedEmailRegex = Utilities.CreateFullCaseInsensitiveRegex(regex, @"^[^@\s]+@[^@\s]+$|^$");
        }

        public Regex AllowedLocalUserNameRegex { get; private set; }
        public Regex AllowedADUserNameRegex { get; private set; }
        public Regex AllowedNameRegex { get; private set; }
        public Regex AllowedEmailRegex { get; private set; }

        public int PreviousPasswords { get; set; }
    }
}
