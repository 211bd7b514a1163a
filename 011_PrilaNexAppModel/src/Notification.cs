/*
 * Holds notification records for run log entries and parses structured messages, which are text
 * with backtick-delimited parameters of up to three parts: name, value and type. The
 * StructuredMessage constructor splits a message into text segments, parameter placeholders and
 * per-line counts. Format walks those lists in order to rebuild the text in a chosen style. Any
 * parse error leaves the whole message as one literal segment. StructuredMessageParameter
 * re-encodes a parameter with doubled backticks and can strip folders from file path values.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text;

namespace PrilaNex.AppModel
{
    public class Notification
    {
        public long ActivityRunId { get; set; }
        public long LogEntryId { get; set; }
        public int Category { get; set; }
        public int StatusCode { get; set; }
        public string Message { get; set; }
        public double Time { get; set; }
        public long ActivityId { get; set; }
        public string ActivityName { get; set; }
        public long? ActivityLinkId { get; set; }
        public bool Dismissed { get; set; }
    }

    public class StructuredMessage
    {
        /// <summary>
        /// Holds the text pieces in order; a null entry marks where the next item from parameters
        /// goes. After a successful parse the number of nulls equals the number of parameters.
        /// </summary>
        List<string> segments = new List<string>();
        List<StructuredMessageParameter> parameters = new List<StructuredMessageParameter>();
        /// <summary>
        /// Holds one count per line of how many segments entries that line takes. It starts as a
        /// single line with zero, and each line break appends a new zero.
        /// </summary>
        List<int> segmentsCounts = new List<int>() { 0 };

        /// <summary>
        /// Walks the message once and reads one position past the end as '\0', so the last text
        /// gets flushed. delimiterIdx is -1 outside backticks and otherwise the index of the
        /// opening one. For example, "Saved `file`:`/data/a.txt`:`filepath`" yields segments
        /// ["Saved ", null], counts [2] and one parameter: name file, value /data/a.txt, type
        /// filepath.
        /// </summary>
        public StructuredMessage(string message)
        {
            int delimiterIdx = -1;
            string parName = null, parValue = null, parType = null;
            StringBuilder segment = new StringBuilder();
            for (int i = 0; i <= message.Length; i++)
            {
                char ch = i < message.Length ? message[i] : '\0';
                if (delimiterIdx < 0)
                {
                    if (ch == '`')
                    { // delimiter
                        delimiterIdx = i;
                    }
                    else if (parName != null)
                    { // error -- a segment started after par delimiter
                        DecodeError(message);
                        return;
                    }
                    else if (ch == '\0')
                    {// eol \0
                        FlushSegment(message, ref segment, ref parName, ref parValue, ref parType);
                    }
                    else if (ch == '\r')
                    {// eol of CR1x CR2x
                        if ((i + 1 < message.Length ? message[i + 1] : 0) != '\n')
                        {
                            FlushSegment(message, ref segment, ref parName, ref parValue, ref parType);
                            segmentsCounts.Add(0);
                        }
                    }
                    else if (ch == '\n')
                    {// eol LF0a
                        FlushSegment(message, ref segment, ref parName, ref parValue, ref parType);
                        segmentsCounts.Add(0);
                    }
                    else
                    {// proceed with segment
                        segment.Append(ch);
                    }
                }
                else if (ch == '`')
                { // 2nd delimiter
                    if (delimiterIdx == i - 1 && parName == null)
                    { // escaped delimiter - should use `` to mean `
                        segment.Append(ch);
                        delimiterIdx = -1;
                    }
                    else
                    {
                        char next = i + 1 < message.Length ? message[i + 1] : '\0';
                        // Inside a value or type, a doubled backtick adds one literal backtick and
                        // skips the second one. Inside a name it is rejected, so parameter names
                        // cannot contain backticks.
                        if (next == '`')
                        { // escaped delimiter inside paramter
                            if (parName == null)
                            {
                                DecodeError(message);
                                return;
                            }
                            segment.Append('`');
                            i++;
                        }
                        else if (parValue != null)
                        { // we have type
                            parType = segment.ToString();
                            segment.Clear();
                            AddParameter(message, ref segment, ref parName, ref parValue, ref parType);
                            delimiterIdx = -1;
                        }
                        else if (next == ':')
                        {
                            if (parName == null)
                            {
                                segments.Add(null);
                                parName = segment.ToString();
                                segment.Clear();
                                IncrementSegmentsCount(message, ref parName, ref parValue, ref parType);
                            }
                            else if (parValue == null)
                            {
                                parValue = segment.ToString();
                                segment.Clear();
                            }
                            i++; // skip over ':'
                            delimiterIdx = -1; // back to start of message
                        }
                        else
                        {
                            if (parName == null)
                            { // there was no :name
                                segments.Add(null);
                                parName = segment.ToString();
                                segment.Clear();
                                IncrementSegmentsCount(message, ref parName, ref parValue, ref parType);
                                AddParameter(message, ref segment, ref parName, ref parValue, ref parType);
                            }
                            else
                            { // we have parName and parValue
                                parValue = segment.ToString();
                                segment.Clear();
                                AddParameter(message, ref segment, ref parName, ref parValue, ref parType);
                            }
                            delimiterIdx = -1; // back to start in orginal message
                        }
                    }
                }
                else
                { // any other character inside delimiterss
                    // Reaching the end while still inside backticks means an unclosed range, which
                    // fails the parse.
                    if (ch == '\0')
                    {
                        DecodeError(message);
                        return;
                    }
                    else
                    {
                        // Pending text is flushed at the first character inside the backticks, not
                        // at the opening backtick, because a doubled backtick must still append to
                        // the current text.
                        if (parName == null && delimiterIdx == i - 1)
                        { // just started range '`c...'
                            FlushSegment(message, ref segment, ref parName, ref parValue, ref parType);
                        }
                        segment.Append(ch);
                    }
                }
            }
        }


        public ReadOnlyCollection<StructuredMessageParameter> Parameters => parameters.AsReadOnly();

        /// <summary>
        /// Builds a file parameter in the encoded form the constructor reads back: name file, the
        /// path with backticks doubled, and type filepath.
        /// </summary>
        public static string FilePath(string path) => "`file`:`" + path.Replace("`", "``") + "`:`filepath`";
        /// <summary>
        /// The parameter name is prompt: followed by the expiry as an OLE Automation date in
        /// invariant culture, so its ':' sits inside the name range. The escaped key follows as the
        /// value and the input type as the third part.
        /// </summary>
        public static string Prompt(string key, string inputType, DateTime expiry) => "`prompt:" + expiry.ToOADate().ToString(CultureInfo.InvariantCulture) + "`:`" + key.Replace("`", "``") + "`:`" + inputType + "`";

        /// <summary>
        /// Rebuilds the text line by line: segmentsCounts gives how many entries each line takes,
        /// and each null entry consumes the next parameter. Lines are joined with AppendLine, so
        /// the original break characters become Environment.NewLine. Server drops folders from file
        /// paths, Desktop writes Name: Value (nothing after the colon when the value is missing),
        /// and any other format re-encodes the parameter.
        /// </summary>
        public string Format(StructuredMessageFormat format)
        {
            StringBuilder sb = new StringBuilder();
            int segmentIndex = 0, parameterIndex = 0;
            for (int i = 0; i < segmentsCounts.Count; i++)
            {
                if (i != 0) sb.AppendLine();
                int count = segmentsCounts[i];
                for (int lineEnd = segmentIndex + count; segmentIndex < lineEnd; segmentIndex++)
                {
                    string segment = segments[segmentIndex];
                    if (segment != null)
                    {
                        sb.Append(segment);
                    }
                    else
                    {
                        var parameter = parameters[parameterIndex];
                        if (format == StructuredMessageFormat.Server)
                        {
                            sb.Append(parameter.DropFoldersFromFilePaths());
                        }
                        else if (format == StructuredMessageFormat.Desktop) // many separate parameters
                        {
                            sb.Append(parameter.Name + ": " + parameter.Value);
                        }
                        else
                        {
                            sb.Append(parameter.ToString());
                        }
                        parameterIndex++;
                    }
                }
            }
            return sb.ToString();
        }

        private void FlushSegment(string message, ref StringBuilder segment, ref string parName, ref string parValue, ref string parType)
        {
            // Empty text is not recorded as a segment and does not raise the line's count.
            if (segment.Length == 0) return;
            segments.Add(segment.ToString());
            segment.Clear();
            IncrementSegmentsCount(message, ref parName, ref parValue, ref parType);
        }

        /// <summary>
        /// Stores the collected parts and resets them to null, which tells the constructor that no
        /// parameter is in progress.
        /// </summary>
        private void AddParameter(string message, ref StringBuilder segment, ref string parName, ref string parValue, ref string parType)
        {
            var parameter = new StructuredMessageParameter { Name = parName, Value = parValue, ValueType = parType };
            parName = parValue = parType = null;
            parameters.Add(parameter);
        }

        private void IncrementSegmentsCount(string message, ref string parName, ref string parValue, ref string parType)
        {
            segmentsCounts[segmentsCounts.Count - 1] = segmentsCounts[segmentsCounts.Count - 1] + 1;
        }

        /// <summary>
        /// Falls back to the raw message as a single segment on one line with no parameters, so
        /// Format returns the message text unchanged.
        /// </summary>
        private void DecodeError(string message)
        {
            segments.Clear();
            parameters.Clear();
            segmentsCounts.Clear();
            segments.Add(message);
            segmentsCounts.Add(1);
        }
    }

    public class StructuredMessageParameter
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public string ValueType { get; set; }

        /// <summary>
        /// Produces the encoded form the parser reads. It writes only the name when Value is null
        /// (any type is then dropped), name and value when ValueType is null, and all three
        /// otherwise. Value and type have their backticks doubled; the name is written as is.
        /// </summary>
        public override string ToString()
        {
            if (Value == null)
            {
                return "`" + Name + "`";
            }
            else if (ValueType == null)
            {
                return "`" + Name + "`:`" + Escape(Value) + "`";
            }
            else
            {
                return "`" + Name + "`:`" + Escape(Value) + "`:`" + Escape(ValueType) + "`";
            }
        }

        private static string Escape(string value)
        {
            return value.Replace("`", "``");
        }

        /// <summary>
        /// When ValueType matches filepath by StringUtils.EqualsI, writes the name and only the
        /// last path part and leaves out the type, so /data/a.txt gives `file`:`a.txt`. Other
        /// parameters fall back to ToString.
        /// </summary>
        public string DropFoldersFromFilePaths()
        {
            if (StringUtils.EqualsI(ValueType, "filepath"))
            {
                return "`" + Name + "`:`" + Escape(System.IO.Path.GetFileName(Value)) + "`";
            }
            return ToString();
        }
    }
}
