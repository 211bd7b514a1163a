#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;
using PrilaNex.AppModel;

namespace PrilaNex.net
{
	internal static partial class DataFunctions
	{
		public static ErrorCode QueryXmlFile(IntPtr argsPtr, string fileLocation, out int isFile, string startNodePath, IntPtr columnHeadersPtr, int excludeHeaders, IntPtr namespacesPtr, IntPtr resultPtr, out IntPtr errorMsgPtr, out int errorMsgLength, out int statusCode)
		{
			bool locationIsFile = false;
			ErrorCode returnCode = Execute(out errorMsgPtr, out errorMsgLength, out statusCode, () =>
			{

				ExpressionValue result = new ExpressionValue(resultPtr);
				int ROWS = 0, COLS = 0;

				if (string.IsNullOrEmpty(fileLocation))
					throw new FunctionStatusException(24001, "Xml file path must be specified");

				XmlDocument xDoc = new XmlDocument();
				Uri? uriResult;
				// Only strings that parse as absolute URIs, such as drive paths, are read as
				// files. Anything else is parsed as XML text.
				if (Uri.TryCreate(fileLocation, UriKind.Absolute, out uriResult))
				{
					locationIsFile = true;
					string absolutePath = PrilaNexNative._resolveFilePath(argsPtr, fileLocation, FileAccessPurpose.Read, 0);
					if (!File.Exists(absolutePath))
						throw new FunctionStatusException(-24002, StructuredMessage.FilePath(fileLocation) + " does not exist");
					try
					{
						xDoc.Load(absolutePath);
					}
					catch
					{
						throw new FunctionStatusException(-24003, StructuredMessage.FilePath(fileLocation) + " must be a valid xml file");
					}
				}
				else
				{
					locationIsFile = false;
					try
					{
						xDoc.LoadXml(fileLocation);
					}
					catch
					{
						throw new FunctionStatusException(-24009, "Input must be valid xml");
					}
				}

				List<List<object>> tokens = new List<List<object>>();

				object[,]? columnHeaders;
				if (columnHeadersPtr == IntPtr.Zero)
					columnHeaders = null;
				else
				{
					// A header argument that yields no strings becomes one empty path, which makes
					// each row return its token node itself.
					columnHeaders = new ExpressionValue(columnHeadersPtr).GetStringArray();
					if (columnHeaders == null)
						columnHeaders = new string[1, 1];
				}

				object[,]? namespaces =  namespacesPtr == IntPtr.Zero ? null : new ExpressionValue(namespacesPtr).GetStringArray();
				if (namespaces != null && namespaces.GetLength(1) != 2)
					throw new FunctionStatusException(-24004, "Namespaces range/array must have exactly two columns");
				XmlNamespaceManager nsMgr;
				try
				{
					nsMgr = getRequiredNamespaces(xDoc, namespaces);
				}
				catch
				{
					// AddNamespace rejects reserved prefixes such as xml and xmlns, and that
					// rejection is reported as -24005.
					throw new FunctionStatusException(-24005, "Namespace prefix mappings provided are invalid");
				}

				// Initially:
				//	/tokens/token  - each token
				//	/tokens/token/name
				//	/tokens/token/date
				//	/tokens/token/person/age
				//	/tokens/token/person/gender

				startNodePath = string.IsNullOrEmpty(startNodePath) ? "/" : startNodePath;

				//	ROOT PATH STRING SPECIAL HANDLING!
				//	Set a flag to extract only root node names or local names
				startNodePath = startNodePath.Trim();
				NodeNameType rootNodeNameType = NodeNameType.None;
				XmlNodeList nodes;
				try
				{
					// "local-name()" is tested before "name()" because it also ends in "name()".
					// The 12 and 6 removed below are those suffix lengths, so "/a/b/local-name()"
					// becomes "/a/b" once the trailing slash is dropped.
					if (startNodePath.EndsWith("local-name()"))
					{
						startNodePath = startNodePath.Remove(startNodePath.Length - 12);
						if (startNodePath.EndsWith("/"))
							startNodePath = startNodePath.Remove(startNodePath.Length - 1);
						rootNodeNameType = NodeNameType.LocalName;
					}
					else if (startNodePath.EndsWith("name()"))
					{
						startNodePath = startNodePath.Remove(startNodePath.Length - 6);
						if (startNodePath.EndsWith("/"))
							startNodePath = startNodePath.Remove(startNodePath.Length - 1);
						rootNodeNameType = NodeNameType.Name;
					}
					// For example, "/name()" strips to "/" and then to "", so the query restarts
					// at the document root.
					if (startNodePath.Length == 0)          // => expression was "/local-name() or /name()"
						startNodePath = "/";                // reset starting point to root
					//	nodes now contains the base token nodes
					nodes = xDoc.SelectNodes(startNodePath, nsMgr);
				}
				catch
				{
					throw new FunctionStatusException(-24006, "Root node XPath is not valid");
				}

				if (nodes.Count == 0)
					throw new FunctionStatusException(24007, "No nodes matching the root node XPath were found");

				// nodeList is a set of XmlNodes based on our xPath query
				List<XmlNode> nodeList = new List<XmlNode>();
				// nodeList keeps the token nodes in row order so that column paths can be made
				// relative to them.
				foreach (XmlNode node in nodes)
				{
					nodeList.Add(node);
					tokens.Add(ProcessRowXml(node, columnHeaders, nsMgr, rootNodeNameType));
				}
				object[,]? filler = null;
				List<int> colCounts = new List<int>();

				ROWS = tokens.Count;
				// The first row fixes how many entries a row has. Later rows can only widen list
				// entries, so a column's width is its largest match count. For example, widths 3
				// and 1 give COLS = 4.
				for (int i = 0; i < tokens.Count; i++)
				{
					for (int j = 0; j < tokens[i].Count; j++)
					{
						if (tokens[i][j] is List<object> list)
						{
							if (i == 0)
								colCounts.Add(list.Count);
							else
								colCounts[j] = Math.Max(colCounts[j], list.Count);
						}
						else
							if (i == 0)
								colCounts.Add(1);
					}
				}
				foreach (int colCount in colCounts)
					COLS += colCount;
				// COLS is zero only when the first row produced no entries at all.
				if (COLS == 0)
					throw new FunctionStatusException(-24008, "Error processing XPath query");

				// With no headers and one value per row, each token is either expanded into its
				// own children or returned as a single cell.
				if (columnHeaders == null && colCounts.Count == 1 && colCounts[0] == 1)
				{
					bool treatAsRaw = true;
					for (int i = 0; i < tokens.Count; i++)
					{
						// Attribute and text tokens are never expanded. Any such token among the
						// tokens sends all rows to the single-column output of values or markup.
						if ((tokens[i][0] as XmlNode)?.NodeType == XmlNodeType.Attribute || (tokens[i][0] as XmlNode)?.NodeType == XmlNodeType.Text)
						{
							treatAsRaw = false;
							break;
						}
					}
					//	When the names of the nodes are the only thing requested - we treat each name as a cell value
					if(rootNodeNameType != NodeNameType.None)
					{
						// Only names were requested, so the result is one column of names with no
						// header row, whatever excludeHeaders says.
						result.ConvertToArray(ROWS, 1, false, false);
						for (int row = 0; row < tokens.Count; row++)
							result.SetArrayCellValue(row, 0, tokens[row][0]);
					}
					//	else when the final nodes in the query are elements containing more nodes under the xpath we use a traditional structured return - column per path/col header
					else if (treatAsRaw)
					{
						Dictionary<string, List<object>> excelLikeCols = new Dictionary<string, List<object>>();
						Dictionary<string, int> counts = new Dictionary<string, int>();
						for (int i = 0; i < tokens.Count; i++)                         // for each token (node) we've extracted from our base xpath processing of the xml doc
						{
							string tokenPath = GetXPathToNode((XmlNode)tokens[i][0]);     // Get full path to root node for this token
																					//	Get all children of root node of this token
							XmlNodeList childNodes = ((XmlNode)tokens[i][0]).SelectNodes("@*|text()|*");
							int textNodeCount = 0;
							foreach (XmlNode node in childNodes)                    // for each child node of this root node (a node to return if the user hasn't specified columns
							{
								List<object>? pair;
								string columnPath = "";
								//	If it's an attribute, text or element then that's what we want to work with (what else is there? CDATA?)
								if (node.NodeType == XmlNodeType.Attribute || node.NodeType == XmlNodeType.Text || node.NodeType == XmlNodeType.Element)
								{
									columnPath = GetXPathToNode(node);
									// Column names are paths relative to the token node. The extra
									// 1 removes the separating slash, so "/tokens/token[2]/name"
									// under "/tokens/token[2]" becomes "name".
									columnPath = columnPath.Remove(0, tokenPath.Length + 1);
									if (node.NodeType == XmlNodeType.Text)
										++textNodeCount;
									//	An extensive way to add a column - if the column already exists as indicated by the name(xpath) we simply add the latest value
									//	else we add a new dictionary entry (column), and add the value which populates the first row (0th index) in our 'table' 
									if (excelLikeCols.TryGetValue(columnPath, out pair))
									{
										if (node.NodeType == XmlNodeType.Element)
											pair.Add(node.InnerXml);
										else
											pair.Add(node.Value);
									}
									else
									{
										pair = new List<object>();
										// A column first seen on row i gets i leading nulls so
										// that list index equals row index.
										for (int j = 0; j < i; j++)
											pair.Add(null);
										if (node.NodeType == XmlNodeType.Element)
											pair.Add(node.InnerXml);
										else
											pair.Add(node.Value);
										excelLikeCols.Add(columnPath, pair);
									}
									//	Now we break down our xpath string for the node, and keep a count under the previous xpath.  If its more than one, we need to make sure
									//	that previous node is given an index of [1]
									//	'/wireless/antenna' will need to become '/wireless/antenna[1]' in our returned table header names if there is more than one 'wireless/antenna' node
									//	in the xml file
									//	First we need to find the last '[' prior to the end of the string in this xpath - this isn't simple as the childs could be some complex xpath
									//	returning multiple or various different nodes...
									if (columnPath.EndsWith("]"))
									{
										for (int i2 = columnPath.Length - 1; i2 >= 0; i2--)
										{
											if (columnPath[i2] == '[')
											{
												// A name ending in "[n]" counts toward its unindexed
												// form, e.g. "antenna[2]" increments
												// counts["antenna"]. The first sibling is always
												// written without an index, so its entry already
												// exists with a count of 1, and a count above 1
												// later renames that column to "antenna[1]".
												counts[columnPath.Remove(i2)]++;
												break;
											}
										}
									}
									//	Else we just see if there is an index - if not this is the first node of this given xpath - so count is 1
									else
									{
										int count = 0;
										if (!counts.TryGetValue(columnPath, out count))
											counts.Add(columnPath, 1);
									}
								}
							}

							//	Now we insert nulls into this row wherever there are no values to match a column (I.E. no result when xpath'd for the next row input(node))
							foreach (KeyValuePair<string, List<object>> kvp in excelLikeCols)
							{
								// Every column is padded to i + 1 entries after each token, so a
								// column with no value on this row gets a null there.
								while (kvp.Value.Count < i + 1)
									kvp.Value.Add(null);
							}
						}
						//	Now we iterate over the counted xpaths and for any count that is more than 1 we replace it with an index version
						foreach (KeyValuePair<string, int> repath in counts)
						{
							List<object> values;
							if (repath.Value > 1 && excelLikeCols.TryGetValue(repath.Key, out values))
							{
								// Renaming happens after all rows are read, so values gathered
								// under the unindexed name move with the key and keep their row
								// positions.
								excelLikeCols.Remove(repath.Key);
								excelLikeCols.Add(repath.Key + "[1]", values);
							}
						}
						//Sort columns so textual columns are differentiated
						List<KeyValuePair<string, List<object>>> sortedColumns = excelLikeCols.OrderBy(x => x.Key).ToList();
						// excludeHeaders is expected to be 0 or 1. At 0, row 0 holds the column
						// paths and values start at row 1.
						int pivot = 1 - excludeHeaders;
						result.ConvertToArray(ROWS + pivot, sortedColumns.Count, false, false);
						filler = new object[1,sortedColumns.Count];
						int colIndex = 0;
						foreach (KeyValuePair<string, List<object>> kvp in sortedColumns)
						{
							if (pivot == 1)
								result.SetArrayCellValue(0, colIndex, kvp.Key);
							for (int i = pivot; i < kvp.Value.Count + pivot; i++)
								result.SetArrayCellValue(i, colIndex, kvp.Value[i - pivot]);
							++colIndex;
						}
					}
					else
					{
						result.ConvertToArray(ROWS, 1, false, false);
						
						for (int i = 0; i < tokens.Count; i++)
						{
							object o = tokens[i][0];
							if (o is XmlNode node)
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
					// This branch is reached only with column headers. Without them every row
					// holds exactly one entry that is never a list, which always takes the branch
					// above.
					List<Dictionary<string, List<object>>> colToValues = new List<Dictionary<string, List<object>>>();
					List<Dictionary<string, int>> repaths = new List<Dictionary<string, int>>();
					for (int i = 0; i < colCounts.Count; i++)
					{
						colToValues.Add(new Dictionary<string, List<object>>());
						repaths.Add(new Dictionary<string, int>());
					}

					int pivot = 1 - excludeHeaders;

					//	A complex array result is returned in this instance
					//	Iterate over rows
					for (int row = 0; row < tokens.Count; row++)
					{
						//	Iterate over columns in row
						for (int i = 0; i < tokens[row].Count; i++)
						{
							if (tokens[row][i] is List<object> list)
							{
								for (int j = 0; j < list.Count; j++)
								{
									XmlNode? node = list[j] as XmlNode;
									object? value;
									string colName = "";
									if (node == null)
									{
										value = list[j] as string;
										if (columnHeaders!.GetLength(1) > 0)
											colName = columnHeaders[0, i] as string ?? string.Empty;
									}
									else
									{
										try
										{
											colName = GetXPathToNode(node).Remove(0, GetXPathToNode(nodeList[row]).Length + 1);
										}
										catch
										{
											colName = "";
										}
										// Text and attribute nodes give their value. An element
										// whose only content is one text child and that has no
										// attributes gives that text. Anything else gives its
										// outer markup.
										if (node.NodeType == XmlNodeType.Text || node.NodeType == XmlNodeType.Attribute)
											value = node.Value;
										else if (node.NodeType == XmlNodeType.Element && node.HasChildNodes && node.ChildNodes.Count == 1 && node.FirstChild.NodeType == XmlNodeType.Text && node.Attributes.Count == 0)
											value = node.InnerXml;
										else
											value = node.OuterXml;
									}
									List<object>? pair;
									if (colToValues[i].TryGetValue(colName, out pair))
									{
										while (pair!.Count < row)
											pair.Add(null);
										pair.Add(value);
									}
									else
									{
										pair = new List<object>();
										for (int k = 0; k < row; k++)
											pair.Add(null);
										pair.Add(value);
										colToValues[i].Add(colName, pair);
									}
									if (colName.EndsWith("]"))
									{
										for (int i2 = colName.Length - 1; i2 >= 0; i2--)
										{
											if (colName[i2] == '[')
											{
												int baseCount;
												repaths[i].TryGetValue(colName.Remove(i2), out baseCount);
												repaths[i][colName.Remove(i2)] = Math.Max(baseCount, 1) + 1;
												break;
											}
										}
									}
									else
									{
										int count = 0;
										if (!repaths[i].TryGetValue(colName, out count))
											repaths[i].Add(colName, 1);
									}
								}
							}
							else
							{

								XmlNode? node = tokens[row][i] as XmlNode;
								object? value;
								string colName = "";
								if (node == null)
								{
									value = tokens[row][i] as string;
									if (columnHeaders!.GetLength(1) > 0)
										colName = columnHeaders[0, i] as string ?? string.Empty;
								}
								else
								{
									if (node.NodeType == XmlNodeType.Text || node.NodeType == XmlNodeType.Attribute)
										value = node.Value;
									else if (node.NodeType == XmlNodeType.Element && node.HasChildNodes && node.Attributes.Count == 0 && node.ChildNodes.Count == 1 && node.FirstChild.NodeType == XmlNodeType.Text)
										value = node.InnerXml;
									else
										value = node.OuterXml;
									try
									{
										// A node at or above the token node has a path no longer
										// than the token's own, so Remove throws and the value
										// lands in a column with an empty name.
										colName = GetXPathToNode(node).Remove(0, GetXPathToNode(nodeList[row]).Length + 1);
									}
									catch
									{
										colName = "";
									}
								}
								if (colName == null)
									colName = "";
								List<object>? pair;
								if (colToValues[i].TryGetValue(colName, out pair))
								{
									while (pair!.Count < row)
										pair.Add(null);
									pair.Add(value);
								}
								else
								{
									pair = new List<object>();
									for (int j = 0; j < row; j++)
										pair.Add(null);
									pair.Add(value);
									colToValues[i].Add(colName, pair);
								}
							}
						}
					}

					for (int i = 0; i < repaths.Count; i++)
					{
						foreach (KeyValuePair<string, int> repath in repaths[i])
						{
							List<object> values;
							if (repath.Value > 1 && colToValues[i].TryGetValue(repath.Key, out values))
							{
								colToValues[i].Remove(repath.Key);
								colToValues[i].Add(repath.Key + "[1]", values);
							}
						}
					}

					COLS = 0;
					for (int i = 0; i < colToValues.Count; i++)
						COLS += colToValues[i].Count;
					if (ROWS == 0)
						ROWS = 1;
					// When nothing matched, the header paths become the columns, and each column's
					// filler points at its own header index so defaults can apply.
					if (COLS == 0)
					{
						COLS = 1;
						if (columnHeaders!.Length > 0)
							COLS = columnHeaders.Length;
						result.ConvertToArray(ROWS + pivot, COLS, false, false);
						filler = new object[1, COLS];
						for (int i = 0; i < columnHeaders.Length; i++)
						{
							result.SetArrayCellValue(0, i, columnHeaders[0, i]);
							filler[0, i] = (double)i;
						}
					}
					else
					{
						try
						{
							result.ConvertToArray(ROWS + pivot, COLS, false, false);
							filler = new object[1, COLS];
							int colIndex = 0;
							for (int i = 0; i < colToValues.Count; i++)
							{
								foreach (KeyValuePair<string, List<object>> kvp in colToValues[i].OrderBy(x => x.Key).ToList())
								{
									// Filler records, as a double, which header column produced
									// each output column. One header path that yields several node
									// paths gives all of those columns the same default.
									filler[0, colIndex] = (double)i;
									int rowIndex = 0;
									if (excludeHeaders == 0)
									{
										result.SetArrayCellValue(0, colIndex, kvp.Key);
										rowIndex = 1;
									}
									foreach (object value in kvp.Value)
									{
										result.SetArrayCellValue(rowIndex, colIndex, value);
										++rowIndex;
									}
									++colIndex;
								}
							}
						}
						catch
						{
							throw new FunctionStatusException(-24008, "Error processing XPath query");
						}
					}
				}

				// With three header rows, row 0 holds the column paths and row 2 the value used
				// for empty cells in that column. Row 1 is not read here.
				bool headersIncludeTypes = columnHeaders?.GetLength(0) == 3;

				ErrorWrapper naWrapper = ErrorType.NotAvailable.ToErrorWrapper();

				for (int r = 0; r < result.Rows; r++)
				{
					for (int c = 0; c < result.Cols; c++)
					{
						// Only cells left null are filled. Header cells always hold a name and are
						// never filled.
						if (result.GetArrayCellValue(r, c) == null)
						{
							if (headersIncludeTypes)
							{
								Double colIndex;
								object? value = filler![0, c];
								if (value is Double)
								{
									colIndex = (Double)value;
									result.SetArrayCellValue(r, c, columnHeaders![2, (int)colIndex]);
									continue;
								}
							}
							result.SetArrayCellValue(r, c, naWrapper);
						}
					}
				}

			});
			// Out parameters cannot be captured by the lambda, so the flag travels through a local
			// and is copied out after Execute returns, even when the lambda threw after deciding
			// between file and text.
			isFile = locationIsFile ? 1 : 0;
			return returnCode;
		}
				
		/// <summary>
		/// Builds the xpath of an element, attribute or text node
		/// </summary>
		private static string GetXPathToNode(XmlNode node)
		{
			StringBuilder sb = new StringBuilder();
			while (node != null)
			{
				int index = 0;
				switch (node.NodeType)
				{
					case XmlNodeType.Attribute:
						sb.Insert(0, "/@" + node.Name);
						// An attribute's ParentNode is null in System.Xml, so the walk continues
						// from OwnerElement.
						node = ((XmlAttribute)node).OwnerElement;
						break;
					// Only the second and later same-named siblings get an index, e.g. "b",
					// "b[2]", "b[3]", which is why the "[1]" renaming above exists.
					case XmlNodeType.Element:
						// Nodes that occur only once get no positional index.
						if (FindElementOrTextIndex((XmlElement)node, ref index) && index > 1)
							sb.Insert(0, "/" + node.Name + "[" + index.ToString() + "]");
						else
							sb.Insert(0, "/" + node.Name);
						node = node.ParentNode;
						break;
					case XmlNodeType.Document:
						return sb.ToString();
					case XmlNodeType.Text:
						if (FindElementOrTextIndex((XmlText)node, ref index) && index > 1)
							sb.Insert(0, "/text()[" + index.ToString() + "]");
						else
							sb.Insert(0, "/text()");
						node = node.ParentNode;
						break;
					default:
						throw new ArgumentException("Only elements, attributes and texts are supported");
				}
			}
			throw new ArgumentException("Node was not in a document");
		}

		private static bool FindElementOrTextIndex(XmlNode element, ref int index)
		{
			XmlNode parentNode = element.ParentNode;
			if (parentNode is XmlDocument)
			{
				index = 1;
				return false;
			}

			XmlElement? parent = parentNode as XmlElement;
			int i = 1;
			if (element is XmlText)
			{
				foreach (XmlNode child in parent!.ChildNodes)
				{
					if (child is XmlText)
					{
						if (child == element)
							index = i;
						++i;
					}
				}
			}
			else if (element is XmlElement)
			{
				foreach (XmlNode child in parent!.ChildNodes)
				{
					if (child is XmlElement && child.Name == element.Name)
					{
						if (child == element)
							index = i;
						++i;
					}
				}
			}
			// i starts at 1 and grows once per matching sibling, so i > 2 means at least two
			// matched. With three "b" siblings, the second gets index 2, i ends at 4, and the
			// result is true.
			if (i > 2)
				return true;
			return false;
		}

		/// <summary>
		/// Processes raw xml when column headers are specified 
		/// </summary>
		private static List<object> ProcessRowXml(XmlNode tokenNode, object[,]? columnHeaders, XmlNamespaceManager nsMgr, NodeNameType rootNodeNameType = NodeNameType.None)
		{
			List<object> row = new List<object>();
			if (columnHeaders != null)
			{
				for (int i = 0; i < columnHeaders.GetLength(1); i++)
				{
					//	This protects against "column headers" of nulls
					string columnString = columnHeaders[0, i] as string ?? string.Empty;
					columnString = columnString.Trim();
					if(rootNodeNameType != NodeNameType.None)
					{
						// When the root path ends in name() or local-name(), non-empty column
						// paths are not evaluated. The placeholder is neither a list nor a string,
						// so its cell stays empty and is later filled with NA or the column
						// default.
						if( columnString.Length != 0 )
						{
							//	Add dummy object so we don't see an artificial list introduced for nodenames returned
							row.Add(new object());
						}
						else
						{
							row.Add( rootNodeNameType == NodeNameType.Name ? tokenNode.Name : tokenNode.LocalName );
						}
					}
					else
					{
						try
						{
							NodeNameType nodeNameType = NodeNameType.None;
							if (columnString.EndsWith("local-name()"))
							{
								columnString = columnString.Remove(columnString.Length - 12);
								if (columnString.EndsWith("/"))
									columnString = columnString.Remove(columnString.Length - 1);
								nodeNameType = NodeNameType.LocalName;
							}
							else if (columnString.EndsWith("name()"))
							{
								columnString = columnString.Remove(columnString.Length - 6);
								if (columnString.EndsWith("/"))
									columnString = columnString.Remove(columnString.Length - 1);
								nodeNameType = NodeNameType.Name;
							}
							if( columnString.Length == 0 )
							{
								if (nodeNameType == NodeNameType.Name)
									row.Add(tokenNode.Name);
								else if (nodeNameType == NodeNameType.LocalName)
									row.Add(tokenNode.LocalName);
								else
									row.Add( tokenNode );
								continue;
							}
							XmlNodeList tokens = tokenNode.SelectNodes(columnString, nsMgr);
							row.Add( ProcessTokenXml( tokens, nodeNameType ) );
						}
						catch
						{
							row.Add(null);
						}
					}
				}
			}
			else if (rootNodeNameType != NodeNameType.None)
				row.Add(rootNodeNameType == NodeNameType.Name ? tokenNode.Name : tokenNode.LocalName);
			else
				row.Add(tokenNode);

			return row;
		}

		private static object? ProcessTokenXml(XmlNodeList tokens, NodeNameType nodeNameType = NodeNameType.None )
		{
			List<object> tokenValues = new List<object>();

			// No match gives null, which later becomes NA or the default. One match stays a single
			// node or name. Several matches become a list that spreads over several output
			// columns.
			if (tokens.Count == 0) return null;

			if (tokens.Count == 1)
			{
				if (nodeNameType == NodeNameType.Name)
					return tokens.Item(0).Name;
				else if (nodeNameType == NodeNameType.LocalName)
					return tokens.Item(0).LocalName;
				else
					return tokens.Item(0);
			}

			foreach (XmlNode node in tokens)
			{
				if (nodeNameType == NodeNameType.Name)
					tokenValues.Add(node.Name);
				else if (nodeNameType == NodeNameType.LocalName)
					tokenValues.Add(node.LocalName);
				else
					tokenValues.Add(node);
			}
			return tokenValues;
		}

		private static XmlNamespaceManager getRequiredNamespaces(XmlDocument xDoc, object[,]? namespaces)
		{
			XmlNamespaceManager nsMgr = new XmlNamespaceManager(xDoc.NameTable);

			if (namespaces != null)
			{
				// We specified some namespaces whose prefix we'd like to use for expressing our XPath query
				for (int i = 0; i < namespaces.GetLength(0); i++)
				{
					// Rows with an empty or non-text prefix are skipped. Column 1 holds the
					// namespace URI.
					if (!string.IsNullOrEmpty(namespaces[i, 0] as string))
					{
						nsMgr.AddNamespace(namespaces[i, 0] as string ?? string.Empty, namespaces[i, 1] as string ?? string.Empty);
					}
				}
			}
			else
			{
				// auto-generate a namespace pre-amble to simplify our query

				foreach (XmlAttribute xmlns in xDoc.DocumentElement.Attributes)
				{
					// Without a namespace argument, prefixes declared on the root element as
					// xmlns:p are registered. The default namespace is not, because its
					// attribute's local name is "xmlns".
					if (xmlns.NamespaceURI == nsMgr.LookupNamespace("xmlns") && xmlns.LocalName != "xmlns")
					{
						nsMgr.AddNamespace(xmlns.LocalName, xmlns.Value);
					}
				}
			}

			return nsMgr;

		}

	}
} 
