/*
 * Loads JSON from a file or from inline text, selects row nodes with a JsonPath start path, and
 * writes the matches into a two-dimensional ExpressionValue result. It also extracts mail fields
 * and attachments from message files into a result table. For JSON, QueryJsonFile builds one row
 * list per selected node through ProcessRowJson, which applies each header pattern and converts
 * the matches through ProcessTokenJson and JsonTokenToObject. It then measures how wide each
 * column must be, picks a layout, writes the cells, and fills the remaining gaps with header
 * defaults or NotApplicable. For mail, GetDataFromEmail maps the requested field names to output
 * columns and reads each file through GetEmailDetails. It then writes one row per attachment,
 * while the two GetAllAttachments overloads recurse through embedded messages and save the leaf
 * attachments into fresh GUID folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PrilaNex.AppModel;
using MsgReader.Outlook;
using MsgReader.Mime;
using System.Net.Mail;
using AngleSharp.Html.Parser;

namespace PrilaNex.net
{
    static partial class DataFunctions
    {
        /// <summary>
        /// Returns the ErrorCode produced by Execute, and sets isFile to 1 when fileLocation parsed
        /// as an absolute URI, even if loading failed after that point. When columnHeaders is
        /// present, row 0 holds one JsonPath pattern per column and, when the array has three rows,
        /// row 2 holds the default value for each column. excludeHeaders is used as 0 or 1:
        /// titleRows = 1 - excludeHeaders, so 0 adds a title row and 1 omits it.
        /// </summary>
        public static ErrorCode QueryJsonFile ( IntPtr argsPtr
                                              , string fileLocation //path to file is before deserialising
                                              , out int isFile ///returns bool
                                              , string startNodePath 
                                              , IntPtr columnHeadersPtr  /// header list may not be present
                                              , int excludeHeaders
                                              , IntPtr resultPtr
                                              , out IntPtr errorMsgPtr
                                              , out int errorMsgLength
                                              , out int statusCode
                                              )
        {

            // An out parameter cannot be used inside a lambda, so the branch taken is kept in this
            // local and copied into isFile after Execute returns.
            bool file = false;
            var error = Execute ( out errorMsgPtr, out errorMsgLength, out statusCode, () =>
            {
                int numberOfResultRows = 0; // rows * columns
                int totalNumberOfResultColumns = 0; // number of headings
                // Replaced in the general and dictionary branches by one entry per output column.
                // In the general branch each entry holds the source header index as a double,
                // which the final fill step uses to look up that column's default value.
                object[,] columnSelection = { { 0.0 } };

                // A null array is treated throughout as no header list. In that case
                // ProcessRowJson keeps each row's raw JToken unconverted.
                var columnHeaders = new ExpressionValue ( columnHeadersPtr ).GetStringArray ();
                var resultList = new List<List<Object>> ();
                // Receives one path per ProcessRowJson call, in the same order as resultList.
                // rowPaths[j] is therefore the path of row j, which the dictionary branch strips
                // from property paths.
                var rowPaths = new List<string>();

                startNodePath = startNodePath.Trim ();
                // Check for array syntax, i.e. {something}.
                bool isArray = false;   
                // Example: "{$.items}" sets isArray and leaves "$.items". The braces stop a single
                // matched array from being split into rows, and they keep the scalar layouts from
                // being chosen.
                if ( startNodePath.StartsWith ( "{" ) && startNodePath.EndsWith ( "}" ) )
                {
                    isArray = true;
                    startNodePath = startNodePath.Substring ( 1, startNodePath.Length - 2 );
                }

                JToken root = null;

                if ( String.IsNullOrEmpty ( fileLocation ) )
                    throw new FunctionStatusException ( 25001, "Json file path must be specified" );

                // An absolute path such as C:\data\a.json parses as a file URI and takes the file
                // branch. Inline JSON text has no scheme, so it fails this test and is parsed as
                // text.
                if ( Uri.TryCreate ( fileLocation, UriKind.Absolute, out var uri ) )
                {
                    //file
                    file = true;
                    // Resolved through the native host. Messages still quote the path the caller
                    // supplied.
                    string filePath = PrilaNexNative._resolveFilePath ( argsPtr, fileLocation, FileAccessPurpose.Read, 0 );


                    if ( !File.Exists ( filePath ) )
                        throw new FunctionStatusException ( -25002, StructuredMessage.FilePath ( fileLocation ) + " does not exist" );

                    try
                    {
                        // DateParseHandling.None keeps date-like strings as String tokens, so
                        // JsonTokenToObject returns them as their text rather than as converted
                        // dates.
                        using ( var streamReader = new StreamReader ( filePath ) )
                        using ( var reader = new JsonTextReader ( streamReader ) { DateParseHandling = DateParseHandling.None} )
                                root = JToken.Load ( reader );
                    }
                    catch
                    {
                        // Any failure while opening or parsing the file, including I/O errors, is
                        // reported as this one status.
                        throw new FunctionStatusException ( -25003, StructuredMessage.FilePath ( fileLocation ) + " must be a valid json file" );
                    }

                }
                else
                {
                    //loose json
                    // must deserialise the string first to use json functions later on. Can't take anything for granted so put everything in try/catch
                    file = false;
                    try
                    {
                        using ( TextReader reader = new StringReader ( fileLocation ) )
                        using ( var jReader = new JsonTextReader ( reader ) { DateParseHandling = DateParseHandling.None } )
                        {
                            // Inline text is read with the same reader settings as a file, so both
                            // inputs produce identical token types.
                            root = JToken.Load ( jReader );
                        }
                    }
                    catch
                    {
                        throw new FunctionStatusException ( -25004, "Input must be valid json" );
                    }
                }

                IEnumerable<JToken> rootTokens;
                // An invalid start path is turned into status -25005. The matches themselves are
                // consumed by the loop below.
                try
                {
                    rootTokens = root.SelectTokens ( startNodePath );
                }
                catch
                {
                    throw new FunctionStatusException ( -25005, "Root JsonPath is not valid" );
                }

                {
                    //reuse iterator to build list
                    JToken firstRootToken = null;
                    // A single pass over the matches, with the first match held back. When a
                    // second match arrives, the first is emitted and then every later one, so
                    // three matches A, B and C give rows A, B, C in that order. A lone match is
                    // left for the block below to decide.
                    bool hasMoreThanOne = false;
                    foreach ( var atomicToken in rootTokens )
                    {
                        if ( firstRootToken == null )
                        {
                            firstRootToken = atomicToken;
                        }
                        else
                        {
                            if ( !hasMoreThanOne )
                            {
                                hasMoreThanOne = true;
                                resultList.Add ( ProcessRowJson ( firstRootToken, columnHeaders, rowPaths ) );
                            }
                            resultList.Add ( ProcessRowJson ( atomicToken, columnHeaders, rowPaths ) );
                        }
                    }

                    // Nothing matched, so there is no row to build. This is reported even when the
                    // document itself parsed.
                    if ( firstRootToken == null )
                        throw new FunctionStatusException ( 25006, "No nodes matching the root JsonPath were found" );

                    // Only one node matched. Example: "$.items" matching [x,y,z] yields three rows
                    // x, y and z, while "{$.items}" yields one row holding the whole array.
                    if ( !hasMoreThanOne )
                    {
                        //root node is an array, try to split it into rows. if {} syntax is used, trying to split an array into rows won't work
                        if ( firstRootToken.Type == JTokenType.Array && !isArray )
                        {
                            foreach ( var singleIteratorToken in firstRootToken.Children () )
                            {
                                resultList.Add ( ProcessRowJson ( singleIteratorToken, columnHeaders, rowPaths ) );
                            }
                        }
                        else
                        {
                            resultList.Add ( ProcessRowJson ( firstRootToken, columnHeaders, rowPaths ) );
                        }
                    }
                }

                // Each entry is the widest cell of one column across all rows. Row 0 creates the
                // entries, and later rows only raise entries whose cell is a list. Example: a
                // column holding lists of 2 and 3 values gets width 3, and a column of single
                // values or nulls gets width 1.
                List<int> maximumSubRows = new List<int> ();
                // Every row has the same cell count (the header count, or 1 without headers), so
                // the number of rows is simply the number of lists.
                numberOfResultRows = resultList.Count;
                for ( int k = 0; k < resultList.Count; k++ )
                {
                    for ( int j = 0; j < resultList[k].Count; j++ )
                    {
                        if ( resultList[k][j] is List<Object> )
                        {
                            if ( k == 0 )
                                maximumSubRows.Add ( ( resultList[k][j] as List<Object> ).Count );
                            else
                                maximumSubRows[j] = Math.Max ( maximumSubRows[j], ( resultList[k][j] as List<Object> ).Count );

                        }
                        else if ( k == 0 )
                            maximumSubRows.Add ( 1 );
                    }

                }
                // Example: widths [1,3,1] give 5 output columns, which is the width of the general
                // layout.
                foreach ( var item in maximumSubRows )
                {
                    totalNumberOfResultColumns += item;
                }

                // Neither count can be zero after the no-match check above, but an empty result is
                // still refused here before any array is created.
                if ( numberOfResultRows == 0 || totalNumberOfResultColumns == 0 )
                    throw new FunctionStatusException ( -25007, "Error processing JsonPath query" );

                var result = new ExpressionValue ( resultPtr );

                bool isTokenArray = false;
                bool isDictionary = true;
                int arrayLength = 0;


                //scalar
                if ( !isArray && columnHeaders == null && maximumSubRows.Count == 1 && maximumSubRows[0] == 1 )
                {
                    for ( int j = 0; j < resultList.Count; j++ )
                    {
                        // arrayLength becomes the longest array among the rows. Example: rows
                        // [1,2], 5 and [3] give a 3 x 2 array, with 5 placed in column 0 of its
                        // row.
                        if ( ( resultList[j][0] as JToken ).Type == JTokenType.Array )
                        {
                            isTokenArray = true;
                            isDictionary = false;
                            arrayLength = Math.Max ( ( resultList[j][0] as JToken ).Count (), arrayLength );
                        }
                        if ( ( resultList[j][0] as JToken ).Type != JTokenType.Object )
                        {
                            isDictionary = false;

                        }


                    }
                    // Cells past the end of a shorter array, and column 1 onward of a non-array
                    // row, are left null here. The final fill step turns them into NotApplicable.
                    if ( isTokenArray )
                    {
                        //token array
                        result.ConvertToArray ( numberOfResultRows, arrayLength, false, false );
                        for ( int j = 0; j < resultList.Count; j++ )
                        {
                            JToken cell = ( resultList[j][0] as JToken );
                            if ( cell.Type == JTokenType.Array )
                            {
                                //array of json tokens
                                int counter = 0;
                                // Each element is converted on its own, so a nested object or
                                // array inside an element becomes its JSON text.
                                foreach ( JToken child in ( cell as IEnumerable<JToken> ) )
                                {
                                    result.SetArrayCellValue ( j, counter, JsonTokenToObject ( child ) );
                                    counter++;
                                }
                            }
                            else
                            {
                                //single token
                                result.SetArrayCellValue ( j, 0, JsonTokenToObject ( cell ) );
                            }
                        }

                    }
                    else if ( isDictionary )
                    {
                        // array of json objects{{}} we'll transpose the result
                        Dictionary<string, List<Object>> tokenDictionary = new Dictionary<string, List<Object>> ();
                        // Builds one column per property path, relative to its row, with one list
                        // entry per row. Each list's index therefore equals the row index, which
                        // is what lets the columns be written side by side below.
                        for ( int j = 0; j < resultList.Count; j++ )
                        {
                            foreach ( KeyValuePair<string, JToken> jProperty in ( resultList[j][0] as JObject ) )
                            {
                                List<Object> tempValue;
                                // Example: row path "items[1]" and property path "items[1].name"
                                // leave ".name", which the next step reduces to "name". A
                                // bracketed name such as "['a b']" keeps its brackets.
                                string path = jProperty.Value.Path.Remove(0, rowPaths[j].Length);
                                if (path.Length > 0 && path[0] == '.')
                                    path = path.Remove(0, 1);
                                if ( tokenDictionary.TryGetValue ( path, out tempValue ) )
                                {
                                    tempValue.Add ( JsonTokenToObject ( jProperty.Value ) );
                                }
                                else
                                {
                                    tempValue = new List<object> ();
                                    // A key first seen in row j is given j leading nulls so that
                                    // its value lands at index j. Example: row 0 {a:1} and row 1
                                    // {b:2} give a:[1,null] and b:[null,2].
                                    for ( int k = 0; k < j; k++ )
                                        tempValue.Add ( null );
                                    tempValue.Add ( JsonTokenToObject ( jProperty.Value ) );
                                    tokenDictionary.Add ( path, tempValue );
                                }
                            }
                            // Keys absent from row j are padded to j + 1 entries, keeping every
                            // list aligned with the rows processed so far.
                            foreach ( KeyValuePair<string, List<Object>> empty in tokenDictionary )
                            {
                                while ( empty.Value.Count < j + 1 )
                                    empty.Value.Add ( null );
                            }
                        }
                        // When the title row is present, row 0 holds each key and the values start
                        // at row 1.
                        int titleRows = 1 - excludeHeaders;
                        result.ConvertToArray ( numberOfResultRows + titleRows, tokenDictionary.Count, false, false );
                        columnSelection = new object[1, tokenDictionary.Count];
                        int counter = 0;
                        foreach ( KeyValuePair<string, List<Object>> tokenList in tokenDictionary )
                        {
                            if ( titleRows == 1 )
                                result.SetArrayCellValue ( 0, counter, tokenList.Key );
                            // Output row i takes list entry i - titleRows. Nulls from padding or
                            // JSON nulls are left for the fill step.
                            for ( int i = titleRows; i < tokenList.Value.Count + titleRows; i++ )
                            {
                                result.SetArrayCellValue ( i, counter, tokenList.Value[i - titleRows] );
                            }
                            counter++;
                        }

                    }
                    else
                    {
                        //scalars or single objects. Stretch it out into a structured array
                        result.ConvertToArray ( numberOfResultRows, 1, false, false );
                        // Objects and arrays come out as JSON text, and scalars as bool, double or
                        // string, one row each.
                        for ( int j = 0; j < resultList.Count; j++ )
                        {
                            result.SetArrayCellValue ( j, 0, JsonTokenToObject ( resultList[j][0] as JToken ) );
                        }
                    }


                }
                else
                {
                    // General layout: one block of output columns per header, each block as wide
                    // as maximumSubRows says. An optional title row comes first.
                    int titleRows = 1 - excludeHeaders;
                    result.ConvertToArray ( numberOfResultRows + titleRows, totalNumberOfResultColumns, false, false );
                    columnSelection = new object[1, totalNumberOfResultColumns];
                    // Fill in headers, and the column map used for default values
                    if ( excludeHeaders == 0 || columnHeaders?.GetLength ( 0 ) == 3 )
                    {
                        int position = 0;

                        for ( int k = 0; k < maximumSubRows.Count; k++ )
                        {
                            // Titles are read from row 0; with no header list, as with the brace
                            // array syntax, the title is left empty.
                            string headerTitle = columnHeaders?[0, k] ?? "";
                            // Example: pattern "$.tags[*]" with width 3 gives titles "$.tags[0]",
                            // "$.tags[1]" and "$.tags[2]". A pattern without "[*]" repeats the
                            // same title across its whole width.
                            if ( headerTitle.EndsWith ( "[*]" ) )
                                headerTitle = headerTitle.Remove ( headerTitle.Length - 3, 3 );
                            int maxPosition = position + maximumSubRows[k];
                            int arrayIndex = 0;
                            while ( position < maxPosition )
                            {
                                // Records, for each output column, the header index it came from.
                                // The fill step reads this to find that column's default.
                                columnSelection[0, position] = (double)k;
                                if ( excludeHeaders == 0 )
                                    result.SetArrayCellValue ( 0, position, ( headerTitle + ( ( columnHeaders?[0, k] ?? "" ).EndsWith ( "[*]" ) ? "[" + arrayIndex + "]" : "" ) ) );
                                position++;
                                arrayIndex++;
                            }
                        }
                    }

                    //output results
                    for ( int rowCounter = 0; rowCounter < resultList.Count; rowCounter++ )
                    {
                        int position = 0;
                        // position is the first output column of header colCounter, equal to the
                        // sum of the widths before it. Example: with widths [1,3,1], header 2
                        // starts at column 4.
                        for ( int colCounter = 0; colCounter < resultList[rowCounter].Count; colCounter++ )
                        {
                            if ( colCounter == 0 )
                                position = 0;
                            else
                                position += maximumSubRows[colCounter - 1];

                            // A list shorter than its column's width leaves the trailing cells
                            // null, and a single value occupies only the first cell of its block.
                            if ( resultList[rowCounter][colCounter] is List<Object> )
                            {
                                List<Object> valueToAdd = resultList[rowCounter][colCounter] as List<Object>;
                                for ( int j = 0; j < valueToAdd.Count; j++ )
                                {
                                    result.SetArrayCellValue ( rowCounter + titleRows, position + j, valueToAdd[j] );
                                }
                            }
                            else
                            {
                                result.SetArrayCellValue ( rowCounter + titleRows, position, resultList[rowCounter][colCounter] );
                            }

                        }
                    }
                }

                //Final step is fill empty values
                var queryError = ErrorTypeMethods.ToErrorWrapper ( ErrorType.NotApplicable );
                // When true, columnHeaders is not null, so the general branch ran and set
                // columnSelection for every output column.
                bool hasHeaders = columnHeaders?.GetLength ( 0 ) == 3;
                // Every remaining null cell is filled in, whether it was left by padding, no
                // match, or a JSON null. It takes the default from row 2 of the header array for
                // its source column when there is one, and NotApplicable otherwise.
                for ( int j = 0; j < result.Rows; j++ )
                {
                    for ( int k = 0; k < result.Cols; k++ )
                    {
                        if ( result.GetArrayCellValue ( j, k ) == null )
                        {
                            if ( hasHeaders )
                            {
                                object aux = columnSelection[0, k];
                                if ( aux is double index )
                                {
                                    result.SetArrayCellValue ( j, k, columnHeaders[2, (int)index] );
                                    continue;
                                }
                            }
                            result.SetArrayCellValue ( j, k, queryError );
                        }
                    }
                }


            } );

            // Set after Execute so the caller learns which branch was taken even when the query
            // failed.
            isFile = file ? 1 : 0;
            return error;
        }

        // This function will iterate through a segment of a json document and save the node/token values in a list
        // Augmented version will check the patterns provided by the user via SelectTokens. It'll still behave as intended if columHeaders are null
        private static List<Object> ProcessRowJson ( JToken tokenNode, string[ , ] columnHeaders, List<string> rowPaths)
        {
            // The path is recorded before anything else, so rowPaths keeps one entry per row in
            // the same order as the rows added to resultList.
            if (tokenNode != null)
                rowPaths.Add(tokenNode.Path);
            else
                rowPaths.Add(null);

            List<Object> singleRow = new List<object> ();
            if ( columnHeaders != null )
            {
                // One cell per header column, taken along dimension 1. Pattern i therefore becomes
                // cell i, matching the header index used by maximumSubRows and columnSelection.
                for ( int i = 0; i < columnHeaders.GetLength ( 1 ); i++ )
                {
                    string selectionPattern = columnHeaders[0, i];
                    selectionPattern = selectionPattern.Trim ();
                    if ( selectionPattern.Length == 0 )
                    {
                        //empty column selector will attempt to push raw json
                        singleRow.Add ( JsonTokenToObject ( tokenNode ) );
                        continue;
                    }
                    try
                    {
                        // SelectTokens will apply the pattern on any array node it finds. meaning that an array node will effectively be "unwrapped" 
                        // however, it's sometimes useful for the user to have columns display the contents of an array in multiple cells, effectively "stretching" the array
                        // therefore, we use that "*" wildcard to denote when the user wants to prevent array unwraps
                        // Info and examples on the pattern syntax can be found in outhttps://www.newtonsoft.com/json/help/html/QueryingLINQtoJSON.htm
                        var tokenList = tokenNode.SelectTokens ( selectionPattern );
                        // If a pattern ending in "[*]" matches nothing, it is retried without the
                        // wildcard. Example: "$.tags[*]" where tags is a single string rather than
                        // an array then selects that string itself.
                        if ( !tokenList.Any () && selectionPattern.EndsWith ( "[*]" ) )
                            tokenList = tokenNode.SelectTokens ( selectionPattern.Substring ( 0, selectionPattern.Length - 3 ) );

                        // Any() and ProcessTokenJson enumerate the selection inside this try
                        // block, so errors raised while the pattern is evaluated are caught below
                        // as well.
                        singleRow.Add ( ProcessTokenJson ( tokenList ) );
                    }
                    catch ( JsonException )
                    {
                        // Converts a pattern JsonException into status -25008 and quotes the
                        // offending pattern.
                        throw new FunctionStatusException ( -25008, "Syntax error in the pattern \"" + selectionPattern + "\"");
                    }

                }
            }
            else
            {
                // Without headers the token is kept unconverted, because the scalar layouts
                // inspect its Type to choose between array, object and plain values.
                singleRow.Add ( tokenNode );
            }

            return singleRow;
        }

        //This will help us convert a selection of tokens into primitive types
        private static Object ProcessTokenJson ( IEnumerable<JToken> token )
        {
            // Collapses a selection by its size. No match gives null, which the fill step later
            // replaces. One match gives that value itself. Two or more give a list, which widens
            // the column. Example: "$.tags[*]" over ["a","b"] gives a two-cell list, and over
            // ["a"] gives just "a".
            List<Object> returnVal = new List<Object> ();
            if ( token == null )
                return null;

            //Object values on json are considered tokens, hence the need to cast the tokens to a format of our liking.
            //JsonTokenToObject will more or less take care of everything
            foreach ( var singleToken in token )
            {
                returnVal.Add ( JsonTokenToObject ( singleToken ) );

            }
            if ( returnVal.Count == 0 )
                return null;

            if ( returnVal.Count == 1 )
                return returnVal[0];

            return returnVal;
        }
        /// <summary>
        /// Maps a token to a cell value. Integers and floats both become double, so 3 becomes 3.0.
        /// JSON null and undefined become null, which the fill step of QueryJsonFile replaces with
        /// a default or NotApplicable.
        /// </summary>
        private static Object JsonTokenToObject ( JToken token )
        {
            if ( token == null )
                return null;

            switch ( token.Type )
            {
                case JTokenType.Boolean:
                    return token.ToObject<bool> ();
                case JTokenType.Float:
                case JTokenType.Integer:
                    return token.ToObject<double> ();
                case JTokenType.Null:
                case JTokenType.Undefined:
                    return null;
                default:
                    // Strings, dates (left unparsed) and nested objects or arrays come out as
                    // their JSON text.
                    return token.ToString ();
            }
        }



        public static FileType GetExcelFileType ( string fileName )
        {
            // Checks the content first. A file starting with the six characters "<?xml " is
            // treated as XML whatever its extension. If the file is shorter, ReadBlock leaves the
            // remaining characters as '\0', so the comparison fails.
            try
            {
                using ( StreamReader reader = new StreamReader ( fileName ) )
                {
                    var arrayRead = new char[6];
                    reader.ReadBlock ( arrayRead, 0, arrayRead.Length );
                    if ( new string ( arrayRead ).EqualsI ( "<?xml " ) )
                        return FileType.XML;
                }

            }
            catch
            {
                //ignore errors here
            }

            // The extension is only consulted when the content check did not return. .xls and .xlt
            // map to XLS, .xml to XML, and every other extension, including none, maps to XLSX.
            string extension = GetFileExtension(fileName);
            switch ( extension )
            {
                case ".xls":
                case ".xlt":
                    return FileType.XLS;
                case ".xml":
                    return FileType.XML;
                default:
                    return FileType.XLSX;
            }
        }

        /// <summary>
        /// Walks the attachments depth-first and appends one (name, saved path, type) tuple per
        /// leaf attachment, so the list follows traversal order. The type is always empty in this
        /// overload.
        /// </summary>
        public static void GetAllAttachments ( MsgReader.Outlook.Storage.Message msg, string directory, List<Tuple<string, string, string>> attachments )
        {
            foreach ( var currentAttachment in msg.Attachments )
            {
                if ( currentAttachment.GetType () == typeof ( MsgReader.Outlook.Storage.Message ) )
                {
                    // embedded messages in some versions of MsgReader are just empty messages. we need to check that
                    GetAllAttachments ( currentAttachment as MsgReader.Outlook.Storage.Message, directory, attachments );
                }
                else if ( currentAttachment is MsgReader.Outlook.Storage.Attachment )
                {
                    var singleAttachment = currentAttachment as MsgReader.Outlook.Storage.Attachment;
                    bool isEmbedded = false;
                    // First tries to open the bytes as a Storage.Message. A missing Headers value
                    // is turned into an ArgumentException only so that control falls through to
                    // the MIME attempt.
                    try
                    {
                        using ( MemoryStream ms = new MemoryStream ( singleAttachment.Data ) )
                        using ( MsgReader.Outlook.Storage.Message innerMsg = new MsgReader.Outlook.Storage.Message ( ms, FileAccess.Read ) )
                        {
                            if ( innerMsg.Headers == null )
                                throw new ArgumentException ();
                            // Once the inner message has opened, the flag makes the catch filter
                            // false. A failure while walking that embedded message then propagates
                            // instead of being retried as MIME or saved as a plain file.
                            isEmbedded = true;
                            GetAllAttachments ( innerMsg, directory, attachments );
                        }

                    }
                    catch when ( !isEmbedded )
                    {
                        //try to treat it as a mime message
                        var innerMimeMessage = new MsgReader.Mime.Message ( singleAttachment.Data );
                        // Bytes with MIME headers and an Id are recursed into through the MIME
                        // overload. Anything else is saved as an ordinary file.
                        if ( innerMimeMessage.Headers != null && innerMimeMessage.Id != null )
                        {
                            //check for id too, as singleAttachment and msg share a common ancestor
                            //pass on
                            GetAllAttachments ( innerMimeMessage, directory, attachments );
                        }
                        else
                        {
                            //secure directory
                            var secureDirectory = Path.Combine ( directory, Guid.NewGuid ().ToString () );
                            Directory.CreateDirectory ( secureDirectory );

                            //sanitise filename, but keeps its original name
                            var attachmentFile = Path.Combine ( secureDirectory, IsValidFileName ( singleAttachment.FileName ) ? singleAttachment.FileName : Guid.NewGuid ().ToString () + Path.GetExtension ( singleAttachment.FileName ) );

                            using ( MemoryStream ms = new MemoryStream ( singleAttachment.Data ) )
                            using ( FileStream fsout = new FileStream ( attachmentFile, FileMode.Create, FileAccess.Write ) )
                                ms.CopyTo ( fsout );

                            // Add to the returned data
                            attachments.Add ( Tuple.Create ( singleAttachment.FileName, attachmentFile, "" ) );
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same walk as the Storage.Message overload, but for MIME parts. Each part's Body is tried
        /// first as a Storage.Message, then as a nested MIME message, and otherwise saved. Saved
        /// parts record their ContentType text as the third tuple item.
        /// </summary>
        public static void GetAllAttachments ( MsgReader.Mime.Message msg, string directory, List<Tuple<string, string, string>> attachments )
        {
            foreach ( var currentAttachment in msg.Attachments )
            {

                bool isEmbedded = false;
                try
                {
                    //try to treat as MsgReader message
                    using ( MemoryStream ms = new MemoryStream ( currentAttachment.Body ) )
                    using ( MsgReader.Outlook.Storage.Message innerMsg = new MsgReader.Outlook.Storage.Message ( ms, FileAccess.Read ) )
                    {
                        if ( innerMsg.Headers == null )
                            throw new ArgumentException ();
                        isEmbedded = true;
                        // After the flag is set, errors from the nested walk propagate rather than
                        // being handled by the MIME branch below.
                        GetAllAttachments ( innerMsg, directory, attachments );
                    }

                }
                catch when ( !isEmbedded )
                {
                    var innerMimeMessage = new MsgReader.Mime.Message ( currentAttachment.Body );
                    //treat it as a Mime message
                    if ( innerMimeMessage.Headers != null && innerMimeMessage.Id != null )
                    {
                        //check for id too, as innerMimeMessage and msg share a common ancestor
                        //pass on
                        GetAllAttachments ( innerMimeMessage, directory, attachments );
                    }
                    else
                    {
                        //secure directory
                        var secureDirectory = Path.Combine ( directory, Guid.NewGuid ().ToString () );
                        // One GUID folder per saved part, for the same collision reason as in the
                        // other overload.
                        Directory.CreateDirectory ( secureDirectory );

                        //sanitise filename, but keeps its original name
                        var attachmentFile = Path.Combine ( secureDirectory, IsValidFileName ( currentAttachment.FileName ) ? currentAttachment.FileName : Guid.NewGuid ().ToString () + Path.GetExtension ( currentAttachment.FileName ) );

                        // Save the file in the temp direrctory
                        currentAttachment.Save ( new FileInfo ( attachmentFile ) );

                        // Add to the returned data
                        attachments.Add ( Tuple.Create ( currentAttachment.FileName, attachmentFile, currentAttachment.ContentType.ToString () ) );
                    }
                }
            }
        }

        /// <summary>
        /// Rejects a null or empty name, and any name containing a character from
        /// Path.GetInvalidFileNameChars. The platform's directory separators are in that set, so an
        /// accepted name has no folder component.
        /// </summary>
        static bool IsValidFileName ( string fileName )
        {
            if ( string.IsNullOrEmpty ( fileName ) )
                return false;

            if ( fileName.IndexOfAny ( Path.GetInvalidFileNameChars () ) >= 0 )
                return false;

            return true;
        }


        /// <summary>
        /// Reads each file listed in filePathsPtr and returns one table. Each output column
        /// corresponds to a row of DetailsPtr naming a field, and each mail takes one output row
        /// per attachment, or a single row when it has none. Unreadable files do not stop the run:
        /// they produce a MissingData row, and only the first problem is reported, through
        /// errorCode and the error message.
        /// </summary>
        public static ErrorCode GetDataFromEmail(IntPtr argsPtr, IntPtr filePathsPtr, IntPtr DetailsPtr,IntPtr resultPtr,out int errorCode, out IntPtr errorMsgPtr, out int errorMsgLength)
        {
            // Collected inside the lambda and applied after Execute, so that a per-file problem
            // reports a status without aborting the remaining files.
            int localErrorCode = 0;
            string firstError = null;
            // Created outside the lambda so that it can still be checked, and given a fallback
            // value, after Execute returns.
            var result = new ExpressionValue(resultPtr);
            errorCode = 0;
            var error = Execute(out errorMsgPtr, out errorMsgLength, out errorCode, () =>
            {
                var fileList = new ExpressionValue(filePathsPtr);
                var requirements = new ExpressionValue(DetailsPtr);
                int rowIndex = 0;
                //ideally this should be in a dictionary, but since the number of possible columns is low, we can use the cost in exchange for simplicity
                int fromIndex = -1;
                int toIndex = -1;
                int subjectIndex = -1;
                int bodyIndex = -1;
                int txtBodyIndex = -1;
                int htmlBodyIndex = -1;
                int attNameIndex = -1;
                int attPathIndex = -1;
                int attTypeIndex = -1;
                int sentDateIndex = -1;
                int ccIndex = -1;
                int bccIndex = -1;
                int typeIndex = -1;
                int messageIdIndex = -1;

                string attachmentsHtmlPath = string.Empty;
                string attachmentsPath = string.Empty;

                // Column 0 of each requirement row names a field, and that row's index becomes the
                // field's output column. Example: ["subject","from"] puts subject in column 0 and
                // from in column 1. If a name appears twice, the later row wins, and an
                // unrecognised name gets no values written to its column.
                for ( ; rowIndex < requirements.Rows; rowIndex++ )
                {
                    var newTag = (string)requirements.GetArrayCellValue(rowIndex, 0);

                    if ( newTag.EqualsI ( "from" ) )
                        fromIndex = rowIndex;
                    else if ( newTag.EqualsI ( "to" ) )
                        toIndex = rowIndex;
                    else if ( newTag.EqualsI ( "subject" ) )
                        subjectIndex = rowIndex;
                    else if ( newTag.EqualsI ( "body" ) )
                        bodyIndex = rowIndex;
                    else if ( newTag.EqualsI ( "textbody" ) )
                        txtBodyIndex = rowIndex;
                    else if ( newTag.EqualsI ( "htmlbody" ) )
                        htmlBodyIndex = rowIndex;
                    else if ( newTag.EqualsI ( "attachmentname" ) )
                        attNameIndex = rowIndex;
                    else if ( newTag.EqualsI ( "attachmentpath" ) )
                        attPathIndex = rowIndex;
                    else if ( newTag.EqualsI ( "attachmenttype" ) )
                        attTypeIndex = rowIndex;
                    else if ( newTag.EqualsI ( "senton" ) )
                        sentDateIndex = rowIndex;
                    else if ( newTag.EqualsI ( "cc" ) )
                        ccIndex = rowIndex;
                    else if ( newTag.EqualsI ( "bcc" ) )
                        bccIndex = rowIndex;
                    else if ( newTag.EqualsI ( "contenttype" ) )
                        typeIndex = rowIndex;
                    else if ( newTag.EqualsI ( "messageid" ) )
                        messageIdIndex = rowIndex;
                }

                // The shared attachment folder is prepared only when attachment names or paths are
                // requested. A request for attachment types alone does not create it.
                if ( attNameIndex >= 0 || attPathIndex >= 0 )
                {
                    attachmentsPath = PrilaNexNative._getTempDataPath ();
                    if ( !Directory.Exists ( attachmentsPath ) )
                        Directory.CreateDirectory ( attachmentsPath );
                }

                rowIndex = 0;

                var returnList = new List<EmailDetails>();
                for ( ; rowIndex < fileList.Rows; rowIndex++ )
                {
                    object header;
                    // When the file list carries a scalar, that scalar stands in for the first
                    // cell.
                    if ( rowIndex == 0 && fileList.ScalarValue != null )
                        header = fileList.ScalarValue;
                    else
                        header = fileList.GetArrayCellValue(rowIndex, 0);
                    EmailDetails rowDetails = null;
                    // An entry that is not a non-empty string leaves rowDetails null, which
                    // produces a MissingData row below.
                    if ( header is string filePath && filePath.Length > 0 )
                    {
                        // Body extraction gets its own fresh folder per mail so the body files of
                        // different mails never collide.
                        if ( htmlBodyIndex >= 0 || txtBodyIndex >= 0 )
                        {
                            attachmentsHtmlPath = Path.Combine ( PrilaNexNative._getTempDataPath (), Guid.NewGuid ().ToString () );
                            if ( !Directory.Exists ( attachmentsHtmlPath ) )
                                Directory.CreateDirectory ( attachmentsHtmlPath );
                        }
                        // Resolved through the native host. Error messages still quote the path as
                        // the caller gave it.
                        var actualFilePath = PrilaNexNative._resolveFilePath(argsPtr, filePath, FileAccessPurpose.Read, 0);
                        try
                        {
                            // A missing file is recorded as -104004, but only when no earlier file
                            // has already recorded an error.
                            if ( File.Exists ( actualFilePath ) )
                                rowDetails = GetEmailDetails ( actualFilePath, txtBodyIndex >= 0, htmlBodyIndex >= 0, attachmentsHtmlPath, attachmentsPath );
                            else
                                if ( firstError == null )
                                {
                                    firstError =  "The " + StructuredMessage.FilePath ( filePath ) + " does not exist";
                                    localErrorCode = -104004;
                                }
                            
                        }
                        catch ( Exception ex )
                        {
                            if ( firstError == null )
                            {
                                // Any exception while reading is recorded as -104005 with its
                                // message, again only for the first failure. The row stays null.
                                firstError = "The " + StructuredMessage.FilePath ( filePath ) + " could not be read. " + ex.Message;
                                localErrorCode = -104005;
                            }
                        }
                    }

                    // Null entries are kept so that every input row still yields at least one
                    // output row, in input order.
                    returnList.Add ( rowDetails );
                }


                // Rows are the sum of max(1, attachment count) over all mails, and columns are the
                // number of requirement rows. Example: mails with 0 and 2 attachments plus one
                // unreadable file give 1 + 2 + 1 = 4 rows.
                result.ConvertToArray ( returnList.Sum ( d => Math.Max ( 1, d?.Attachments?.Count ?? 0 ) ), requirements.Rows, false, false );

                // Populate result table 
                int insertRow = 0;
                object notApplicableValue = ErrorTypeMethods.ToErrorWrapper(ErrorType.NotApplicable);
                object missingDataValue = ErrorTypeMethods.ToErrorWrapper(ErrorType.MissingData);
                foreach (var singleMail in returnList)
                {

                    // A mail with attachments spans one row per attachment, and its mail fields
                    // are repeated on each of those rows.
                    for ( int j = 0; j < Math.Max ( 1, singleMail?.Attachments?.Count ?? 0 ); j++ )
                    {
                        var singleAttachment = singleMail?.Attachments?.ElementAtOrDefault ( j );
                        if ( singleAttachment != null )
                        {
                            if ( attNameIndex >= 0 )
                                result.SetArrayCellValue ( insertRow, attNameIndex, singleAttachment.Item1);
                            if ( attPathIndex >= 0 )
                                result.SetArrayCellValue ( insertRow, attPathIndex, singleAttachment.Item2 );
                            if ( attTypeIndex >= 0 )
                                result.SetArrayCellValue ( insertRow, attTypeIndex, singleAttachment.Item3 );
                        }
                        else
                        {
                            // Without an attachment, the attachment columns hold MissingData when
                            // the mail could not be read, and NotApplicable when it was read but
                            // has no attachments.
                            if ( attNameIndex >= 0 )
                                result.SetArrayCellValue ( insertRow, attNameIndex, singleMail == null ? missingDataValue : notApplicableValue );
                            if ( attPathIndex >= 0 )
                                result.SetArrayCellValue ( insertRow, attPathIndex, singleMail == null ? missingDataValue : notApplicableValue );
                            if ( attTypeIndex >= 0 )
                                result.SetArrayCellValue ( insertRow, attTypeIndex, singleMail == null ? missingDataValue : notApplicableValue );

                        }

                            

                        // Unread mails give MissingData. Missing address, subject, body, content
                        // type or message id values give an empty string, while the separate text
                        // and HTML bodies and the sent date give NotApplicable.
                        if ( fromIndex >= 0 )
                            result.SetArrayCellValue ( insertRow, fromIndex,  singleMail == null ? missingDataValue : singleMail.From ?? "");
                        if ( toIndex >= 0 )
                            result.SetArrayCellValue ( insertRow, toIndex,  singleMail == null ? missingDataValue : singleMail.To ?? "");
                        if ( subjectIndex >= 0 )
                            result.SetArrayCellValue ( insertRow, subjectIndex,  singleMail == null ? missingDataValue : singleMail.Subject ?? "");
                        if ( bodyIndex >= 0 )
                            result.SetArrayCellValue ( insertRow, bodyIndex,  singleMail == null ? missingDataValue : singleMail.Body ?? "");
                        if ( txtBodyIndex >= 0 )
                            result.SetArrayCellValue ( insertRow, txtBodyIndex,  singleMail == null ? missingDataValue : singleMail.TextBody ?? notApplicableValue);
                        if ( htmlBodyIndex >= 0 )
                            result.SetArrayCellValue ( insertRow, htmlBodyIndex,  singleMail == null ? missingDataValue : singleMail.HtmlBody ?? notApplicableValue);
                        // The cast happens before ??, so a missing SentOn becomes a null object
                        // and falls through to NotApplicable.
                        if ( sentDateIndex >= 0 )
                            result.SetArrayCellValue ( insertRow, sentDateIndex,  singleMail == null ? missingDataValue : (object)singleMail.SentOn ?? notApplicableValue);
                        if ( ccIndex >= 0 )
                            result.SetArrayCellValue ( insertRow, ccIndex,  singleMail == null ? missingDataValue : singleMail.CC ?? "");
                        if ( bccIndex >= 0 )
                            result.SetArrayCellValue ( insertRow, bccIndex,  singleMail == null ? missingDataValue : singleMail.BCC ?? "");
                        if ( typeIndex >= 0 )
                            result.SetArrayCellValue ( insertRow, typeIndex,  singleMail == null ? missingDataValue : singleMail.ContentType ?? "");
                        if ( messageIdIndex >= 0 )
                            result.SetArrayCellValue ( insertRow, messageIdIndex,  singleMail == null ? missingDataValue : singleMail.MessageId ?? "");
                        insertRow++;
                    }
                }

            });
            // Execute succeeded overall, but a file failed. The first per-file message replaces
            // the message outputs.
            if ( error == ErrorCode.Success && firstError != null )
                StringMarshaler.SendToNative ( firstError, out errorMsgPtr, out errorMsgLength );

            // When the lambda stopped before ConvertToArray, the result is still not an array, so
            // a single MissingData value is returned instead.
            if ( !result.IsArray )
                result.SetScalarValue ( ErrorTypeMethods.ToErrorWrapper ( ErrorType.MissingData ) );
            // The first per-file code is used only when Execute set no status of its own; it is
            // zero when every file was read.
            if ( errorCode == 0 )
                errorCode = localErrorCode;
            return error;
        }
    }
}
