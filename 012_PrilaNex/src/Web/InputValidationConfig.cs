/*
 * Detects script tags and inline event-handler attributes in user text, using a case-insensitive
 * regex built from a configured pattern and a built-in one; the regex must be set before detection
 * runs.
 */
using PrilaNex.Utils;
using System.Text.RegularExpressions;

namespace PrilaNex.Web
{
    public class InputValidationConfig
    {
        public void SetMaliciousInputRegex(string regex)
        {
            MaliciousInputRegex = Utilities.CreateCaseInsensitiveRegex(regex, @"<\s*script\W|\Won[a-z]+\s*=");
        }

        public Regex MaliciousInputRegex { get; private set; }

        public bool DetectMaliciousInputs(params string[] inputTexts)
        {
            if (inputTexts == null)
                return false;

            // Returns true on the first non-blank match; a null array, blank entries or no match
            // give false.
            foreach (var inputText in inputTexts)
                if (!string.IsNullOrWhiteSpace(inputText) && MaliciousInputRegex.IsMatch(inputText))
                    return true;

            return false;
        }
    }
}
