/*
 * Turns XML or JSON input into a two-dimensional result for the host, by applying a start XPath or
 * JSONPath and optional column paths relative to each matched row; the input is either inline text
 * or, when it parses as an absolute URI, a file location. For XML, QueryXmlFile loads the
 * document, builds a namespace manager with getRequiredNamespaces, and turns each matched row node
 * into cells through ProcessRowXml and ProcessTokenXml. It then spreads those cells into columns
 * keyed by paths relative to the row, built by GetXPathToNode and FindElementOrTextIndex, and
 * fills empty cells with a no-data error or a per-column custom value. QueryJsonFile follows a
 * similar path with ProcessRowJson, ProcessTokenJson and JsonTokenToObject, and keeps a rowPaths
 * list that grows alongside the rows it expands. GetExcelFileType separately checks a file's first
 * six characters and otherwise falls back on its extension.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PrilaNex.AppModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

namespace PrilaNex.net
{
    static partial class DataFunctions
    {
        /// <summary>
        /// Applies the specified xpath to the xml and returns a 2d array/range. The
        /// start node path is optional, if left blank the function effectively operates
        /// as if the root node was the startNodePath. The start node path can only be
        /// an xpath that returns one or many elements. The column headers are also
        /// optional and are xpaths relative to the start node path. The column headers
        /// must be provided as a string range i.e. a:q where the beginning and end
        /// column are on the same row.
        /// </summary>
        /// <returns></returns>
        public static ErrorCode QueryXmlFile(IntPtr argsPtr,
            string fileLocation,
            out int isFile,
            string startNodePath,
            IntPtr columnHeadersPtr,
            int excludeHeaders,
            IntPtr namespacesPtr,
            IntPtr resultPtr,
            out IntPtr errorMsgPtr,
            out int errorMsgLength,
            out int statusCode)
        {
            // Captured by the lambda and copied to isFile only after Execute returns, so isFile
            // reports how the input was read even when the query later fails; it stays 0 if the
            // body throws before the URI test.
            bool file = false;

            // The whole query runs as a lambda handed to Execute together with the three error
            // outputs; every failure inside is raised as a FunctionStatusException carrying a
            // status code and message.
            var errorCode = Execute(out errorMsgPtr, out errorMsgLength, out statusCode, () =>
            {
                // Wraps the caller's output buffer; its shape is set only by the ConvertToArray
                // calls further down, once row and column counts are known, so no cell may be
                // written before that.
                var result = new ExpressionValue(resultPtr);
                int rows = 0;
                int cols = 0;

                if (string.IsNullOrEmpty(fileLocation))
                    throw new FunctionStatusException(24001, "Xml file path must be specified");

                XmlDocument xDoc = new XmlDocument();
                // A null resolver stops the document from fetching external resources, such as
                // external DTDs or entities, while it is loaded.
                xDoc.XmlResolver = null;

                // Any string that parses as an absolute URI, for example "C:\data\a.xml" or a
                // file: URI, is treated as a file location; anything else, such as "<root/>", is
                // parsed as inline XML text.
                if (Uri.TryCreate(fileLocation, UriKind.Absolute, out Uri uriTest))
                {
                    file = true;
                    // The location is resolved through the host before the existence check, so the
                    // error text quotes the location as the caller gave it while the check and the
                    // load use the resolved path.
                    var filePath = PrilaNexNative._resolveFilePath(argsPtr, fileLocation, FileAccessPurpose.Read, 0);
                    if (!File.Exists(filePath))
                        throw new FunctionStatusException(-24002, StructuredMessage.FilePath(fileLocation) + " does not exist");

                    try
                    {
                        // Any load failure, whether malformed XML or an I/O problem, is replaced
                        // by the single invalid-file status below, so the original exception
                        // message is not passed on.
                        xDoc.Load(filePath);
                    }
                    catch
                    {
                        throw new FunctionStatusException(-24003, StructuredMessage.FilePath(fileLocation) + " must be a valid xml file");
                    }
                }
                else
                {
                    file = false;
                    try
                    {
                        // LoadXml parses the argument itself as a document; a fragment with more
                        // than one top-level element fails here.
                        xDoc.LoadXml(fileLocation);
                    }
                    catch
                    {
                        throw new FunctionStatusException(-24009, "Input must be valid xml");
                    }
                }

                var results = new List<List<object>>();

                // The first row of columnHeaders holds one XPath per output column, relative to
                // each row node; when the grid has exactly three rows, its third row gives the
                // value used for empty cells of that column. Null means no headers pointer was
                // passed.
                string[,] columnHeaders;
                if (columnHeadersPtr == IntPtr.Zero)
                {
                    columnHeaders = null;
                }
                else
                {
                    columnHeaders = new ExpressionValue(columnHeadersPtr).GetStringArray();
                    // A headers pointer that yields no array becomes one empty cell, meaning a
                    // single column whose empty path selects the row node itself.
                    if (columnHeaders == null)
                        columnHeaders = new string[1, 1];
                }

                // Each namespaces row is a prefix and URI pair, so any shape other than two
                // columns is rejected before the manager is built.
                var namespaces = (namespacesPtr != IntPtr.Zero) ? new ExpressionValue(namespacesPtr).GetStringArray() : null;
                if (namespaces != null && namespaces.GetLength(1) != 2)
                    throw new FunctionStatusException(-24004, "Namespaces range/array must have exactly two columns");

                XmlNamespaceManager nsMgr;

                try
                {
                    // Any exception while registering the mappings is reported as invalid mappings
                    // rather than passed on.
                    nsMgr = getRequiredNamespaces(xDoc, namespaces);
                }
                catch
                {
                    throw new FunctionStatusException(-24005, "Namespace prefix mappings provided are invalid");
                }

                // An empty start path means the document root "/", which makes the document node
                // the only row.
                startNodePath = string.IsNullOrEmpty(startNodePath) ? "/" : startNodePath;
                startNodePath = startNodePath.Trim();

                NodeNameType rootNodeNameType = NodeNameType.None;
                XmlNodeList matchedNodes;

                try
                {
                    // A trailing local-name() or name() is not evaluated as XPath: it is removed
                    // with one trailing slash and remembered in rootNodeNameType, so each row
                    // reports its node's name instead of its content. local-name() is tested first
                    // because it also ends with name(); 12 and 6 are the lengths of the two
                    // suffixes. Example: "/a/b/local-name()" becomes "/a/b" with LocalName.
                    if (startNodePath.EndsWith("local-name()"))
                    {
                        startNodePath = startNodePath.Remove(startNodePath.Length - 12);
                        if (startNodePath.EndsWith("/"))
                        {
                            startNodePath = startNodePath.Remove(startNodePath.Length - 1);
                        }

                        rootNodeNameType = NodeNameType.LocalName;
                    }
                    else if (startNodePath.EndsWith("name()"))
                    {
                        startNodePath = startNodePath.Remove(startNodePath.Length - 6);
                        if (startNodePath.EndsWith("/"))
                        {
                            startNodePath = startNodePath.Remove(startNodePath.Length - 1);
                        }

                        rootNodeNameType = NodeNameType.Name;
                    }

                    // Stripping can leave nothing, for example "name()" alone, which then means
                    // the root again.
                    if (startNodePath.Length == 0)
                    {
                        startNodePath = "/";
                    }

                    // Bad XPath syntax or an unregistered prefix throws here and is turned into
                    // the root-node status below.
                    matchedNodes = xDoc.SelectNodes(startNodePath, nsMgr);
                }
                catch
                {
                    throw new FunctionStatusException(-24006, "Root node XPath is not valid");
                }

                // Zero matches is reported as a status rather than as an empty result array.
                if (matchedNodes.Count == 0)
                    throw new FunctionStatusException(24007, "No nodes matching the root node XPath were found");

                // matchedNodesList keeps row nodes by row index so later relative paths can be cut
                // against that row's own node; results[i] holds row i's cells, one per header
                // column, or one cell when there are no headers.
                var matchedNodesList = new List<XmlNode>();
                foreach (XmlNode node in matchedNodes)
                {
                    matchedNodesList.Add(node);
                    results.Add(ProcessRowXml(node, columnHeaders, nsMgr, rootNodeNameType));
                }

                // Records, for each output column, the index of the header column it came from,
                // stored as a double; the final fill reads it to pick that header's custom
                // empty-cell value.
                object[,] columnNames = null;

                // For each header column, the number of values it produced: row 0 sets the entry,
                // with a list counting its length and a single value counting 1, and later rows
                // only widen it with longer lists. Example: row 0 gives [node, list of 3] and row
                // 1 gives [node, list of 5], so this becomes [1, 5] and cols becomes 6.
                List<int> numOfRowsPerCol = new List<int>();

                rows = results.Count;
                for (int i = 0; i < results.Count; i++)
                {
                    for (int j = 0; j < results[i].Count; j++)
                    {
                        if (results[i][j] is List<object>)
                        {
                            if (i == 0)
                                numOfRowsPerCol.Add((results[i][j] as List<object>).Count);
                            else
                                numOfRowsPerCol[j] = Math.Max(numOfRowsPerCol[j], (results[i][j] as List<object>).Count);
                        }
                        else if (i == 0)
                        {
                            numOfRowsPerCol.Add(1);
                        }
                    }
                }

                // Multiple columns, multiple rows per column.
                foreach (var numOfRowsInCol in numOfRowsPerCol)
                {
                    cols += numOfRowsInCol;
                }

                // cols is zero only when row 0 produced no cells, which happens when the headers
                // grid has no columns.
                if (cols == 0)
                    throw new FunctionStatusException(-24008, "Error processing XPath query");

                // Without headers every row holds exactly one value, so this branch covers all
                // header-less queries: name mode, element rows expanded into child columns, or
                // attribute and text rows laid out as one column.
                if (columnHeaders == null && numOfRowsPerCol.Count == 1 && numOfRowsPerCol[0] == 1)
                {
                    // Stays true only if no row value is an attribute or text node, since only
                    // then can every row be expanded into child columns.
                    bool onlyTextOrAttribOrRootName = true;
                    for (int i = 0; i < results.Count; i++)
                    {
                        // An attribute or text node cannot be expanded into children, so any such
                        // match switches to the single-column layout.
                        if (results[i][0] is XmlNode node && (node.NodeType == XmlNodeType.Attribute || node.NodeType == XmlNodeType.Text))
                        {
                            onlyTextOrAttribOrRootName = false;
                            break;
                        }
                    }

                    // In name mode each row's single cell is already a name string, so the output
                    // is one column with one name per row and no header row.
                    if (rootNodeNameType != NodeNameType.None)
                    {
                        result.ConvertToArray(rows, 1);

                        for (int i = 0; i < results.Count; i++)
                        {
                            result.SetArrayCellValue(i, 0, results[i][0]);
                        }
                    }
                    else if (onlyTextOrAttribOrRootName)
                    {
                        // No headers: each attribute, text and child element of the nodes becomes a column.
                        var tempresults = new Dictionary<string, List<object>>();
                        // Counts how often each relative path is seen in its unindexed form, so
                        // that a repeated path's first column can later be renamed with "[1]" to
                        // line up with "[2]", "[3]" and so on.
                        var newKeyOccurences = new Dictionary<string, int>();
                        for (int i = 0; i < results.Count; i++)
                        {
                            // The row node's absolute path; each child's path is made relative by
                            // cutting this prefix plus the following slash. Example: row
                            // "/catalog/book[2]" and child "/catalog/book[2]/title" give "title".
                            // For the document node this is "", so the root element's key is just
                            // its name.
                            string rootXPath = GetXPathToNode((XmlNode)results[i][0]);
                            // Selects the row node's attributes, direct text nodes and child
                            // elements in document order; each distinct relative path becomes one
                            // output column.
                            var li = (results[i][0] as XmlNode).SelectNodes("@*|text()|*");
                            foreach (XmlNode node in li)
                            {
                                string xPath = "";
                                if (node.NodeType == XmlNodeType.Attribute || node.NodeType == XmlNodeType.Text || node.NodeType == XmlNodeType.Element)
                                {
                                    xPath = GetXPathToNode(node);
                                    xPath = xPath.Remove(0, rootXPath.Length + 1);
                                    // tempresults maps a relative path to a list indexed by row;
                                    // elements contribute their InnerXml, while attributes and
                                    // text contribute Value. A new key is first padded with one
                                    // null per earlier row so that its values stay aligned with
                                    // row numbers.
                                    if (tempresults.TryGetValue(xPath, out List<object> temp))
                                    {
                                        if (node.NodeType == XmlNodeType.Element)
                                        {
                                            temp.Add(node.InnerXml);
                                        }
                                        else
                                        {
                                            temp.Add(node.Value);
                                        }
                                    }
                                    else
                                    {
                                        temp = new List<object>();
                                        for (int j = 0; j < i; j++)
                                        {
                                            temp.Add(null);
                                        }
                                        if (node.NodeType == XmlNodeType.Element)
                                        {
                                            temp.Add(node.InnerXml);
                                        }
                                        else
                                        {
                                            temp.Add(node.Value);
                                        }
                                        tempresults.Add(xPath, temp);
                                    }

                                    // For an indexed key such as "item[2]", the count of its base
                                    // "item" is raised. Because siblings are visited in document
                                    // order, the unindexed first "item" has already added the base
                                    // with count 1, so two items leave the count at 2.
                                    if (xPath.EndsWith("]"))
                                    {
                                        // remove index brackets
                                        for (int j = xPath.Length - 1; j >= 0; j--)
                                        {
                                            if (xPath[j] == '[')
                                            {
                                                newKeyOccurences[xPath.Remove(j)]++;
                                                break;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        int currOcc = 0;
                                        if (!newKeyOccurences.TryGetValue(xPath, out currOcc))
                                        {
                                            newKeyOccurences.Add(xPath, 1);
                                        }
                                    }
                                }
                            }

                            // After each row, every column seen so far is padded to i + 1 entries,
                            // so a row lacking a path leaves null in that column.
                            foreach (KeyValuePair<string, List<object>> kv in tempresults)
                            {
                                while (kv.Value.Count < i + 1)
                                {
                                    kv.Value.Add(null);
                                }
                            }
                        }

                        // Any path seen more than once has its first-occurrence key renamed with
                        // "[1]", so the columns read "item[1]", "item[2]" and so on.
                        foreach (var kv in newKeyOccurences)
                        {
                            if (kv.Value > 1 && tempresults.TryGetValue(kv.Key, out List<object> val))
                            {
                                tempresults.Remove(kv.Key);
                                tempresults.Add(kv.Key + "[1]", val);
                            }
                        }

                        // Columns are ordered by key with the default string comparer, so their
                        // order follows the path names rather than their order in the document.
                        var sortedResults = tempresults.OrderBy(x => x.Key).ToList();

                        // With excludeHeaders 0 this is 1 and data rows start below a header row
                        // of path names; with excludeHeaders 1 it is 0 and data starts at row 0.
                        int colsAdded = 1 - excludeHeaders;
                        result.ConvertToArray(rows + colsAdded, sortedResults.Count);
                        // Allocated but left empty here; the final fill only reads it when the
                        // headers grid has three rows, which cannot hold in this header-less
                        // branch.
                        columnNames = new object[1, sortedResults.Count];
                        int j1 = 0;
                        foreach (var kv in sortedResults)
                        {
                            if (colsAdded == 1)
                            {
                                result.SetArrayCellValue(0, j1, kv.Key);
                            }
                            // Each key's values are written down its column; cells left null,
                            // including those of trailing rows that lacked the key, become no-data
                            // errors in the final fill.
                            for (int j = colsAdded; j < kv.Value.Count + colsAdded; j++)
                            {
                                result.SetArrayCellValue(j, j1, kv.Value[j - colsAdded]);
                            }
                            j1++;
                        }
                    }
                    else
                    {
                        // Single column, no headers, multiple rows.
                        result.ConvertToArray(rows, 1);

                        for (int i = 0; i < results.Count; i++)
                        {
                            // Attribute and text rows contribute their value; any other node, such
                            // as an element mixed in with them, contributes its full OuterXml.
                            if (results[i][0] is XmlNode node)
                            {
                                if (node.NodeType == XmlNodeType.Attribute || node.NodeType == XmlNodeType.Text)
                                {
                                    result.SetArrayCellValue(i, 0, node.Value);
                                }
                                else
                                {
                                    result.SetArrayCellValue(i, 0, node.OuterXml);
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Reached whenever headers are given. properties[j] maps a path relative to
                    // the row node onto per-row values for header column j, and
                    // propertyOccurences[j] counts repeated paths so their first key can get "[1]"
                    // as above.
                    List<Dictionary<string, List<object>>> properties = new List<Dictionary<string, List<object>>>();
                    List<Dictionary<string, int>> propertyOccurences = new List<Dictionary<string, int>>();
                    for (int i = 0; i < numOfRowsPerCol.Count; i++)
                    {
                        properties.Add(new Dictionary<string, List<object>>());
                        propertyOccurences.Add(new Dictionary<string, int>());
                    }

                    int colsAdded = 1 - excludeHeaders;
                    for (int i = 0; i < results.Count; i++)
                    {
                        int colPos = 0;
                        for (int j = 0; j < results[i].Count; j++)
                        {
                            if (j == 0)
                                colPos = 0;
                            else
                                colPos += numOfRowsPerCol[j - 1];

                            // A list cell means the header path matched several nodes, or several
                            // names in name mode.
                            if (results[i][j] is List<object>)
                            {
                                // List object
                                var tempList = results[i][j] as List<object>;
                                for (int j2 = 0; j2 < tempList.Count; j2++)
                                {
                                    string xPath = "";
                                    object obj;

                                    XmlNode objAsNode = tempList[j2] as XmlNode;
                                    if (objAsNode == null)
                                    {
                                        // A non-node value, such as a name string from name() or
                                        // local-name(), is keyed by the header text itself, so all
                                        // such values of one header share a single column.
                                        obj = tempList[j2] as string;
                                        if (columnHeaders.GetLength(1) > 0)
                                            xPath = columnHeaders[0, j];
                                    }
                                    else
                                    {
                                        // Text and attribute nodes give their value. An element
                                        // whose only child is one text node and which has no
                                        // attributes gives that text, so "<price>5</price>" gives
                                        // "5". Anything else gives its full OuterXml.
                                        if (objAsNode.NodeType == XmlNodeType.Text ||
                                            objAsNode.NodeType == XmlNodeType.Attribute)
                                        {
                                            obj = objAsNode.Value;
                                        }
                                        else if (objAsNode.NodeType == XmlNodeType.Element &&
                                            objAsNode.HasChildNodes &&
                                            objAsNode.ChildNodes.Count == 1 &&
                                            objAsNode.FirstChild.NodeType == XmlNodeType.Text &&
                                            objAsNode.Attributes.Count == 0)
                                        {
                                            obj = objAsNode.InnerXml;
                                        }
                                        else
                                        {
                                            obj = objAsNode.OuterXml;
                                        }


                                        try
                                        {
                                            // The key is the node's path relative to this row's
                                            // node. A node outside the row's subtree, reached for
                                            // example by "../x" or "//x", gets an empty key, and
                                            // so does a node type GetXPathToNode rejects, such as
                                            // a comment, because it throws.
                                            string rowXPath = GetXPathToNode(matchedNodesList[i]);
                                            xPath = GetXPathToNode(objAsNode);
                                            xPath = xPath.StartsWith(rowXPath + "/") ? xPath.Remove(0, rowXPath.Length + 1) : "";
                                        }
                                        catch
                                        {
                                            xPath = "";
                                        }
                                    }

                                    // The value is appended after padding the list with nulls up
                                    // to row i, so a key first seen in row 3 starts with three
                                    // nulls.
                                    if (properties[j].TryGetValue(xPath, out List<object> currObj))
                                    {
                                        while (currObj.Count < i)
                                        {
                                            currObj.Add(null);
                                        }

                                        currObj.Add(obj);
                                    }
                                    else
                                    {
                                        currObj = new List<object>();
                                        for (int k = 0; k < i; k++)
                                        {
                                            currObj.Add(null);
                                        }

                                        currObj.Add(obj);

                                        properties[j].Add(xPath, currObj);
                                    }

                                    // For an indexed key "x[k]", the base "x" count becomes one
                                    // more than the larger of its current value and 1, so "x",
                                    // "x[2]" and "x[3]" leave it at 3. The base does not need to
                                    // exist first, so a lone "x[2]" also marks "x" as repeated.
                                    if (xPath.EndsWith("]"))
                                    {
                                        // remove index brackets
                                        for (int j3 = xPath.Length - 1; j3 >= 0; j3--)
                                        {
                                            if (xPath[j3] == '[')
                                            {
                                                int baseCount;
                                                propertyOccurences[j].TryGetValue(xPath.Remove(j3), out baseCount);
                                                propertyOccurences[j][xPath.Remove(j3)] = Math.Max(baseCount, 1) + 1;
                                                break;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        int currOcc = 0;
                                        if (!propertyOccurences[j].TryGetValue(xPath, out currOcc))
                                        {
                                            propertyOccurences[j].Add(xPath, 1);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // XmlNode object
                                XmlNode node = results[i][j] as XmlNode;
                                string xPath;
                                object obj;

                                // A non-node single value is a name string, null when the header
                                // matched nothing or its XPath threw, or in name mode a
                                // placeholder object that yields null here. It is keyed by the
                                // header text, so it ends as one column per header whose empty
                                // cells are filled later.
                                if (node == null)
                                {
                                    obj = results[i][j] as string;
                                    if (columnHeaders.GetLength(1) > 0)
                                        xPath = columnHeaders[0, j];
                                    else
                                        xPath = "";
                                }
                                else
                                {
                                    // The same three cases as for list items pick the value;
                                    // single values leave propertyOccurences untouched, so their
                                    // keys are never renamed with "[1]".
                                    if (node.NodeType == XmlNodeType.Text ||
                                        node.NodeType == XmlNodeType.Attribute)
                                    {
                                        obj = node.Value;
                                    }
                                    else if (node.NodeType == XmlNodeType.Element &&
                                        node.HasChildNodes &&
                                        node.Attributes.Count == 0 &&
                                        node.ChildNodes.Count == 1 &&
                                        node.FirstChild.NodeType == XmlNodeType.Text)
                                    {
                                        obj = node.InnerXml;
                                    }
                                    else
                                    {
                                        obj = node.OuterXml;
                                    }

                                    try
                                    {
                                        // For a header with an empty path the node is the row node
                                        // itself, so cutting one character more than its own path
                                        // length throws and the key becomes "".
                                        xPath = GetXPathToNode(node).Remove(0, GetXPathToNode(matchedNodesList[i]).Length + 1);
                                    }
                                    catch
                                    {
                                        xPath = "";
                                    }
                                }

                                // The header cell itself can be null, which would otherwise break
                                // the dictionary lookup.
                                if (xPath == null)
                                    xPath = "";

                                if (properties[j].TryGetValue(xPath, out List<object> currObj))
                                {
                                    while (currObj.Count < i)
                                    {
                                        currObj.Add(null);
                                    }

                                    currObj.Add(obj);
                                }
                                else
                                {
                                    currObj = new List<object>();
                                    for (int k = 0; k < i; k++)
                                    {
                                        currObj.Add(null);
                                    }

                                    currObj.Add(obj);

                                    properties[j].Add(xPath, currObj);
                                }
                            }
                        }
                    }

                    // Renames each repeated key to "key[1]" within its own header column, leaving
                    // other header columns' keys untouched.
                    for (int i = 0; i < propertyOccurences.Count; i++)
                    {
                        foreach (var kv in propertyOccurences[i])
                        {
                            if (kv.Value > 1 && properties[i].TryGetValue(kv.Key, out List<object> val))
                            {
                                properties[i].Remove(kv.Key);
                                properties[i].Add(kv.Key + "[1]", val);
                            }
                        }
                    }

                    // The final width is the total number of distinct keys across all header
                    // columns, replacing the provisional value computed earlier.
                    cols = 0;
                    for (int i = 0; i < properties.Count; i++)
                    {
                        cols += properties[i].Count;
                    }

                    // If no rows were found then default to a single row.
                    if (rows == 0)
                        rows = 1;

                    // Could not parse an xpath.
                    if (cols == 0)
                    {
                        cols = 1;

                        if (columnHeaders.Length > 0)
                            cols = columnHeaders.Length;

                        result.ConvertToArray(rows + colsAdded, cols);
                        columnNames = new object[1, cols];
                        for (int i = 0; i < columnHeaders.Length; i++)
                        {
                            result.SetArrayCellValue(0, i, columnHeaders[0, i]);
                            columnNames[0, i] = (double)i;
                        }
                    }
                    else
                    {
                        try
                        {
                            // Columns are emitted header by header, and within one header sorted
                            // by key; for example header 0 with keys "title" and "author" gives
                            // "author" then "title". columnNames records that header index for
                            // each output column.
                            result.ConvertToArray(rows + colsAdded, cols);
                            columnNames = new object[1, cols];
                            int i = 0;
                            for (int j = 0; j < properties.Count; j++)
                            {
                                foreach (var kv in properties[j].OrderBy(x => x.Key))
                                {
                                    columnNames[0, i] = (double)j;
                                    int r = 0;
                                    if (excludeHeaders == 0)
                                    {
                                        result.SetArrayCellValue(0, i, kv.Key);
                                        r = 1;
                                    }

                                    // Each key's list holds one entry per row up to the last row
                                    // that had the key, so shorter lists leave trailing cells null
                                    // for the final fill.
                                    foreach (var obj in kv.Value)
                                    {
                                        result.SetArrayCellValue(r, i, obj);
                                        r++;
                                    }

                                    i++;
                                }
                            }
                        }
                        catch
                        {
                            throw new FunctionStatusException(-24008, "Error processing XPath query");
                        }
                    }
                }

                // Custom empty-cell values apply only when the headers grid has exactly three
                // rows. Example: with a 3x2 grid whose third row is ["n/a", "-"], empty cells in
                // columns that came from header 1 get "-".
                bool isCustomErrorAllowed = columnHeaders?.GetLength(0) == 3;
                var noDataError = ErrorType.NoDataFoundForSpecifiedXPath.ToErrorWrapper();
                // Fill any null spots in the array with a no match error.
                for (int i = 0; i < result.Rows; i++)
                {
                    for (int j = 0; j < result.Cols; j++)
                    {
                        // Only cells still null are filled; values written earlier, including
                        // empty strings, are kept.
                        if (result.GetArrayCellValue(i, j) == null)
                        {
                            if (isCustomErrorAllowed)
                            {
                                object columnValue = columnNames[0, j];
                                // If it's a double column position value then use the custom error from columnHeaders.
                                if (columnValue is double errorPosition)
                                    result.SetArrayCellValue(i, j, columnHeaders[2, (int)errorPosition]);
                                else
                                    result.SetArrayCellValue(i, j, noDataError);
                            }
                            else
                            {
                                result.SetArrayCellValue(i, j, noDataError);
                            }
                        }
                    }
                }
            });

            isFile = file ? 1 : 0;

            return errorCode;
        }

        /// <summary>
        /// Gets the absolute xpath of a node, assumes a prefix namespace.
        /// Note - it does not return the exact xpath, it returns the xpath as run
        /// by the SelectNodes function and is used to find already selected nodes
        /// i.e. it cannot be used for any other purpose without modification.
        /// </summary>
        private static string GetXPathToNode(XmlNode node)
        {
            // Builds the path from the node up to the document by prepending one segment per step:
            // "/@name" for an attribute, which then continues from its owner element, and "/name"
            // or "/name[k]" for an element, or "/text()" or "/text()[k]" for text. An index is
            // written only when k > 1, so the first of two <b> under <a> is "/a/b" and the second
            // is "/a/b[2]"; the caller's "[1]" renaming relies on this.
            var result = new StringBuilder();
            while (node != null)
            {
                int index = 0;
                switch (node.NodeType)
                {
                    case XmlNodeType.Attribute:
                        result.Insert(0, $"/@{node.Name}");
                        node = ((XmlAttribute)node).OwnerElement;
                        break;
                    case XmlNodeType.Element:
                        if (FindElementOrTextIndex((XmlElement)node, ref index) && index > 1)
                        {
                            result.Insert(0, $"/{node.Name}[{index}]");
                        }
                        else
                        {
                            result.Insert(0, $"/{node.Name}");
                        }
                        node = node.ParentNode;
                        break;
                    case XmlNodeType.Document:
                        // Reaching the document node ends the walk; a node whose parent chain
                        // never reaches a document ends the loop and throws, as does any
                        // unsupported node type.
                        return result.ToString();
                    case XmlNodeType.Text:
                        if (FindElementOrTextIndex((XmlText)node, ref index) && index > 1)
                        {
                            result.Insert(0, $"/text()[{index}]");
                        }
                        else
                        {
                            result.Insert(0, $"/text()");
                        }
                        node = node.ParentNode;
                        break;
                    default:
                        throw new ArgumentException("Only elements, attributes and texts are supported");
                }
            }
            throw new ArgumentException("Node was not in a document");
        }

        /// <summary>
        /// Finds the 1-based position of a node among its same-kind siblings and returns true when
        /// there are at least two of them. Children of the document report 1 and false.
        /// </summary>
        private static bool FindElementOrTextIndex(XmlNode element, ref int index)
        {
            var parentNode = element.ParentNode;
            if (parentNode is XmlDocument)
            {
                index = 1;
                return false;
            }

            var parent = (XmlElement)parentNode;

            int counter = 1;
            //Count only elements with the same name
            if (element is XmlText)
            {
                // Text siblings are matched by value, not identity, so when several text nodes
                // hold equal text the position of the last one wins.
                foreach (XmlNode node in parent.ChildNodes)
                {
                    if (node is XmlText)
                    {
                        if (node.Value == element.Value)
                            index = counter;

                        counter++;
                    }
                }
            }
            else if (element is XmlElement)
            {
                // Element siblings count only when their qualified Name matches, and the node
                // itself is found by reference. Example: the second of three <b> siblings gets
                // index 2 and ends with counter 4.
                foreach (XmlNode node in parent.ChildNodes)
                {
                    if (node is XmlElement && node.Name == element.Name)
                    {
                        if (node == element)
                            index = counter;

                        counter++;
                    }
                }
            }

            //Return true is count is greater inidicating several elements or text have the same name
            if (counter > 2)
                return true;

            return false;
        }

        /// <summary>
        /// Process row, used to process xml nodes into a row
        /// </summary>
        /// <param name="tokenNode"></param>
        /// <param name="columnHeaders"></param>
        /// <returns></returns>
        private static List<object> ProcessRowXml(XmlNode tokenNode, object[,] columnHeaders, XmlNamespaceManager nsMgr, NodeNameType rootNodeNameType = NodeNameType.None)
        {
            // Builds one row of cells: one cell per header column when headers are given,
            // otherwise a single cell holding the node or, in name mode, its name.
            List<object> result = new List<object>();

            if (columnHeaders != null)
            {
                for (int i = 0; i < columnHeaders.GetLength(1); i++)
                {
                    // Header cells that are not strings count as empty paths; the caller passes a
                    // string grid, which reaches this object grid through array covariance.
                    string xPath = columnHeaders[0, i] as string ?? string.Empty;
                    xPath = xPath.Trim();

                    // In name mode only an empty header path is meaningful; any other path adds a
                    // plain object, which the caller turns into null so that the cell ends as a
                    // no-data value.
                    if (rootNodeNameType != NodeNameType.None)
                    {
                        if(xPath.Length != 0)
                        {
                            // indicates error
                            result.Add(new object());
                        }
                        else
                        {
                            result.Add(rootNodeNameType == NodeNameType.Name ? tokenNode.Name : tokenNode.LocalName);
                        }

                        continue;
                    }

                    try
                    {
                        NodeNameType filterType = NodeNameType.None;

                        // The same name() and local-name() stripping as the start path, applied
                        // per header; if nothing remains afterwards, the cell is the row node
                        // itself or its name.
                        if (xPath.EndsWith("local-name()"))
                        {
                            xPath = xPath.Remove(xPath.Length - 12);
                            if (xPath.EndsWith("/"))
                            {
                                xPath = xPath.Remove(xPath.Length - 1);
                            }

                            filterType = NodeNameType.LocalName;
                        }
                        else if (xPath.EndsWith("name()"))
                        {
                            xPath = xPath.Remove(xPath.Length - 6);
                            if (xPath.EndsWith("/"))
                            {
                                xPath = xPath.Remove(xPath.Length - 1);
                            }

                            filterType = NodeNameType.Name;
                        }

                        if (xPath.Length == 0)
                        {
                            // returned filtered node name
                            if (filterType == NodeNameType.Name)
                            {
                                result.Add(tokenNode.Name);
                            }
                            else if (filterType == NodeNameType.LocalName)
                            {
                                result.Add(tokenNode.LocalName);
                            }
                            else // no filter, return the node at the root
                            {
                                result.Add(tokenNode);
                            }

                            continue;
                        }

                        // The path is evaluated relative to the row node with the same namespace
                        // manager, so prefixes used in headers must be mapped too.
                        var tokens = tokenNode.SelectNodes(xPath, nsMgr);
                        result.Add(ProcessTokenXml(tokens, filterType));
                    }
                    catch // Exception is thrown if token is not found
                    {
                        // Invalid XPath or an unmapped prefix also land here, producing a null
                        // cell that is later filled with the no-data value.
                        result.Add(null);
                    }
                }
            }
            else
            {
                if (rootNodeNameType != NodeNameType.None)
                {
                    result.Add(rootNodeNameType == NodeNameType.Name ? tokenNode.Name : tokenNode.LocalName);
                }
                else
                {
                    result.Add(tokenNode);
                }
            }

            return result;
        }

        /// <summary>
        /// Process tokens
        /// </summary>
        /// <param name="tokens"></param>
        /// <returns></returns>
        private static object ProcessTokenXml(XmlNodeList tokens, NodeNameType nodeNameType = NodeNameType.None)
        {
            // No match gives null, one match gives the bare node or name, and several give a
            // List<object>. The caller relies on that distinction, since only a list widens a
            // column into several output columns.
            List<object> result = new List<object>();

            if(tokens.Count == 0)
            {
                return null;
            }
            else if (tokens.Count == 1)
            {
                if (nodeNameType == NodeNameType.Name)
                {
                    return tokens.Item(0).Name;
                }
                else if (nodeNameType == NodeNameType.LocalName)
                {
                    return tokens.Item(0).LocalName;
                }
                else
                {
                    return tokens.Item(0);
                }
            }

            foreach (var item in tokens)
            {
                if (nodeNameType == NodeNameType.Name)
                {
                    result.Add(((XmlNode)item).Name);
                }
                else if (nodeNameType == NodeNameType.LocalName)
                {
                    result.Add(((XmlNode)item).LocalName);
                }
                else
                {
                    result.Add((XmlNode)item);
                }
            }

            return result;
        }

        private static XmlNamespaceManager getRequiredNamespaces(XmlDocument xDoc, object[,] namespaces)
        {
            // The manager shares the document's name table. Explicit mappings, when given, replace
            // automatic discovery entirely, even if none of their rows has a prefix.
            XmlNamespaceManager nsMgr = new XmlNamespaceManager(xDoc.NameTable);

            if (namespaces != null)
            {
                for (int i = 0; i < namespaces.GetLength(0); i++)
                {
                    // Rows with an empty or non-string prefix are skipped, and a non-string URI is
                    // registered as the empty string.
                    if (!string.IsNullOrEmpty(namespaces[i, 0] as string))
                        nsMgr.AddNamespace(namespaces[i, 0] as string ?? string.Empty, namespaces[i, 1] as string ?? string.Empty);
                }

                return nsMgr;
            }

            // if no namespaces were provided, automatically look for prefixes
            foreach (XmlAttribute nAttr in xDoc.DocumentElement.Attributes)
            {
                // Only prefixed declarations on the document element are registered automatically;
                // declarations on deeper elements are ignored, and a default namespace declaration
                // is skipped because XPath 1.0 cannot use an unprefixed default. Elements in a
                // default namespace therefore need an explicit prefix mapping to be matched.
                if (nAttr.NamespaceURI == "http://www.w3.org/2000/xmlns/" &&
                    nAttr.LocalName != "xmlns")
                {
                    nsMgr.AddNamespace(nAttr.LocalName, nAttr.Value);
                }
            }

            return nsMgr;
        }

        /// <summary>
        /// PrilaNex Function - Takes Json and returns JSONPath query as a range/array.
        /// 
        /// Query json String with JSONPath Query as a range/array.
        /// #JSONPath the path to the JSON value e.g. "$.reagent"
        /// #File the JSON file
        /// Return query result
        /// </summary>
        /// <returns></returns>
        public static ErrorCode QueryJsonFile(IntPtr argsPtr,
            string fileLocation,
            out int isFile,
            string startNodePath,
            IntPtr columnHeadersPtr,
            int excludeHeaders,
            IntPtr resultPtr,
            out IntPtr errorMsgPtr,
            out int errorMsgLength,
            out int statusCode)
        {
            bool file = false;

            var errorCode = Execute(out errorMsgPtr, out errorMsgLength, out statusCode, () =>
            {
                var result = new ExpressionValue(resultPtr);
                // Set when writing any output cell fails; the loop carries on and the whole result
                // is rejected afterwards with one status.
                bool isError = false;
                int rows = 0;
                // results[i] holds row i's cells. rowPaths gets one path per row from
                // ProcessRowJson first, so entry i is row i's own path, and the expansion below
                // appends more entries after those.
                var results = new List<List<object>>();
                var rowPaths = new List<string>();

                if (string.IsNullOrEmpty(fileLocation))
                    throw new FunctionStatusException(25001, "Json file path must be specified");

                JToken jToken;

                // Treat the input as a file path if it is an absolute URI
                if (Uri.TryCreate(fileLocation, UriKind.Absolute, out Uri uriTest))
                {
                    file = true;
                    var filePath = PrilaNexNative._resolveFilePath(argsPtr, fileLocation, FileAccessPurpose.Read, 0);
                    if (!File.Exists(filePath))
                        throw new FunctionStatusException(-25002, StructuredMessage.FilePath(fileLocation) + " does not exist");

                    try
                    {
                        // The file is read as UTF-8 text; any read or parse failure becomes the
                        // invalid-file status.
                        jToken = JToken.Parse(File.ReadAllText(filePath, Encoding.UTF8));
                    }
                    catch
                    {
                        throw new FunctionStatusException(-25003, StructuredMessage.FilePath(fileLocation) + " must be a valid json file");
                    }
                }
                else
                {
                    file = false;
                    try
                    {
                        // A string that is not an absolute URI must itself be JSON text.
                        jToken = JToken.Parse(fileLocation);
                    }
                    catch
                    {
                        throw new FunctionStatusException(-25009, "Input must be valid json");
                    }
                }

                string[,] columnHeaders = null;
                if (columnHeadersPtr != IntPtr.Zero)
                {
                    columnHeaders = new ExpressionValue(columnHeadersPtr).GetStringArray();
                }

                // An empty start path is derived from the parsed root token's own Path through
                // JPath.
                startNodePath = string.IsNullOrEmpty(startNodePath) ? new JPath(jToken.Path).Path : startNodePath;
                startNodePath = startNodePath.Trim();

                var matchedTokens = jToken.SelectTokens(startNodePath);

                foreach (var token in matchedTokens)
                {
                    // ProcessRowJson also appends this row's path to rowPaths, keeping rowPaths[i]
                    // aligned with results[i].
                    results.Add(ProcessRowJson(token, columnHeaders, rowPaths));
                }

                // Holds at most one entry, the largest number of value cells after cell 0 seen in
                // any row; its count also sets the first dimension of the output.
                List<int> cols = new List<int>();

                int rowCount;
                rows = rowCount = results.Count;
                if (rowCount > 0)
                {
                    while (true)
                    {
                        bool allRowsDone = true, nextRow = false;
                        for (int i = 0; i < rowCount; i++)
                        {
                            // A row of exactly one cell is the header-less case; its cell is
                            // replaced by the object's property with an empty name, or by null
                            // when the cell is not a JObject or has no such property. The scan
                            // then starts over.
                            if (results[i].Count == 1)
                            {
                                // If rootnodes are returned
                                for (int j = 0; j < rowCount; j++)
                                {
                                    results[i][j] = (results[i][j] as JObject)?.GetValue(string.Empty);
                                }

                                nextRow = true;
                                break;
                            }
                            else if (results[i].Count > 1)
                            {
                                if (cols.Count == 0)
                                    cols.Add(1);

                                // When cell 1 is a single value rather than an object, array or
                                // list, all of the row's cells are folded into cell 0 joined with
                                // ".", so ["a", "b", "c"] becomes ["a.b"] and then ["a.b.c"]. The
                                // scan then starts over.
                                if (!(results[i][1] is JObject) &&
                                    !(results[i][1] is Array) &&
                                    !(results[i][1] is IEnumerable<object>) &&
                                    !(results[i][1] is IEnumerable<KeyValuePair<string, JToken>>))
                                {
                                    while (results[i].Count > 1)
                                    {
                                        results[i][0] = results[i][0] + "." + results[i][1];
                                        results[i].RemoveAt(1);
                                    }

                                    nextRow = true;
                                    break;
                                }
                                else
                                {
                                    cols[0] = Math.Max(cols[0], results[i].Count - 1);
                                    allRowsDone = false;
                                }
                            }
                        }

                        if (nextRow)
                            continue;

                        if (allRowsDone)
                            break;

                        // Every row is padded with nulls to cols[0] + 1 cells, and then every
                        // value cell from index 1 on is replaced by a List<object> of its parts,
                        // with one path appended to rowPaths for each non-null cell.
                        for (int i = 0; i < rowCount; i++)
                        {
                            while (results[i].Count < cols[0] + 1)
                            {
                                results[i].Add(null);
                            }
                            for (int j = 1; j < results[i].Count; j++)
                            {
                                object val = results[i][j];
                                List<object> tempVals;

                                if (val == null)
                                {
                                    results[i][j] = null;
                                    continue;
                                }

                                // Tested first because a JObject is also an enumerable of tokens;
                                // enumerating it gives one key and value pair per property.
                                if (val is JObject)
                                {
                                    tempVals = new List<object>();
                                    rowPaths.Add((val as JObject).Path);
                                    foreach (var item in (JObject)val)
                                    {
                                        tempVals.Add(item);
                                    }
                                }
                                else if (val is List<object> || val is IEnumerable<object>)
                                {
                                    var castedVal = (val as List<object>) ?? (val as IEnumerable<object>).ToList();
                                    if (val is List<object>)
                                    {
                                        rowPaths.Add(((val as List<object>)[0] as JToken)?.Path);
                                    }
                                    else if (val is IEnumerable<object>)
                                    {
                                        rowPaths.Add(((val as IEnumerable<object>).ElementAt(0) as JToken)?.Path);
                                    }
                                    tempVals = new List<object>();
                                    foreach (var item in castedVal)
                                    {
                                        if (item is JProperty jProp)
                                        {
                                            tempVals.Add(new KeyValuePair<string, JToken>(jProp.Name, jProp.Value));
                                        }
                                        else if (item is KeyValuePair<string, JToken> temp)
                                        {
                                            tempVals.Add(temp);
                                        }
                                        else
                                        {
                                            tempVals.Add(JsonTokenToObject(item as JToken));
                                        }
                                    }
                                    if (cols[0] < castedVal.Count)
                                    {
                                        cols[0] = castedVal.Count;
                                    }
                                }
                                else if (val is IEnumerable<KeyValuePair<string, JToken>>)
                                {
                                    rowPaths.Add(((val as IEnumerable<KeyValuePair<string, JToken>>).ElementAt(0)).Value?.Path);
                                    tempVals = new List<object>();

                                    foreach (var item in val as IEnumerable<KeyValuePair<string, JToken>>)
                                    {
                                        tempVals.Add(item);
                                    }
                                }
                                else if (val is JToken)
                                {
                                    rowPaths.Add((val as JToken)?.Path);
                                    tempVals = new List<object>() { JsonTokenToObject(val as JToken) };
                                }
                                else
                                {
                                    // A plain value keeps its place with a null path so that
                                    // rowPaths still receives one entry for this cell.
                                    rowPaths.Add(null);
                                    tempVals = new List<object>() { val };
                                }
                                results[i][j] = tempVals;
                            }
                        }
                    }
                }

                int cols2 = 0;

                // The second dimension is the number of rows plus one, less one when headers are
                // excluded.
                cols2 = rows + 1 - excludeHeaders;
                result.ConvertToArray(cols.Count + 1, cols2);

                for (int i = 0; i < rowCount; i++)
                {
                    int rowCounter = 0;

                    // Only rows whose cell 1 has been expanded into a list produce output; all
                    // other rows are skipped.
                    if (results[i].Count <= 1 || !(results[i][1] is List<object> tempList))
                        continue;

                    for (int j = 0; j < tempList.Count; j++)
                    {
                        string PathString;
                        object val;
                        // A key and value pair supplies its own label; any other item is labelled
                        // by its position in the list.
                        if (tempList[j] is KeyValuePair<string, JToken> tempPair)
                        {
                            PathString = tempPair.Key;
                            val = tempPair.Value;
                        }
                        else
                        {
                            PathString = j.ToString();
                            val = tempList[j];
                        }

                        string rowPath = rowPaths[i], rowFullPath = rowPath;

                        // Trims the start path and one separator from the row's path. Example:
                        // "store.items" with startNodePath "items" drops 6 characters, leaving
                        // "store".
                        if (rowPath != null)
                            rowPath = rowPath.Remove(rowPath.Length - (startNodePath.Length + 1));

                        try
                        {
                            // Writes 0 to row 1 at the current item position before that item's
                            // own cells are written.
                            result.SetArrayCellValue(1, rowCounter, 0);
                            // For the first item, column 0 gets the row index, and the label goes
                            // to column 1 when headers are included or overwrites column 0 when
                            // excluded; the converted value goes to column 1.
                            if (j == 0)
                            {
                                int row2 = 0;
                                result.SetArrayCellValue(1 + i, row2, i);
                                row2 += 1 - excludeHeaders;

                                result.SetArrayCellValue(1 + i, row2, (rowPath != null) ? rowPath + "." + PathString : PathString);

                                if (val is JProperty valAsJProp)
                                {
                                    result.SetArrayCellValue(1 + i, 1 + rowCounter, valAsJProp.Value);
                                }
                                else if (val is KeyValuePair<string, JToken>)
                                {
                                    result.SetArrayCellValue(1 + i, 1 + rowCounter, (val as KeyValuePair<string, JToken>?)?.Value);
                                }
                                else if (val is JToken valAsJToken)
                                {
                                    result.SetArrayCellValue(1 + i, 1 + rowCounter, JsonTokenToObject(valAsJToken));
                                }
                                else
                                {
                                    result.SetArrayCellValue(1 + i, 1 + rowCounter, val);
                                }
                            }
                            else if (rowCounter > 0)
                            {
                                string specificRowPath = null;
                                object specificRowValue = null;

                                object val1 = val;
                                if (val is KeyValuePair<string, JToken>)
                                {
                                    var pair = (KeyValuePair<string, JToken>)val;
                                    specificRowPath = pair.Key;
                                    val1 = pair.Value;
                                }

                                try
                                {
                                    if (val1 is JProperty)
                                    {
                                        var tempVal = (JProperty)val1;
                                        if (specificRowPath == null)
                                            specificRowPath = tempVal.Name;
                                        specificRowValue = tempVal.Value;
                                    }
                                    else if (val1 is JToken)
                                    {
                                        var tempVal = (JToken)val1;
                                        if (specificRowPath == null)
                                            specificRowPath = (rowFullPath != null) ? rowFullPath + PathString : PathString;
                                        specificRowValue = JsonTokenToObject(tempVal);
                                    }

                                    if (specificRowPath != null)
                                    {
                                        // When the item's path lies under the row's full path and
                                        // is longer than the start path plus a separator, the
                                        // label is the trimmed row path joined to the item's path
                                        // with the row prefix removed; otherwise the plain key or
                                        // index is used.
                                        if (specificRowPath.Length > startNodePath.Length + 1 &&
                                            rowFullPath != null &&
                                            specificRowPath.StartsWith(rowFullPath))
                                        {
                                            result.SetArrayCellValue(1 + i, rowCounter, rowPath + "." + new JPath(specificRowPath).Path.Remove(0, rowFullPath.Length - 1));
                                        }
                                        else
                                        {
                                            result.SetArrayCellValue(1 + i, rowCounter, PathString);
                                        }
                                    }
                                    else
                                    {
                                        result.SetArrayCellValue(1 + i, rowCounter, PathString);
                                    }
                                }
                                catch (JsonException)
                                {
                                    // A JsonException while building the label is reported as a
                                    // status that quotes the item's path.
                                    throw new FunctionStatusException(-25008, StructuredMessage.FilePath(StructuredMessage.FilePath(specificRowPath)) + " definition is wrong. Check the Json input.");
                                }

                                result.SetArrayCellValue(1 + i, 1 + rowCounter, specificRowValue);
                            }
                        }
                        catch
                        {
                            // Any other failure, such as a write outside the output bounds, only
                            // marks the result as failed so the remaining items are still visited.
                            isError = true;
                        }

                        rowCounter++;
                    }
                }

                if (isError)
                {
                    throw new FunctionStatusException(-25008, "Error processing JSONPath query");
                }
                else if (results.Count == 0 && rows > 0)
                    throw new FunctionStatusException(-25008, "Error processing JSONPath query");
                else if (results.Count == 0 && rows == 0)
                    throw new FunctionStatusException(25007, "No nodes matching the root node JSONPath were found");
                else
                {
                    // Fill in empty cells with no data default if no error was provided
                    int errorColIndex = ((columnHeaders != null) && (columnHeaders.GetLength(0) == 3)) ? 2 : -1;
                    // Unlike the XML path's error wrapper, a status message line carrying its own
                    // text and error type marks empty cells here.
                    var noDataFunctionError = new FunctionStatusMsgLine { Message = $"No data found for specified JSONPath", ErrorType = ErrorType.NoDataFoundForSpecifiedXPath };

                    // Filling starts at row 1 and column 1, so row 0 and column 0 keep whatever
                    // was written there.
                    for (int i = 1; i < result.Rows; i++)
                    {
                        for (int j = 1; j < result.Cols; j++)
                        {
                            if (result.GetArrayCellValue(i, j) == null)
                            {
                                if (errorColIndex != -1)
                                {
                                    // Searches the row's first cell for a token identical by
                                    // reference to the empty cell's source; a match at position k
                                    // takes the custom value from header column k, and if none
                                    // matches the no-data message is used.
                                    var tempList = (results[i-1][0] as List<object>);
                                    for(int k = 0; k < tempList.Count; k++)
                                    {
                                        var temp = tempList[k];
                                        if(temp is KeyValuePair<string, JToken>)
                                        {
                                            temp = ((KeyValuePair<string, JToken>)temp).Value;
                                        }
                                        if(temp is JToken tempToken && ReferenceEquals(tempToken, results[i - 1][j]))
                                        {
                                            result.SetArrayCellValue(i, j, columnHeaders[errorColIndex, k]);
                                        }
                                    }

                                    if (result.GetArrayCellValue(i, j) == null)
                                        result.SetArrayCellValue(i, j, noDataFunctionError);
                                }
                                else
                                {
                                    result.SetArrayCellValue(i, j, noDataFunctionError);
                                }
                            }
                        }
                    }
                }
            });

            // False by default
            isFile = file ? 1 : 0;

            return errorCode;
        }

        /// <summary>
        /// Process row, used to process json objects into a row
        /// </summary>
        /// <param name="tokenNode"></param>
        /// <param name="columnHeaders"></param>
        /// <returns></returns>
        private static List<object> ProcessRowJson(JToken tokenNode, string[,] columnHeaders, List<string> rowPaths)
        {
            // The path is recorded before anything else, so rowPaths gets exactly one entry per
            // row even when the header loop throws.
            if (tokenNode != null)
                rowPaths.Add(tokenNode.Path);
            else
                rowPaths.Add(null);

            List<object> result = new List<object>();

            if (columnHeaders != null)
            {
                for (int i = 0; i < columnHeaders.GetLength(1); i++)
                {
                    string jsonPath = columnHeaders[0, i];

                    jsonPath = jsonPath.Trim();
                    // An empty header path gives the whole row token, converted so that objects
                    // and arrays become their JSON text.
                    if (jsonPath.Length == 0)
                    {
                        result.Add(JsonTokenToObject(tokenNode));
                        continue;
                    }

                    try
                    {
                        // If a path ending in "[*]" matches nothing, it is retried without that
                        // suffix. Example: "tags[*]" on an empty array matches nothing, and the
                        // retry with "tags" yields the empty array itself, giving "[]".
                        var tokens = tokenNode.SelectTokens(jsonPath);
                        if (!tokens.Any() && jsonPath.EndsWith("[*]"))
                            tokens = tokenNode.SelectTokens(jsonPath.Substring(0, jsonPath.Length - 3));

                        result.Add(ProcessTokenJson(tokens));
                    }
                    catch (JsonException)
                    {
                        // Only JsonException from parsing or evaluating the pattern is turned into
                        // a syntax status; other exceptions pass out unchanged.
                        throw new FunctionStatusException(-25008, $"Syntax error in the pattern \"{jsonPath}\"");
                    }
                }
            }
            else
            {
                // Without headers the raw token is kept unconverted as the row's single cell, for
                // the expansion loop to work on.
                result.Add(tokenNode);
            }

            return result;
        }

        /// <summary>
        /// Process tokens
        /// </summary>
        /// <param name="tokens"></param>
        /// <returns></returns>
        private static object ProcessTokenJson(IEnumerable<JToken> token)
        {
            // No enumerable or no matches give null, one match gives the bare converted value, and
            // several give a list; each match is converted with JsonTokenToObject.
            List<object> result = new List<object>();

            if (token == null)
                return null;

            foreach (var t in token)
            {
                result.Add(JsonTokenToObject(t));
            }

            if (result.Count == 0)
                return null;

            if (result.Count == 1)
                return result[0];
            
            return result;
        }

        private static object JsonTokenToObject(JToken token)
        {
            if (token == null)
                return null;

            switch (token.Type)
            {
                case JTokenType.Boolean:
                    // JSON booleans become bool values.
                    return token.ToObject<bool>();

                case JTokenType.Integer:
                case JTokenType.Float:
                    // All numbers become double, so integers beyond 2^53 lose precision; for
                    // example 9007199254740993 becomes 9007199254740992.
                    return token.ToObject<double>();

                case JTokenType.Null:
                case JTokenType.Undefined:
                    // JSON null and undefined give null, so those cells are later filled with the
                    // no-data value.
                    return null;

                default:
                    // Strings return their text without quotes; objects and arrays return their
                    // indented JSON text, and other value types use JToken.ToString.
                    return token.ToString();
            }
        }

        /// <summary>
        /// Gets the spreadsheet file type of the given file.
        /// </summary>
        /// <param name="fileName"></param>
        public static FileType GetExcelFileType(string fileName)
        {
            // Content decides before the name does: a file whose first six characters match "<?xml
            // " through EqualsI is XML whatever its extension.
            try
            {
                using (var sr = new StreamReader(fileName))
                {
                    // Let's read first line to determine if our file is really xml document.
                    char[] buffer = new char[6];
                    // The reader detects a byte order mark by default, so a UTF-8 BOM is not among
                    // the six characters; a shorter file leaves '\0' characters in the buffer and
                    // does not match.
                    sr.ReadBlock(buffer, 0, buffer.Length);
                    if (new string(buffer).EqualsI("<?xml "))
                        return FileType.XML;
                }
            }
            catch
            {
                // Something went wrong during file read... Simply check for extension.
            }

            // Reached when the file could not be read or does not start with the declaration; the
            // extension from GetFileExtension is compared exactly against lowercase literals.
            string fileExtension = GetFileExtension(fileName);

            switch (fileExtension)
            {
                case ".xls":
                case ".xlt":
                    return FileType.XLS;
                case ".xml":
                    return FileType.XML;
                default:
                    // Any other extension, including none, is treated as XLSX.
                    return FileType.XLSX;
            }
        }
    }
}
